using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// While shown, keeps one marker (child object) per world around the ship, at the world's offset
/// from the ship scaled down.
/// </summary>
public class Radar : MonoBehaviour {
  public float m_scale = 0.01f;

  public void SetVisible(bool visible) {
    gameObject.SetActive(visible);
  }

  private void Update() {
    List<GameManagerUniverse.World> worlds = GameManagerUniverse.Instance.Worlds;
    Vector2 shipPosition = GameManagerUniverse.Instance.WorldPosition;

    while (transform.childCount < worlds.Count) {
      new GameObject("Marker").transform.parent = transform;
    }

    // The world list keeps empty slots; their markers are hidden.
    for (int i = 0; i < transform.childCount; i++) {
      GameManagerUniverse.World world = i < worlds.Count ? worlds[i] : null;
      Transform marker = transform.GetChild(i);
      marker.gameObject.SetActive(world != null);
      if (world != null) {
        marker.localPosition = ((Vector2)world.m_gob.transform.position - shipPosition) * m_scale;
      }
    }
  }
}
