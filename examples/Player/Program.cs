// The host: does what the engine's player does with a scene. It builds the universe scene (or,
// with --standalone, the one-planet scene) in code, sends it Awake and OnEnable, then runs the
// frames of the input script read from standard input, printing the screen after each step.
// Art and audio are blank placeholders with names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.ImageEffects;
using Object = UnityEngine.Object;

public static class Program {
  static readonly List<Text> texts = new List<Text>();

  public static void Main(string[] args) {
    Run(args, Console.In);
  }

  public static void Run(string[] args, TextReader script) {
    Build(args);
    Scene.Load();
    Play(script);
  }

  /// <summary>
  /// Runs the script's steps on the scene as it stands. Each step: "frames [Left|Right|Fire1|Fire2|
  /// Quit ...]" holds those inputs for that many frames, "NewGame" presses the title screen's New
  /// Game button.
  /// </summary>
  public static void Play(TextReader script) {
    string line;
    while (!Application.hasQuit && (line = script.ReadLine()) != null) {
      string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
      if (words.Length == 0 || words[0].StartsWith("#")) continue;

      if (words[0] == "NewGame") {
        Object.FindObjectOfType<GameManagerUniverse>()?.NewGame();
      } else {
        foreach (string input in words.Skip(1)) {
          if (input == "Left" || input == "Right") Input.axes["Horizontal"] = input == "Left" ? -1 : 1;
          else Input.axes[input] = 1;
        }
        for (int i = int.Parse(words[0]); i > 0 && !Application.hasQuit; i--) Scene.Frame();
        Input.axes.Clear();
      }
      if (!Application.hasQuit) Print();
    }
  }

  /// <summary>
  /// The camera, then each Text that is shown: active, and no CanvasGroup above it at alpha 0.
  /// </summary>
  static void Print() {
    Camera camera = Camera.main;
    Console.WriteLine("frame {0} camera {1} size {2:F2}", Scene.frame, camera.transform.position, camera.orthographicSize);
    foreach (Text text in texts) {
      bool shown = text.gameObject.activeInHierarchy;
      for (Transform t = text.transform; t != null; t = t.parent) {
        CanvasGroup group = t.GetComponent<CanvasGroup>();
        if (group != null && group.alpha == 0) shown = false;
      }
      if (shown) Console.WriteLine("{0}: {1}", text.name, text.text);
    }
  }

