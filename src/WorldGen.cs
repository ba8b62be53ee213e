using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds a World from the level templates, one chunk at a time. Every draw comes from
/// UnityEngine.Random, which the caller seeds.
/// </summary>
public class WorldGen : MonoBehaviour {
  public int tile_width = 512;
  public int seed = 0;
  public int area_type = 0;
  public float difficulty = 0;
  public World output;

  public void BenWantsThisInit() {
    WorldGenImageChunk.SetupAllPossibilities();
  }

  /// <summary>
  /// Seed 0 is the first world: every chunk comes from the level_1_1 templates.
  /// </summary>
  public void GenerateAll() {
    output = new World(seed, tile_width, WorldGenImageChunk.CHUNK_HEIGHT);
    List<WorldGenImageChunk.ImageChunkParams> overrides = null;
    if (seed == 0) overrides = WorldGenImageChunk.SelectCandidates(-1, difficulty);

    for (int x = 0; x < tile_width; x += WorldGenImageChunk.CHUNK_WIDTH) {
      new WorldGenImageChunk(output, this, x, x + WorldGenImageChunk.CHUNK_WIDTH, overrides).Generate();
    }
  }
}
