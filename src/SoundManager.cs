using UnityEngine;

/// <summary>
/// Plays the game's sound effects on its AudioSource.
/// </summary>
public class SoundManager : MonoBehaviour {
  public enum Sound {
    Select,
    ShipStartup,
    Dialogue,
    Jump,
    OneUp,
    Coin,
    GoombaSquish,
    GoombaSquish2,
    Die,
    Hitbox
  }

  /// <summary>
  /// One clip per Sound, in the enum's order.
  /// </summary>
  public AudioClip[] m_clips;

  public void Play(Sound sound) {
    GetComponent<AudioSource>().PlayOneShot(m_clips[(int)sound]);
  }
}
