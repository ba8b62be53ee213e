using UnityEngine;

/// <summary>
/// On an entity collider: the entity it belongs to.
/// </summary>
public class EntityRef : MonoBehaviour {
  public GameManagerWorld.Entity e;
}
