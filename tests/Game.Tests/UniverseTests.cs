/*
 * Drives a single in-process game through Host scripts and follows one saved game from the title
 * into space. Each step is checked against the printed screens, PlayerPrefs and live scene
 * objects. Host.Continue resumes the same game, so each test builds on the state left by the
 * script before it. Several tests build the planet layout again from the universe's own noise
 * settings to pick target cells.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class UniverseTests {
  /// <summary>
  /// 150 frames on the title, a five-frame Fire1 press to start, then 60 frames for the world to
  /// appear.
  /// </summary>
  const string Start = "150\n5 Fire1\n60\n";

  static GameManagerUniverse Universe() {
    return Object.FindObjectOfType<GameManagerUniverse>();
  }

  /// <summary>
  /// Starts on a seeded world (the helper already found) with that many lives, then runs the script.
  /// </summary>
  static string StartOnASeededWorld(string script, int lives = 3) {
    PlayerPrefs.DeleteAll();
    // FoundToad set to 1 is what makes the seeded world start with the helper already found.
    PlayerPrefs.SetInt("FoundToad", 1);
    PlayerPrefs.SetInt("NumLives", lives);
    return Host.Play(Start + script);
  }

  /// <summary>
  /// On a seeded world a Fire2 tap boards the ship.
  /// </summary>
  static string Board() {
    return StartOnASeededWorld("10 Fire2\n40\n");
  }

  [Fact]
  public void FireOnTheTitleContinuesTheSavedGameAndNewGameStartsAfresh() {
    PlayerPrefs.DeleteAll();
    PlayerPrefs.SetInt("WorldsVisited", 5);
    string output = Host.Play(Start);
    Assert.Contains("sound: Select", output);
    Assert.Contains("sound: Track1", output);
    string screen = Host.LastScreen(output);
    Assert.Contains("World: DMCA-DMCA", screen);
    Assert.Contains("Lives: 003", screen);
    Assert.Contains("WorldsVisited: 000005", screen);
    Assert.DoesNotContain("Title: ", screen);
    // A continued game puts the hero at height 6 on its first world.
    Assert.Equal(6, Host.Hero().y);

    output = Host.Play("150\nNewGame\n60\n");
    Assert.Contains("WorldsVisited: 000000", Host.LastScreen(output));
    // NewGame both zeroes the HUD count and removes the saved key itself.
    Assert.False(PlayerPrefs.HasKey("WorldsVisited"));
  }

  [Fact]
  public void QuitInTheGameSavesAndGoesBackToTheTitleThenQuitsOnceReleased() {
    PlayerPrefs.DeleteAll();
    string output = Host.Play(Start + "30 Quit\n");
    Assert.Contains("Title: ", Host.LastScreen(output));
    Assert.DoesNotContain("Application.Quit()", output);
    Assert.True(PlayerPrefs.HasKey("CurrentWorldX"));
    Assert.Equal(3, PlayerPrefs.GetInt("NumLives"));

    // The five idle frames release the held Quit, and only a fresh Quit press on the title then
    // quits the application.
    Assert.Contains("Application.Quit()", Host.Continue("5\n5 Quit\n"));
  }

  [Fact]
  public void TheHelperTalksThenTheShipTakesTheHeroAway() {
    PlayerPrefs.DeleteAll();
    string output = Host.Play(Start + "400 Left Fire2\n400 Left Fire2\n5\n");
    Assert.Contains("Textbox: THANK YOU FINN! BUT PRINCESS MANGO IS ON ANOTHER PLANET.", Host.LastScreen(output));
    Assert.DoesNotContain("Coins: 00000", Host.LastScreen(output));

    output = Host.Continue("10 Fire2\n40\n");
    Assert.Contains("sound: ShipStartup\nsound: Rumble", output);
    Assert.DoesNotContain("Textbox: ", Host.LastScreen(output));
    Assert.Equal(1, PlayerPrefs.GetInt("FoundToad"));
    Assert.Null(GameObject.Find("player"));
    Assert.True(Universe().m_ship.GetComponent<SpriteRenderer>().enabled);
    // Once aboard, the player object is gone, the ship sprite shows and the camera widens to an
    // orthographic size of 11.
    Assert.Equal(11, Camera.main.orthographicSize);
  }

  [Fact]
  public void TheShipThrustsWarpsTurnsAndSlowsWithTheCameraAndRadarFollowing() {
    Board();
    GameManagerUniverse gmu = Universe();
    Transform ship = gmu.m_ship.transform;
    Transform marker = GameObject.Find("Radar").transform.GetChild(0);
    // The radar draws each world at one hundredth of its offset from WorldPosition; for example, a
    // world 300 units to the right sits at a local x of 3.
    Assert.Equal(((Vector2)gmu.Worlds[0].m_gob.transform.position - gmu.WorldPosition) * 0.01f, (Vector2)marker.localPosition);
    Vector3 camera = Camera.main.transform.position;
    Quaternion heading = ship.rotation;

    string output = Host.Continue("100 Fire1\n");
    Assert.DoesNotContain("sound: Space", output);
    Assert.InRange(gmu.CurrentSpeed, 5, 10);
    Assert.True((Camera.main.transform.position - camera).magnitude > 5);
    // The camera leads the ship by three units along its facing; precision 0 compares the values
    // rounded to whole numbers.
    Assert.Equal(ship.position.x + ship.up.x * 3, Camera.main.transform.position.x, 0);

    output = Host.Continue("100 Fire1\n");
    // A second 100-frame thrust takes the speed past 10, and only this phase plays the Space
    // sound.
    Assert.Contains("sound: Space", output);
    Assert.True(gmu.CurrentSpeed > 10);

    Host.Continue("50 Left\n");
    Assert.True(gmu.CurrentSpeed < 10);
    Assert.NotEqual(heading, ship.rotation);
  }

  static bool HasPlanet(GameManagerUniverse gmu, int x, int y) {
    // Applies the universe's own planet test to a cell: Perlin noise at the scaled and offset cell
    // coordinates must not exceed m_worldProbability.
    return Mathf.PerlinNoise(x * gmu.m_worldNoiseScale + gmu.m_worldNoiseOffset.x, y * gmu.m_worldNoiseScale + gmu.m_worldNoiseOffset.y) <= gmu.m_worldProbability;
  }

  /// <summary>
  /// A cell near the ship that holds a planet with no other planet within three cells.
  /// </summary>
  static Vector2I LonePlanetCell(GameManagerUniverse gmu) {
    Vector2I here = gmu.CellPosition;
    // Scans columns from four cells right of the ship and 41 rows around it. The x loop has no
    // bound, so it keeps moving right until a cell qualifies.
    for (int x = here.x + 4; ; x++) {
      for (int y = here.y - 20; y <= here.y + 20; y++) {
        int neighbours = 0;
        for (int i = -3; i <= 3; i++) {
          for (int j = -3; j <= 3; j++) {
            if (HasPlanet(gmu, x + i, y + j)) neighbours++;
          }
        }
        // The 7 by 7 count includes the cell itself, so a count of 1 with a planet here means no
        // other planet within three cells on either axis.
        if (HasPlanet(gmu, x, y) && neighbours == 1) return new Vector2I(x, y);
      }
    }
  }

  static string MoveShip(GameManagerUniverse gmu, Vector2 position, float angle, string script) {
    gmu.m_ship.transform.position = position;
    // The rotation is about z only, so an angle of 180 points the ship's up straight down.
    gmu.m_ship.transform.rotation = Quaternion.Euler(0, 0, angle);
    return Host.Continue(script);
  }

  [Fact]
  public void APlanetNearTheShipIsBuiltNamedApproachedAndLandedOn() {
    Board();
    GameManagerUniverse gmu = Universe();
    Vector2I cell = LonePlanetCell(gmu);
    // The centre is half a cell in from the corner; cell (10, -3) with a cell size of 50 gives
    // (525, -125).
    Vector2 centre = new Vector2(cell.x + 0.5f, cell.y + 0.5f) * gmu.m_cellSize;

    // Out of every planet's range: the start world's level goes, and out of the window its planet.
    GameManagerUniverse.World first = gmu.Worlds[0];
    string output = MoveShip(gmu, centre + new Vector2(0, 1000), 0, "1\n");
    Assert.Contains("Destroying world " + first.m_position, output);
    Assert.Contains("World: ?-?", output);
    Assert.Null(gmu.FindWorld(first.m_position));
    Assert.True(first.m_gob == null);

    // Two cells above it the planet streams in, within range: its world is built.
    output = MoveShip(gmu, centre + new Vector2(0, 2 * gmu.m_cellSize), 0, "1\n");
    GameManagerUniverse.World planet = gmu.FindWorld(cell);
    string name = planet.GetName();
    Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}$", name);
    Assert.Contains("Created world " + cell, output);
    Assert.Contains("World: " + name, output);
    Assert.Contains("WorldsVisited: 000001", output);

    // Heading into it from outside its atmosphere.
    output = MoveShip(gmu, (Vector2)planet.m_gob.transform.position + new Vector2(0, 149), 180, "30 Fire1\n");
    Assert.Matches("ApproachMsg: APPROACHING PLANET " + name + "\nARRIVE IN: [0-9.]+ s", Host.LastScreen(output));

    // Inside the atmosphere it is populated, and a Fire2 tap lands the hero.
    for (int i = 0; i < 1000 && !output.Contains("Populating world " + cell); i++) output = Host.Continue("1 Fire1\n");
    Assert.Contains("Populating world " + cell, output);
    Assert.DoesNotContain("ApproachMsg", Host.LastScreen(Host.Continue("15\n")));
    Assert.Null(GameObject.Find("player"));
    // The player appears only after the Fire2 tap, not on entering the atmosphere.
    Host.Continue("5 Fire2\n1\n");
    Assert.NotNull(GameObject.Find("player"));

    // Back to space and back again: rebuilt, not counted.
    Host.Continue("10 Fire2\n60\n");
    output = MoveShip(gmu, centre + new Vector2(0, 1000), 0, "1\n");
    Assert.Contains("Destroying world " + cell, output);
    // The revisit keeps WorldsVisited at 1, which shows the counter rises only for worlds not seen
    // before.
    output = MoveShip(gmu, (Vector2)planet.m_gob.transform.position + new Vector2(0, 140), 0, "1\n");
    Assert.Contains("World already visited, re-loading", output);
    Assert.Contains("WorldsVisited: 000001", output);
  }

  [Fact]
  public void TheHudCountsSquishedGoombas() {
    // The jump during the last ten frames of walking left lands on one goomba without costing a
    // life.
    string output = StartOnASeededWorld("50 Left\n10 Left Fire1\n30\n");
    Assert.Contains("GoombasSquished: 000001", Host.LastScreen(output));
    Assert.Contains("Lives: 003", Host.LastScreen(output));
  }

  [Fact]
  public void ADeathShowsTheDeathScreenThenTheHeroRespawnsNearby() {
    string output = StartOnASeededWorld("100 Left\n");
    Assert.Contains("sound: Die", output);
    // The check against DMCA confirms that the seeded world is a different world from the
    // continued-game start.
    Vector2 died = Host.Hero();
    string name = Universe().Worlds[0].GetName();
    Assert.DoesNotContain("DMCA", name);

    // Two seconds of dying, then four of the death screen.
    int frames = 0;
    // Steps in 10-frame blocks until the death screen shows, with a 200-frame cap. frames holds
    // the frames run, so 10 to 110 bounds the dying delay.
    for (; !output.Contains("DeathLives") && frames < 200; frames += 10) output = Host.Continue("10\n");
    Assert.InRange(frames, 10, 110);
    Assert.Contains("Lives: 002\n", output);
    Assert.Contains("DeathLives: X 2\nDeathWorld: WORLD " + name, output);
    // After another 190 frames the death screen is still up; it is gone within 20 more.
    output = Host.Continue("190\n");
    Assert.Contains("DeathLives", output);
    output = Host.Continue("20\n");
    Assert.DoesNotContain("DeathLives", output);
    Assert.False(Host.HeroEntity().dead);
    // The hero respawns alive within six units of the spot where it died.
    Assert.InRange(Host.Hero().x, died.x - 6, died.x + 6);
  }

  [Fact]
  public void TheLastLifeLostShowsGameOverThenTheTitle() {
    // With one life, 150 frames after the fatal walk show Game Over instead of the death screen.
    string output = StartOnASeededWorld("100 Left\n150\n", 1);
    Assert.Contains("GameOver: GAME OVER", Host.LastScreen(output));
    // Game Over lasts under 210 frames before the title returns.
    output = Host.Continue("210\n");
    Assert.Contains("Title: ", Host.LastScreen(output));
    Assert.DoesNotContain("GameOver", Host.LastScreen(output));
  }
}
