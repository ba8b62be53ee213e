using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// WorldGen's output: the tiles of a planet, y counted from the top, with its coins, goomba spots
/// and spawn.
/// </summary>
public class World {
  public struct Tile {
    public int type;
    public bool bg;

    /// <summary>
    /// -1 marks an object cell, which gets an empty tile.
    /// </summary>
    public static explicit operator Tile(int type) {
      Tile t = new Tile();
      t.type = type == -1 ? 0 : type;
      return t;
    }
  }

  public int seed;
  public int width;
  public int height;
  public Tile[,] tiles;
  public List<Vector2> coins = new List<Vector2>();
  public List<Vector2> goombas = new List<Vector2>();
  public Vector2 spawn_pos;

  public World(int seed, int width, int height) {
    this.seed = seed;
    this.width = width;
    this.height = height;
    tiles = new Tile[width, height];
  }

  /// <summary>
  /// Types 1-63 are blocks; 64 and above are background markers. Background tiles are never solid.
  /// </summary>
  public static bool TileSolid(Tile t) {
    return t.type >= 1 && t.type <= 63 && !t.bg;
  }
}
