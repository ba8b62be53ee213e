/*
 * Plays whole game scenarios through Host. Each test passes standalone options and an input script
 * to Host.Play, which builds a fresh scene, then steps that scene further with Host.Continue and
 * inspects entities, tiles, the camera and the printed sound lines. Continue runs on whatever
 * scene is current, so a scenario must begin with Play, and the tests don't run in parallel
 * because they share the one global scene. Hero positions come from Host.Hero, where x runs along
 * the surface and y is the height above the core.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class PlayTests {
  static readonly string[] FirstWorld = { "--standalone", "StandaloneSeed=0", "StandalonePlay=true" };

  /// <summary>
  /// Concat builds a new array, so the shared option arrays such as FirstWorld are never changed.
  /// </summary>
  static string[] On(string[] scene, params string[] more) {
    return scene.Concat(more).ToArray();
  }

  [Fact]
  public void PopulatingBuildsTheCoreTilesCoinsAndTheHelper() {
    Host.Play("1\n", FirstWorld);
    Assert.Single(Host.Entities("toad"));
    Assert.Equal(48, Host.Entities("coin").Length);
    Assert.Empty(Host.Entities("goomba"));
    // Probes a 0.2-unit box half a unit below the hero's feet on the World layer; Single also
    // fails the test unless exactly one tile is there.
    Collider2D ground = Physics2D.OverlapBoxAll(Host.Hero() - new Vector2(0, 0.5f), new Vector2(0.2f, 0.2f), 0, LayerMask.GetMask("World")).Single();
    Assert.Equal(1, ground.GetComponent<TileIndex>().type);

    // A second Play rebuilds the scene from scratch, so these goombas come only from the extra
    // option.
    Host.Play("1\n", On(FirstWorld, "StandaloneManyGoombas=true"));
    Assert.True(Host.Entities("goomba").Length >= 100);
  }

  [Fact]
  public void TheHeroJumpsWalksRunsAndWrapsRoundThePlanet() {
    string output = Host.Play("30\n3 Fire1\n", FirstWorld);
    Assert.Contains("sound: Jump", output);
    // tap keeps the peak height of the short three-frame press; held keeps the peak while Fire1
    // stays down for 60 frames.
    float tap = 0, held = 0;
    for (int i = 0; i < 40; i++) {
      tap = Mathf.Max(tap, Host.Hero().y);
      Host.Continue("1\n");
    }
    // After 40 idle frames the hero must be back on the ground at height 6.
    Assert.Equal(6, Host.Hero().y);
    for (int i = 0; i < 60; i++) {
      Host.Continue("1 Fire1\n");
      held = Mathf.Max(held, Host.Hero().y);
    }
    // The tap must rise more than 1.5 above the ground at 6, and holding must add over half a unit
    // more; the message prints both peaks on failure.
    Assert.True(tap > 7.5f && held > tap + 0.5f, tap + " " + held);

    float start = Host.Hero().x;
    Host.Continue("50 Left\n30\n");
    float walked = start - Host.Hero().x;
    Host.Continue("50 Left Fire2\n30\n");
    // start - walked is where the walk ended, so ran is measured from there; with walked at 6, ran
    // must exceed 7.2.
    float ran = start - walked - Host.Hero().x;
    Assert.True(walked > 5 && ran > walked * 1.2f, walked + " " + ran);

    Host.Continue("200 Right Fire2\n");
    Assert.InRange(Host.Hero().x, 0, 100);
  }

  [Fact]
  public void TheHeroStopsAtWalls() {
    // The first argument seeds the engine's Random, separately from the StandaloneSeed option
    // given to the program.
    Host.Play(3, "5\n150 Left\n", "--standalone", "StandaloneSeed=3", "StandaloneAreaType=4", "StandalonePlay=true");
    Assert.InRange(Host.Hero().x, 103.2f, 103.4f);
  }

  static readonly string[] Shattered = { "--standalone", "StandaloneSeed=3", "StandaloneAreaType=1", "StandalonePlay=true" };

  [Fact]
  public void TheHeroFallsOffLedgesThroughTheCoreAndDiesOrIsThrownBack() {
    // Off the ledge into the hole, through the core, and thrown back up.
    string output = Host.Play("5\n", Shattered);
    // Starts at ground height 6, so any frame spent below the core drives it negative.
    float lowest = 6;
    for (int i = 0; i < 100; i++) {
      output += Host.Continue("1 Left\n");
      lowest = Mathf.Min(lowest, Host.Hero().y);
    }
    Assert.True(lowest < 0);
    Assert.Contains("sound: Jump", output);
    Assert.True(Host.Hero().y > 6);

    output = Host.Play("5\n100 Left\n60\n", On(Shattered, "StandaloneCanDie=true"));
    Assert.Contains("sound: Die", output);
    Assert.True(Host.HeroEntity().dead);
    // Two seconds later it respawns near where it died.
    Host.Continue("100\n");
    Assert.False(Host.HeroEntity().dead);
    // The respawn x is expected in a fixed window near the fall.
    Assert.InRange(Host.Hero().x, 230, 255);
    Assert.Equal(6, Host.Hero().y);
  }

  static TileIndex TileAt(float x, float y) {
    return Physics2D.OverlapBoxAll(new Vector2(x, y), new Vector2(0.2f, 0.2f), 0, LayerMask.GetMask("World")).Single().GetComponent<TileIndex>();
  }

  [Fact]
  public void BumpedBlocksBounceAndGiveTheirRewardOnce() {
    // Under a coin-brick, a brick and a ?-block.
    Host.Play("5\n95 Right\n30\n", FirstWorld);
    // The tile at x 502, height 9 is the one hit from below; its world position is kept to measure
    // the bounce.
    Transform brick = TileAt(502, 9).go.transform;
    Vector3 rest = brick.position;
    string output = Host.Continue("7 Fire1\n");
    // Keeps only the sound lines, in order, so the test checks both which rewards came and their
    // sequence.
    Assert.Equal("sound: Jump\nsound: Coin\nsound: GoombaSquish\nsound: Coin\n", string.Concat(output.Split('\n').Where(l => l.StartsWith("sound")).Select(l => l + "\n")));
    // The planet's centre is the origin, so a larger magnitude means the brick moved outward, away
    // from the core.
    Assert.True(brick.position.magnitude > rest.magnitude + 0.1f);
    Assert.Equal(2, TileAt(501, 9).type);
    Assert.Equal(3, TileAt(502, 9).type);
    Assert.Equal(6, TileAt(503, 9).type);

    // A second bump after the bounce settles gives the Hitbox sound and no coin, and the brick
    // returns exactly to rest.
    output = Host.Continue("40\n7 Fire1\n40\n");
    Assert.Equal(rest, brick.position);
    Assert.Contains("sound: Hitbox", output);
    Assert.DoesNotContain("sound: Coin", output);

    // A goomba standing on a bumped block is knocked over.
    Host.Play("5\n105 Right\n20\n", On(FirstWorld, "StandaloneManyGoombas=true"));
    // Blocks sit at height 9, so a goomba standing on them has y 10; the x window picks the one
    // above the bumped row.
    GameManagerWorld.Entity onTop = Host.Entities("goomba").Single(g => g.p.y == 10 && g.p.x > 500 && g.p.x < 506);
    Host.Continue("10 Fire1\n");
    Assert.True(onTop.dead && onTop.p.y > 10);
  }

  [Fact]
  public void AMushroomFromAQBlockGivesALife() {
    string output = Host.Play("300\n95 Right\n30\n10 Fire1\n170\n", FirstWorld);
    Assert.Single(Host.Entities("1-up"));
    output = Host.Continue("60 Right\n");
    Assert.Contains("sound: OneUp", output);
    Assert.Empty(Host.Entities("1-up"));
  }

  [Fact]
  public void AGoombaSquishedFromAboveDies() {
    Host.Play("100\n55 Right\n", On(FirstWorld, "StandaloneManyGoombas=true"));
    var goombas = Host.Entities("goomba").ToList();
    // The goomba list is taken before the jump, so the dead one is found among those same
    // entities.
    string output = Host.Continue("10 Right Fire1\n30 Right\n");
    GameManagerWorld.Entity squished = goombas.Single(g => g.dead);
    Assert.True(squished.go.GetChild(0).gameObject.activeSelf);
    Assert.False(squished.go.GetChild(1).gameObject.activeSelf);
    // The pattern accepts either GoombaSquish or GoombaSquish2.
    Assert.Matches("sound: GoombaSquish2?\n", output);
    Assert.False(Host.HeroEntity().dead);
  }

  [Fact]
  public void AGoombaFromTheSideKillsTheHeroWhoRespawnsNearby() {
    string output = Host.Play("5\n150 Left\n", "--standalone", "StandaloneSeed=3", "StandaloneAreaType=4", "StandalonePlay=true", "StandaloneCanDie=true");
    Assert.Contains("sound: Die", output);
    Assert.True(Host.HeroEntity().dead);
    Vector2 died = Host.Hero();
    Host.Continue("100\n");
    Assert.False(Host.HeroEntity().dead);
    Assert.InRange(Host.Hero().x, died.x - 6, died.x + 6);
  }

  [Fact]
  public void GoombasMoveByTheirKindAndCloudsDrift() {
    // A world of standard goombas and one that always jumps.
    Host.Play(8, "5\n", "--standalone", "StandaloneSeed=3");
    var goombas = Host.Entities("goomba").ToList();
    var start = goombas.Select(g => g.p).ToList();
    var highest = start.Select(p => p.y).ToArray();
    for (int i = 0; i < 150; i++) {
      Host.Continue("1\n");
      // Tracks each goomba's highest y over 150 frames to tell jumpers from walkers.
      for (int g = 0; g < goombas.Count; g++) highest[g] = Mathf.Max(highest[g], goombas[g].p.y);
    }
    for (int g = 0; g < goombas.Count; g++) {
      Assert.NotEqual(start[g].x, goombas[g].p.x);
      float rise = highest[g] - start[g].y;
      // The always-jumping kind must rise by more than one unit; every other goomba by less than
      // half.
      if (goombas[g].type == GameManagerWorld.EntityType.GoombaAlwaysJump) Assert.True(rise > 1);
      else Assert.True(rise < 0.5f);
    }
    Assert.Single(goombas, g => g.type == GameManagerWorld.EntityType.GoombaAlwaysJump);

    Host.Play("5\n", FirstWorld);
    Transform cloud = GameObject.Find("cloud").transform;
    Vector3 before = cloud.position;
    Host.Continue("50\n");
    Assert.NotEqual(before, cloud.position);
  }

  [Fact]
  public void AShortFire2TapCallsTheShip() {
    string[] seeded = { "--standalone", "StandaloneSeed=3", "StandalonePlay=true" };
    // A 10-frame Fire2 press counts as a short tap; a 40-frame press must not call the ship.
    Assert.Contains("Here I'd call the ship.", Host.Play("5\n10 Fire2\n5\n", seeded));
    Assert.DoesNotContain("Here I'd call the ship.", Host.Play("5\n40 Fire2\n5\n", seeded));
    // On the first world only after meeting the helper.
    Assert.DoesNotContain("Here I'd call the ship.", Host.Play("5\n10 Fire2\n5\n", FirstWorld));
    // Walking right for 80 frames first reaches the helper, after which the tap works on the first
    // world.
    Assert.Contains("Here I'd call the ship.", Host.Play("5\n80 Right\n10 Fire2\n5\n", FirstWorld));
  }

  [Fact]
  public void TheCameraFollowsTheHeroAndEverythingStandsRoundThePlanet() {
    Host.Play("5\n60 Right\n30\n", FirstWorld);
    Vector2 hero = Host.Hero();
    // The surface is 512 units round, so the radius is 512 / 2π, about 81.49; da turns surface x
    // into an angle, with x = 0 straight up.
    float r = 512 / (2 * Mathf.PI);
    float da = 2 * Mathf.PI * hero.x / 512;
    Vector3 camera = Camera.main.transform.position;
    // The camera stands 8 units above the surface along the local up; for hero x 128, da is π/2
    // and the camera is near (89.49, 0). Checks are to three decimal places.
    Assert.Equal((r + 8) * Mathf.Sin(da), camera.x, 3);
    Assert.Equal((r + 8) * Mathf.Cos(da), camera.y, 3);
    Assert.Equal(Mathf.Sin(da), Camera.main.transform.up.x, 3);
    Assert.Equal(Mathf.Cos(da), Camera.main.transform.up.y, 3);
    Vector3 sprite = GameObject.Find("player").transform.position;
    // The sprite stands at the hero's height less half a unit, along the same angle.
    Assert.Equal((r + hero.y - 0.5f) * Mathf.Sin(da), sprite.x, 3);
    Assert.Equal((r + hero.y - 0.5f) * Mathf.Cos(da), sprite.y, 3);
  }

  [Fact]
  public void TheStandaloneOptions() {
    string output = Host.Play("120\n", "--standalone", "StandaloneCycleWorlds=true");
    // Splitting on the marker gives one more piece than it has occurrences, so three worlds were
    // created in 120 frames.
    Assert.Equal(3, output.Split("Creating World").Length - 1);

    Host.Play("5\n", "--standalone", "StandaloneSeed=3", "StandaloneAreaType=3");
    World tunnel = GameObject.Find("WorldGenerator").GetComponent<WorldGen>().output;
    // The two tiles checked in the first column must be background at index 4 and solid at index
    // 2.
    Assert.True(tunnel.tiles[0, 4].bg && World.TileSolid(tunnel.tiles[0, 2]));
    // The viewer, without play: no hero, the camera near the first goomba.
    Assert.Null(GameObject.Find("player"));
    // Without StandalonePlay the camera uses an orthographic size of 4 and there is no player
    // object.
    Assert.Equal(4, Camera.main.orthographicSize);

    Host.Play("5\n60 Right\n", On(FirstWorld, "StandaloneDontRotateCam=true"));
    // With StandaloneDontRotateCam the camera keeps the identity rotation while the hero walks
    // round the planet.
    Assert.Equal(Quaternion.identity, Camera.main.transform.rotation);
  }
}
