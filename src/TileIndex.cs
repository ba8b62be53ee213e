using UnityEngine;

/// <summary>
/// On a tile collider: the tile's world cell, its type and its visual object.
/// </summary>
public class TileIndex : MonoBehaviour {
  public int x;
  public int y;
  public int type;
  public GameObject go;
}