  static void Build(string[] args) {
    Scene.Clear();
    texts.Clear();
    LayerMask.names = new[] { "Default", "World", "GoombaWorld" };

    GameObject camera = new GameObject("Main Camera");
    camera.transform.position = new Vector3(0, 0, -10);
    camera.AddComponent<Camera>().orthographicSize = 11;
    FollowCamera follow = camera.AddComponent<FollowCamera>();
    camera.AddComponent<MotionBlur>();

    GameObject manager = new GameObject("GameManager");
    GameManagerWorld gm = manager.AddComponent<GameManagerWorld>();
    manager.AddComponent<AudioSource>();
    manager.AddComponent<SoundManager>().m_clips = Clips(Enum.GetNames(typeof(SoundManager.Sound)));

    gm.playerPrefab = Sprites(Prefab("Player"), 1).transform;
    // Child 0 is the squashed goomba, child 1 its body, the others its decorations.
    gm.goombaPrefab = Sprites(Prefab("Goomba"), 17).transform;
    gm.goombaPrefab.GetChild(1).gameObject.AddComponent<Animator>();
    gm.mushroomPrefab = Sprites(Prefab("Mushroom"), 1).transform;
    gm.coinPrefab = Sprites(Prefab("Coin"), 1).transform;
    gm.toadyPrefab = Sprites(Prefab("Toad"), 1).transform;
    gm.cloudPrefab = Sprites(Prefab("Cloud"), 1).transform;
    gm.planetMeshPrefab = With<MeshRenderer>(With<MeshFilter>(Prefab("PlanetMesh"))).AddComponent<PlanetMesh>();
    gm.tileCollider = Collider(Prefab("TileCollider"), 1);
    gm.tileCollider.gameObject.AddComponent<TileIndex>();
    gm.entityCollider = Collider(Prefab("EntityCollider"), 0);
    gm.entityCollider.gameObject.AddComponent<EntityRef>();
    gm.goombaCollider = Collider(Prefab("GoombaCollider"), 2);
    gm.goombaCollider.gameObject.AddComponent<EntityRef>();
    gm.Tiles = Enumerable.Range(0, 6).Select(i => {
      GameObject tile = With<MeshFilter>(Prefab("Tile" + i));
      tile.AddComponent<Tile>();
      tile.AddComponent<MeshRenderer>().sharedMaterial = new Material("Tile" + i);
      return tile.transform;
    }).ToArray();
    gm.BgPartPrefabs = Enumerable.Range(0, 30).Select(i => {
      GameObject part = Prefab("Background" + i);
      part.AddComponent<SpriteRenderer>().sharedMaterial = new Material("Background" + i);
      return part.transform;
    }).ToArray();

    if (args.Contains("--standalone")) {
      // The one-planet scene: its Standalone fields set as the inspector would.
      follow.enabled = false;
      gm.StandaloneMode = true;
      foreach (string arg in args) {
        string[] kv = arg.Split('=');
        FieldInfo field = kv.Length == 2 ? typeof(GameManagerWorld).GetField(kv[0]) : null;
        field?.SetValue(gm, Convert.ChangeType(kv[1], field.FieldType));
      }
      return;
    }

    GameObject ship = With<SpriteRenderer>(new GameObject("Ship"));
    ship.AddComponent<Ship>();
    follow.m_target = ship.transform;

    GameObject music = With<AudioSource>(new GameObject("Music"));
    MusicManager mm = music.AddComponent<MusicManager>();
    mm.m_rumble = new AudioClip("Rumble");
    mm.m_space = new AudioClip("Space");
    mm.m_tracks = Clips("Track1", "Track2", "Track3", "Track4");

    GameManagerUniverse gmu = new GameObject("Universe").AddComponent<GameManagerUniverse>();
    // Thrust outweighs friction, so the ship can gather speed.
    gmu.m_speed = 20.0f;
    gmu.m_friction = 5.0f;
    gmu.m_worldPrefab = With<SpriteRenderer>(Prefab("Planet"));
    gmu.m_ship = ship;
    gmu.m_shipFx = Child(ship, "ShipFx").AddComponent<ParticleSystem>();
    gmu.m_bgFx = Child(ship, "BackgroundFx").AddComponent<ParticleSystem>();

    GameObject hud = new GameObject("HUD");
    gmu.m_worldsVisited = Label(hud, "WorldsVisited", "");
    gmu.m_lives = Label(hud, "Lives", "");
    gmu.m_coins = Label(hud, "Coins", "");
    gmu.m_world = Label(hud, "World", "");
    gmu.m_goombasSquished = Label(hud, "GoombasSquished", "");
    gmu.m_approachMsg = Typer(hud, "ApproachMsg");
    gmu.m_textbox = Typer(hud, "Textbox");
    gmu.m_radar = Child(hud, "Radar").AddComponent<Radar>();
    gmu.m_titleScreen = Screen(hud, "TitleScreen", "Title", "PRESS FIRE TO PLAY");
    gmu.m_logoScreen = Screen(hud, "LogoScreen", "Logo", "A SPACE ADVENTURE");
    gmu.m_deathScreen = Child(hud, "DeathScreen");
    gmu.m_deathScreenLives = Label(gmu.m_deathScreen, "DeathLives", "");
    gmu.m_deathScreenWorld = Label(gmu.m_deathScreen, "DeathWorld", "");
    gmu.m_gameOverScreen = Child(hud, "GameOverScreen");
    Label(gmu.m_gameOverScreen, "GameOver", "GAME OVER");
  }

  /// <summary>
  /// A prefab: out of the scene until it is instantiated.
  /// </summary>
  static GameObject Prefab(string name) {
    GameObject go = new GameObject(name);
    go.isPrefab = true;
    return go;
  }

  static GameObject Child(GameObject parent, string name) {
    GameObject go = new GameObject(name);
    go.transform.parent = parent.transform;
    return go;
  }

  static GameObject With<T>(GameObject go) where T : Component, new() {
    go.AddComponent<T>();
    return go;
  }

  /// <summary>
  /// count sprite children; the first has an animator.
  /// </summary>
  static GameObject Sprites(GameObject go, int count) {
    for (int i = 0; i < count; i++) With<SpriteRenderer>(Child(go, "Sprite" + i));
    go.transform.GetChild(0).gameObject.AddComponent<Animator>();
    return go;
  }

  static BoxCollider2D Collider(GameObject go, int layer) {
    go.layer = layer;
    return go.AddComponent<BoxCollider2D>();
  }

  static AudioClip[] Clips(params string[] names) {
    return names.Select(n => new AudioClip(n)).ToArray();
  }

  static Text Label(GameObject parent, string name, string text) {
    Text label = Child(parent, name).AddComponent<Text>();
    label.text = text;
    texts.Add(label);
    return label;
  }

  static TextTyper Typer(GameObject parent, string name) {
    Text text = Label(parent, name, "");
    text.gameObject.AddComponent<CanvasGroup>().alpha = 0;
    return text.gameObject.AddComponent<TextTyper>();
  }

  static CanvasGroup Screen(GameObject parent, string name, string label, string text) {
    GameObject screen = Child(parent, name);
    Label(screen, label, text);
    CanvasGroup group = screen.AddComponent<CanvasGroup>();
    group.alpha = 0;
    return group;
  }
}
