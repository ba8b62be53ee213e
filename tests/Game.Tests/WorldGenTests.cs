/*
 * Checks planet generation at two levels. Through GameManagerWorld, the same cell always gives the
 * same WorldInfo and tiles, and a saved WorldInfo is reloaded intact. Through WorldGenImageChunk,
 * one template chunk is written into a World, possibly mirrored and wrapped across the right edge.
 * A standalone run checks the first world.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Type = GameManagerUniverse.World.Type;
using WorldInfo = GameManagerWorld.WorldInfo;

public class WorldGenTests {
  static string Describe(WorldInfo i) {
    // Joins every generated WorldInfo field into one string, so a single equality compares whole
    // planets.
    return string.Join(",", i.seed, i.x, i.y, i.type, i.atmosphericRadius, i.worldRadius, i.goombaCount, i.goombaTypeNormal,
                       i.goombaTypeRare, i.goombaNormalDecoration, i.goombaRareDecoration, i.goombaScale, i.goombaSpeed,
                       i.gravityModifier, i.cloudDensity);
  }

  [Fact]
  public void TheSameCellAlwaysBuildsTheSamePlanet() {
    // One frame is enough for the scene objects used below to exist.
    Host.Play("1\n");
    GameManagerWorld gm = Object.FindObjectOfType<GameManagerWorld>();
    WorldGen gen = GameObject.Find("WorldGenerator").GetComponent<WorldGen>();
    Transform parent = new GameObject("Planet").transform;

    WorldInfo a = gm.CreateWorld(parent, 5, -7, Type.Grassy);
    // The seed is the same in every run of the program, not only within one.
    Assert.Equal(1387615961, a.seed);
    World tiles = gen.output;
    WorldInfo b = gm.CreateWorld(parent, 5, -7, Type.Grassy);
    Assert.Equal(Describe(a), Describe(b));
    Assert.Equal(tiles.tiles, gen.output.tiles);

    WorldInfo c = gm.CreateWorld(parent, 6, -7, Type.Grassy);
    Assert.NotEqual(a.seed, c.seed);
    Assert.NotEqual(tiles.tiles, gen.output.tiles);

    // A revisit rebuilds the planet into the WorldInfo saved for it.
    a.goombaCount = -1;
    a.worldRadius = 0;
    gm.LoadWorld(parent, a);
    Assert.Equal(Describe(b), Describe(a));

    // Other cells roll other area types and widths.
    var widths = new HashSet<int>();
    var areaTypes = new HashSet<int>();
    // Twelve cells along row 3 must give only the listed widths, with at least three distinct
    // widths and three distinct area types.
    for (int x = 1; x <= 12; x++) {
      gm.CreateWorld(parent, x, 3, Type.Desert);
      widths.Add(gen.output.width);
      areaTypes.Add(gen.area_type);
    }
    Assert.Subset(new HashSet<int> { 128, 256, 512, 640 }, widths);
    Assert.True(widths.Count >= 3 && areaTypes.Count >= 3);
  }

  [Fact]
  public void ATemplateChunkTurnsItsColoursIntoTilesAndObjects() {
    WorldGenImageChunk.SetupAllPossibilities();
    WorldGen gen = new GameObject("Generator").AddComponent<WorldGen>();
    var flips = new HashSet<bool>();
    for (int seed = 0; seed < 6; seed++) {
      // Each seed can pick a different orientation for the template.
      UnityEngine.Random.InitState(seed);
      // A chunk from column 20 of a 40-wide world wraps its last 12 columns to the left edge.
      World w = new World(1, 40, 16);
      var chunk = new WorldGenImageChunk(w, gen, 20, 52, WorldGenImageChunk.SelectCandidates(3, 0));
      chunk.Generate();
      Assert.True(chunk.generated);

      // The row-6 marker at template column 8 tells which way the chunk was laid. unmirrored,
      // column 8 lands at (20+8)%40 = 28; mirrored, it lands at (20+31-8)%40 = 3.
      bool flip = w.tiles[(20 + 8) % 40, 6].type == 4;
      flips.Add(flip);
      System.Func<int, int> x = column => (20 + (flip ? column : 31 - column)) % 40;
      Assert.Equal(4, w.tiles[x(8), 6].type);
      Assert.Equal(3, w.tiles[x(9), 6].type);
      Assert.Equal(5, w.tiles[x(10), 6].type);
      Assert.Equal(64, w.tiles[x(4), 9].type);
      for (int column = 0; column < 32; column++) {
        Assert.True(World.TileSolid(w.tiles[x(column), 2]));
        Assert.Equal(new World.Tile { type = 1, bg = true }, w.tiles[x(column), 4]);
        Assert.Equal(1, w.tiles[x(column), 12].type);
      }
      // Coins and goombas become object positions, not tiles, so the goomba's tile stays empty.
      Assert.Equal(new[] { 14, 15, 16 }.Select(column => new Vector2(x(column), 8)).OrderBy(p => p.x), w.coins.OrderBy(p => p.x));
      Assert.Equal(new[] { new Vector2(x(22), 9) }, w.goombas);
      Assert.Equal(0, w.tiles[x(22), 9].type);

      World first = new World(0, 32, 16);
      new WorldGenImageChunk(first, gen, 0, 32, WorldGenImageChunk.SelectCandidates(-1, 0)).Generate();
      // 11 and 20 are one spawn column and its mirror, 31 - 11.
      Assert.Contains(first.spawn_pos.x, new float[] { 11, 20 });
      Assert.Equal(9, first.spawn_pos.y);
    }
    // Over the six seeds both orientations must occur.
    Assert.Equal(2, flips.Count);
  }

  [Fact]
  public void AnAreaTypeWithNoTemplateLeavesItsChunkUngenerated() {
    WorldGenImageChunk.SetupAllPossibilities();
    WorldGen gen = new GameObject("Generator").AddComponent<WorldGen>();
    // No template exists for area type 7, so Generate leaves the chunk ungenerated and every tile
    // empty.
    gen.area_type = 7;
    World w = new World(1, 32, 16);
    var chunk = new WorldGenImageChunk(w, gen, 0, 32);
    chunk.Generate();
    Assert.False(chunk.generated);
    Assert.All(w.tiles.Cast<World.Tile>(), t => Assert.Equal(0, t.type));
  }

  [Fact]
  public void TheFirstWorldIsBuiltFromLevel11() {
    string output = Host.Play("30\n", "--standalone", "StandaloneSeed=0", "StandalonePlay=true");
    Assert.Contains("Creating World at 0,0 with seed=0", output);
    // The printed sky radius is exactly 40 beyond the world radius.
    Assert.Contains("World Radius: 81.48733, Sky Radius: 121.48733", output);

    World w = GameObject.Find("WorldGenerator").GetComponent<WorldGen>().output;
    Assert.Equal(512, w.width);
    Assert.Empty(w.goombas);
    for (int chunk = 0; chunk < 512; chunk += 32) {
      // Every 32-column chunk has its row-6 marker at column 8 or at its mirror, 23, whichever way
      // it was laid.
      Assert.True(w.tiles[chunk + 8, 6].type == 4 || w.tiles[chunk + 23, 6].type == 4);
    }
    // The hero spawns at height 6, compared to three decimal places.
    Assert.Equal(6, Host.Hero().y, 3);
  }
}
