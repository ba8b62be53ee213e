using UnityEngine;

/// <summary>
/// The player's ship: hidden while the hero is on foot.
/// </summary>
public class Ship : MonoBehaviour {
  public void Appear() {
    GetComponent<SpriteRenderer>().enabled = true;
  }

  public void Disappear() {
    GetComponent<SpriteRenderer>().enabled = false;
  }
}
