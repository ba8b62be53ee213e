/*
 * Runs a space layer in which a ship flies over an unbounded grid of cells, and Perlin noise
 * decides which cells hold a planet. Planets are instantiated only in a window around the ship. In
 * the InGame state, each frame moves the ship, culls and creates planets, reads input, and picks
 * the nearest planet in range. That planet is handed to GameManagerWorld to create, reload or
 * populate, and the result is cached per cell. Landing disables the ship systems and hands control
 * to GameManagerWorld; OnMarioInShip turns them back on. Coroutine-driven states sequence the
 * logo, title, game, death and game-over screens, counters are mirrored into UI text, and progress
 * is kept in PlayerPrefs.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

public class GameManagerUniverse : MonoBehaviour {
  /// <summary>
  /// One generated planet: its instantiated object, its grid cell, its type and a seed taken from
  /// the placement noise.
  /// </summary>
  public class World {
    public GameObject m_gob;
    public Vector2I m_position;
    public enum Type {
      World_1_1,
      Grassy,
      Desert,
      Flower,
      Lava,
      Max
    }
    public Type m_type;
    public float m_seed;
  
    /// <summary>
    /// The name shown in the UI and approach message. World_1_1 always gets a fixed name. Any other
    /// type splits its cell's hash code into its high and low 16 bits and prints each as four hex
    /// digits, so a hash of 0x00012345 gives "0001-2345".
    /// </summary>
    public string GetName() {
      if (m_type == Type.World_1_1) {
        return "DMCA-DMCA";
      } else {
        int hash = m_position.GetHashCode();
        // The mask makes the expression a long, so for a negative hash the shift still yields a
        // value from 0 to 0xFFFF.
        long hashA = (hash & 0xFFFF0000) >> 16;
        int hashB = (hash & 0x0000FFFF);
        return string.Format("{0:X4}-{1:X4}", hashA, hashB);
      }
    }
  }

  public static GameManagerUniverse Instance { get; private set; }

  [Header("Universe parameters")]
  public int m_visibleSize = 2;
  public float m_cellSize = 64.0f;
  /// <summary>
  /// Planets farther than this from the ship are ignored when choosing the nearest planet.
  /// </summary>
  public float m_worldMaxRadius = 150.0f;
  public float m_worldNoiseScale = 1.2f;
  /// <summary>
  /// A cell holds a planet when its noise is at or below this value.
  /// </summary>
  public float m_worldProbability = 0.2f;
  public Vector2 m_worldPerturbNoiseScale = new Vector2(0.5f, 0.5f);
  public Vector2 m_worldNoiseOffset = new Vector2(0.5f, 0.5f);
  public Color[] m_worldTypeColours = { Color.white, Color.green, Color.yellow, Color.blue, Color.red };
  public GameObject m_worldPrefab;
  public float m_redNoiseScale = 0.3f;
  public float m_greenNoiseScale = 0.6f;
  public float m_blueNoiseScale = 0.2f;
  public float m_colourShiftStrength = 0.1f;
  public float m_maxRotSpeed = 10.0f;
  public float m_rotSpeed = 100.0f;
  public float m_rotFriction = 1.0f;
  public float m_maxSpeed = 10.0f;
  public float m_speed = 1.0f;
  public float m_friction = 10.0f;
  /// <summary>
  /// Multiplies both acceleration and the speed cap once Fire1 has been held longer than
  /// m_inputDownBoostTime.
  /// </summary>
  public float m_warpMultiplier = 10.0f;
  /// <summary>
  /// Fraction per second used to lerp the ship toward the nearest planet, scaled by deltaTime.
  /// </summary>
  public float m_planetGravityScale = 0.01f;

  public float m_inputDownBoostTime = 3.0f;

  public float m_showDeathScreenTime = 4.0f;
  public float m_showGameOverScreenTime = 4.0f;
  public float m_showLogoScreenTime = 2.0f;

  [Header("Ship parameters")]
  public GameObject m_ship;

  [Header("FX")]
  public ParticleSystem m_shipFx = null;
  public ParticleSystem m_bgFx = null;

  [Header("UI")]
  public Text m_worldsVisited;
  public Text m_lives;
  public Text m_coins;
  public Text m_world;
  public Text m_goombasSquished;
  public TextTyper m_approachMsg;
  public TextTyper m_textbox;
  public Radar m_radar = null;
  public CanvasGroup m_titleScreen = null;
  public CanvasGroup m_logoScreen;
  public GameObject m_deathScreen = null;
  public GameObject m_gameOverScreen = null;
  public Text m_deathScreenLives = null;
  public Text m_deathScreenWorld = null;

  /// <summary>
  /// Set after quitting back to the title so that the same held Quit press does not also close the
  /// application; cleared once Quit is released.
  /// </summary>
  private bool m_needReTriggerQuit = false;
  private enum State {
    LogoScreen,
    TitleScreen,
    InGame,
    DeathScreen,
    GameOverScreen
  };

  private List<World> m_worlds;
  public List<World> Worlds {
    get {
      return m_worlds;
    }
  }

  /// <summary>
  /// Per-cell WorldInfo of every planet created since the last Reset. A revisit reloads it rather
  /// than creating it again and counting it as a new visit.
  /// </summary>
  private Dictionary<Vector2I, GameManagerWorld.WorldInfo> m_visitedWorlds;
  private float m_currentSpeed = 0.0f;
  private float m_currentRotSpeed = 0.0f;
  public float CurrentSpeed {
    get {
      return m_currentSpeed;
    }
  }
  public float CurrentRotSpeed {
    get {
      return m_currentRotSpeed;
    }
  }

  private GameObject m_worldsParent;
  private GameManagerWorld.WorldInfo m_currentNearestWorldInfo = null;
  private World m_currentNearestWorld = null;
  /// <summary>
  /// When false, UpdateInGame does nothing, so the ship is frozen while control is elsewhere.
  /// </summary>
  private bool m_systemsEnabled = false;
  private FollowCamera m_followCamera;
  /// <summary>
  /// Fire2 spawns on release: this records that it was pressed, and the spawn happens on the frame
  /// it goes back up.
  /// </summary>
  private bool m_spawnKeyDown = false;
  /// <summary>
  /// Set when boarding the ship, so the Fire2 press still held at that moment must be released
  /// before it can arm a new spawn.
  /// </summary>
  private bool m_spawnKeyDownNeedsRetrigger = false;
  private bool m_fire1KeyDown = false;
  /// <summary>
  /// Grid cell where the start planet is generated when a game begins from the title screen.
  /// </summary>
  private Vector2I m_spawnCell;
  private GameManagerWorld m_gm = null;
  private float m_boostTimer = 0.0f;
  private State m_currentState = State.LogoScreen;
  /// <summary>
  /// True while a title or game transition coroutine runs; title input and ship input are ignored
  /// meanwhile.
  /// </summary>
  private bool m_transitioning = false;

  // ================================
  // PROPERTIES
  // ================================

  private int m_numLives = 0;
  /// <summary>
  /// Each counter setter also writes its value to its UI Text, zero-padded to a fixed width, so 7
  /// lives displays as "007".
  /// </summary>
  private int NumLives {
    get {
      return m_numLives;
    }
    set {
      m_numLives = value;
      m_lives.text = value.ToString("D3");
    }
  }

  private int m_numCoinsCollected = 0;
  private int NumCoinsCollected {
    get {
      return m_numCoinsCollected;
    }
    set {
      m_numCoinsCollected = value;
      m_coins.text = value.ToString("D5");
    }
  }

  private int m_numWorldsVisited = 0;
  private int NumWorldsVisited {
    get {
      return m_numWorldsVisited;
    }
    set {
      m_numWorldsVisited = value;
      m_worldsVisited.text = value.ToString("D6");
    }
  }

  private int m_numGoombasSquished = 0;
  private int NumGoombasSquished {
    get {
      return m_numGoombasSquished;
    }
    set {
      m_numGoombasSquished = value;
      m_goombasSquished.text = value.ToString("D6");
    }
  }

  /// <summary>
  /// Grid cell containing the ship, using floor division so negative positions map correctly: x =
  /// -1 with a cell size of 64 gives cell -1, not 0.
  /// </summary>
  public Vector2I CellPosition {
    get {
      Vector3 shipPosition = m_ship.transform.position;
      int x = Mathf.FloorToInt(shipPosition.x / m_cellSize);
      int y = Mathf.FloorToInt(shipPosition.y / m_cellSize);
      return new Vector2I(x, y);
    }
  }

  public Vector2 WorldPosition {
    get {
      return m_ship.transform.position;
    }
  }

  // ================================
  // METHODS
  // ================================
  public void Reset(bool anims = true, bool showLogo = false) {
    Vector2 initialPosition = Vector2.zero;
    // Loops until an empty cell is found; it relies on such cells existing, which depends on
    // m_worldProbability being below the noise range.
    while (true) {
      int x = UnityEngine.Random.Range(-100, 100);
      int y = UnityEngine.Random.Range(-100, 100);

      if (!HasWorld(x, y)) {
        initialPosition = new Vector2(x * m_cellSize + (m_cellSize * 0.6f), y * m_cellSize + (m_cellSize * 0.6f));
        m_spawnCell = new Vector2I(x, y);
        break;
      }
    }

    m_visitedWorlds = new Dictionary<Vector2I, GameManagerWorld.WorldInfo>();

    m_deathScreen.SetActive(false);
    m_gameOverScreen.SetActive(false);
    SetState(showLogo ? State.LogoScreen : State.TitleScreen, anims);
    m_spawnKeyDown = false;
    m_currentNearestWorld = null;
    if (m_currentNearestWorldInfo != null) {
      m_currentNearestWorldInfo = null;
    }

    // Tears down whatever surface world GameManagerWorld holds before all planets are destroyed
    // below.
    m_gm.Destroy();

    m_currentRotSpeed = 0.0f;
    m_currentSpeed = 0.0f;
    m_ship.transform.position = new Vector3(initialPosition.x, initialPosition.y, m_ship.transform.position.z);
    m_ship.transform.rotation = Quaternion.identity;

    // Systems are turned on here, but UpdateInGame only runs in the InGame state; leaving the
    // title disables them again while the start planet is built.
    EnableSystems(true, anims);

    Transform camTransform = Camera.main.transform;
    // Reset the camera to a fixed 90-degree roll centred on the ship so the title screen always
    // frames the same view.
    camTransform.rotation = Quaternion.Euler(0, 0, 90);
    camTransform.position = m_ship.transform.position;

    NumLives = 3;
    NumWorldsVisited = 0;
    NumCoinsCollected = 0;
    NumGoombasSquished = 0;

    m_radar.SetVisible(false);
    m_world.text = "?-?";

    DestroyAllWorlds();
  }

  /// <summary>
  /// Clears saved progress first, so the LoadState call in TransitionToGame falls back to defaults
  /// (0 worlds, 3 lives, no saved cell).
  /// </summary>
  public void NewGame() {
    ResetState();

    SetState(State.InGame, true);
  }

  public void ShowMessage(string message) {
    m_textbox.SetVisible(true, false);
    m_textbox.SetText(message);
  }

  /// <summary>
  /// Deletes all prefs when started with -resetPrefs; this must happen before Reset and LoadState
  /// read them.
  /// </summary>
  private void Awake() {
    var cliArgs = System.Environment.GetCommandLineArgs();

    foreach (string arg in cliArgs) {
      if (arg.Equals("-resetPrefs")) {
        PlayerPrefs.DeleteAll();
      }
    }

    m_gm = FindObjectOfType<GameManagerWorld>();
    m_gm.Setup(this, m_ship.transform);
    m_followCamera = Camera.main.GetComponent<FollowCamera>();

    m_worldsParent = new GameObject("Worlds");
    m_worldsParent.transform.parent = transform;

    // Initial reset without fade animations, starting on the logo screen.
    Reset(false, true);
  }

  private void OnEnable() {
    // Exposes the singleton and makes sure the world list exists before any update uses it.
    Instance = this;

    DestroyAllWorlds();
  }

  private void Update() {
    // A held Quit is suppressed while m_needReTriggerQuit is set, so one press cannot both leave
    // the game and then quit from the title.
    bool quitButtonDown = Input.GetButton("Quit");
    if (m_needReTriggerQuit) {
      if (!quitButtonDown) {
        m_needReTriggerQuit = false;
      } else {
        quitButtonDown = false;
      }
    }

    if (m_currentState == State.TitleScreen) {
      if (quitButtonDown) {
        Debug.Log("Application.Quit()");
        Application.Quit();
      } else {
        UpdateTitleScreen();
      }
    } else if (m_currentState == State.InGame) {
      if (quitButtonDown) {
        // Progress is saved before Reset clears the counters, so the next game from the title can
        // resume it.
        SaveState();
        Reset(true, false);
        m_needReTriggerQuit = true;
        // Reset has already requested the title state; this starts a second title transition.
        SetState(State.TitleScreen);
      } else {
        UpdateInGame();
      }
    }
  }

  private void SaveState() {
    PlayerPrefs.SetInt("WorldsVisited", NumWorldsVisited);
    PlayerPrefs.SetInt("NumLives", NumLives);

    // The current planet's cell is saved only while the ship systems are off, that is while on a
    // planet; otherwise any old saved cell is removed so the next game uses the random spawn cell.
    if (m_currentNearestWorldInfo != null && !m_systemsEnabled) {
      PlayerPrefs.SetInt("CurrentWorldX", m_currentNearestWorldInfo.x);
      PlayerPrefs.SetInt("CurrentWorldY", m_currentNearestWorldInfo.y);
    } else {
      PlayerPrefs.DeleteKey("CurrentWorldX");
      PlayerPrefs.DeleteKey("CurrentWorldY");
    }
  }

  /// <summary>
  /// Restores counters, and if a planet cell was saved, moves the spawn cell and the ship to it,
  /// overriding the cell picked by Reset.
  /// </summary>
  private void LoadState() {
    NumWorldsVisited = PlayerPrefs.GetInt("WorldsVisited", 0);
    NumLives = PlayerPrefs.GetInt("NumLives", 3);

    if (PlayerPrefs.HasKey("CurrentWorldX") && PlayerPrefs.HasKey("CurrentWorldY")) {
      int x = PlayerPrefs.GetInt("CurrentWorldX");
      int y = PlayerPrefs.GetInt("CurrentWorldY");

      m_spawnCell = new Vector2I(x, y);
      Vector2 worldCenter = new Vector2(x * m_cellSize + (m_cellSize * 0.6f), y * m_cellSize + (m_cellSize * 0.6f));
      m_ship.transform.position = new Vector3(worldCenter.x, worldCenter.y, m_ship.transform.position.z);
    }
  }

  /// <summary>
  /// Deletes the saved keys, including the FoundToad flag, so the next start uses the World_1_1
  /// start planet again.
  /// </summary>
  private void ResetState() {
    NumWorldsVisited = 0;

    PlayerPrefs.DeleteKey("CurrentWorldX");
    PlayerPrefs.DeleteKey("CurrentWorldY");
    PlayerPrefs.DeleteKey("WorldsVisited");
    PlayerPrefs.DeleteKey("NumLives");
    PlayerPrefs.DeleteKey("FoundToad");
  }

  // ================================
  // UPDATE FUNCTIONS
  // ================================
  private void UpdateTitleScreen() {
    if (m_transitioning) {
      return;
    }

    // Starts the game on release of Fire1 or Fire2 rather than on press, so the press does not
    // carry into ship input.
    if (Input.GetAxis("Fire1") > 0 || Input.GetAxis("Fire2") > 0) {
      m_fire1KeyDown = true;
    } else {
      if (m_fire1KeyDown) {
        m_fire1KeyDown = false;
        SetState(State.InGame);
      }
    }
  }

  public void OnGoombaSquished() {
    NumGoombasSquished++;
  }

  public void OnCoinCollected() {
    NumCoinsCollected++;
  }

  public void OnLivesIncreased() {
    NumLives++;
  }

  /// <summary>
  /// Lives are decremented before the check, so dying with 1 life goes to game over and dying with
  /// more goes to the death screen.
  /// </summary>
  public void OnMarioDied() {
    NumLives--;
    if (NumLives == 0) {
      SetState(State.GameOverScreen);
    } else {
      SetState(State.DeathScreen);
    }
  }

  /// <summary>
  /// Called when control returns to the ship. Reaching this from the World_1_1 start planet sets
  /// FoundToad, so later games start on an ordinary planet type.
  /// </summary>
  public void OnMarioInShip() {
    if (m_currentNearestWorld.m_type == World.Type.World_1_1) {
      PlayerPrefs.SetInt("FoundToad", 1);
    }

    MusicManager mm = MusicManager.Instance;
    mm.PlayRumble();

    m_textbox.SetVisible(false, false);
    m_currentSpeed = 0.0f;
    m_currentRotSpeed = 0.0f;
    // Makes the Fire2 press used to board the ship release first before it can trigger a landing
    // again.
    m_spawnKeyDownNeedsRetrigger = true;
    EnableSystems(true);

    m_bgFx.Play();
  }

  /// <summary>
  /// Switches ship control on or off. The follow camera always follows the flag, the radar only
  /// when anims is true, and the approach message is hidden when disabling.
  /// </summary>
  public void EnableSystems(bool enabled, bool anims = true) {
    m_systemsEnabled = enabled;

    if (!enabled) {
      m_approachMsg.SetVisible(false, false);
    }

    m_followCamera.enabled = enabled;

    if (anims) {
      m_radar.SetVisible(enabled);
    }
  }

  /// <summary>
  /// Order matters: the ship moves first, the planet window is then refreshed around its new cell,
  /// input is applied, and only then is the nearest planet picked.
  /// </summary>
  private void UpdateInGame() {
    if (!m_systemsEnabled) {
      return;
    }

    UpdateShip();
    UpdateVisibleWorlds();

    if (!m_transitioning) {
      UpdateInput();
    }

    UpdateNearestPlanet();
  }

  private void UpdateShip() {
    // move ship
    if (m_currentRotSpeed != 0.0f) {
      Quaternion rot = m_ship.transform.rotation;
      rot *= Quaternion.Euler(0, 0, m_currentRotSpeed * Time.deltaTime);
      m_ship.transform.rotation = rot;

      float absRotSpeed = Mathf.Abs(m_currentRotSpeed);
      absRotSpeed = Mathf.Max(0.0f, absRotSpeed - (Time.deltaTime * m_rotFriction));

      m_currentRotSpeed = absRotSpeed * Mathf.Sign(m_currentRotSpeed);
    }

    if (m_currentSpeed != 0.0f) {
      Vector3 velocity = m_ship.transform.up * m_currentSpeed * Time.deltaTime;
      m_ship.transform.position += velocity;

      float absSpeed = Mathf.Abs(m_currentSpeed);
      absSpeed = Mathf.Max(0.0f, absSpeed - (Time.deltaTime * m_friction));

      m_currentSpeed = absSpeed * Mathf.Sign(m_currentSpeed);
    }

    // gravitate to nearest planet
    if (m_currentNearestWorld != null) {
      Vector3 planetPosition = m_currentNearestWorld.m_gob.transform.position;
      Vector3 shipPosition = m_ship.transform.position;
      
      // The pull is a lerp by deltaTime*m_planetGravityScale. At the default 0.01 and 60 fps, the
      // ship closes about 0.017% of the gap per frame.
      shipPosition = Vector3.Lerp(shipPosition, planetPosition, Time.deltaTime * m_planetGravityScale);
      
      m_ship.transform.position = shipPosition;

      // check if should spawn
      Vector3 delta = planetPosition - shipPosition;
      // An angle under 90 degrees between the ship's up vector and the direction to the planet
      // means the positive dot product case, the ship pointing toward it.
      float angleDiff = Mathf.Abs(Mathf.Acos(Vector3.Dot(delta.normalized, m_ship.transform.up)));      
      if (angleDiff < (Mathf.PI * 0.5f)) {  // facing the planet
        // Touching down happens automatically within 2.5 units of the surface radius, with no
        // button press.
        if (delta.magnitude < (m_currentNearestWorldInfo.worldRadius + 2.5f)) {
          SpawnMario();
        }
      }
    }
  }

  /// <summary>
  /// Holding Fire1 accelerates by m_speed per second up to m_maxSpeed. After m_inputDownBoostTime
  /// seconds held, both are multiplied by m_warpMultiplier, so the defaults give a cap of 100
  /// instead of 10. Releasing resets the timer and clamps speed back to the normal cap at once.
  /// </summary>
  private void UpdateInput() {
    // forward
    bool boosted = false;
    bool fire1 = Input.GetAxis("Fire1") > 0;
    bool warp = false;
    if (fire1) {
      m_boostTimer += Time.deltaTime;
      if (m_boostTimer > m_inputDownBoostTime) {
        warp = true;
      }
      float boost = warp ? m_warpMultiplier : 1.0f;
      m_currentSpeed = Mathf.Min(m_currentSpeed + (Time.deltaTime * m_speed * boost), m_maxSpeed * boost);
      boosted = true;

      // if camera changes boost state
      bool oldBoosting = m_followCamera.Boosting;
      bool oldHasInput = m_followCamera.HasInput;
      m_followCamera.Boosting = warp;
      m_followCamera.HasInput = true;

      // Music follows the camera state. Entering warp plays the space track. Leaving warp, or
      // starting to thrust after no input, plays the rumble. Steady thrust leaves the music
      // unchanged.
      if (!oldBoosting && warp) {
        MusicManager.Instance.PlaySpace();
      } else if ((oldBoosting && !warp) || !oldHasInput) {
        MusicManager.Instance.PlayRumble();
      }
    } else {
      m_boostTimer = 0.0f;
      m_currentSpeed = Mathf.Min(m_currentSpeed, m_maxSpeed);
      m_followCamera.Boosting = false;
      m_followCamera.HasInput = false;

      MusicManager.Instance.Stop();
    }

    float horizontalAxis = Input.GetAxis("Horizontal");

    // Negative horizontal input adds positive z rotation and positive input subtracts it, each
    // clamped to plus or minus m_maxRotSpeed.
    if (horizontalAxis < 0) {
      m_currentRotSpeed = Mathf.Min(m_currentRotSpeed + (Time.deltaTime * m_rotSpeed), m_maxRotSpeed);
    }

    if (horizontalAxis > 0) {
      m_currentRotSpeed = Mathf.Max(m_currentRotSpeed - (Time.deltaTime * m_rotSpeed), -m_maxRotSpeed);
    }

    // check spawning mario
    bool f2 = Input.GetAxis("Fire2") > 0;
    // While a retrigger is pending, Fire2 is ignored until released. After that, a press and
    // release spawns on the release frame, but only inside the nearest planet's atmospheric
    // radius.
    if (m_spawnKeyDownNeedsRetrigger && !f2) {
      m_spawnKeyDownNeedsRetrigger = false;
    } else if (!m_spawnKeyDownNeedsRetrigger) {
      if (f2) {
        m_spawnKeyDown = true;
      } else if (m_spawnKeyDown) {
        m_spawnKeyDown = false;

        if (m_currentNearestWorldInfo != null) {
          Vector3 delta = (m_currentNearestWorld.m_gob.transform.position - m_ship.transform.position);
          if (delta.magnitude < m_currentNearestWorldInfo.atmosphericRadius) {
            SpawnMario();
          }
        }
      }
    }

    // enable/disable ship fx
    if (boosted) {
      if (!m_shipFx.isPlaying) {
        m_shipFx.Play();
      }

      // Warp shows a denser exhaust, 200 particles per second against 20 for normal thrust.
      if (warp) {
        m_shipFx.emissionRate = 200.0f;
      } else {
        m_shipFx.emissionRate = 20.0f;
      }
    } else {
      if (m_shipFx.isPlaying) {
        m_shipFx.Stop();
      }
    }
  }

  /// <summary>
  /// Destroys every planet object and replaces the list; the capacity passed is only an initial
  /// size, and the list grows as needed.
  /// </summary>
  private void DestroyAllWorlds() {
    if (m_worlds != null) {
      for (int i = 0; i < m_worlds.Count; i++) {
        World world = m_worlds[i];
        if (world == null) {
          continue;
        }

        Destroy(world.m_gob);
        m_worlds[i] = null;
      }
    }

    m_worlds = new List<World>(m_visibleSize * m_visibleSize);
  }

  /// <summary>
  /// First frees the list slots of planets outside the window around the ship's cell. Then it
  /// generates any missing planet in the window, reusing a freed slot before appending, so the list
  /// stays near the window's size. Cells whose noise says empty produce null and are skipped, so
  /// they are checked again on later frames.
  /// </summary>
  private void UpdateVisibleWorlds() {
    Vector2I cellPos = CellPosition;
    Vector2I minPos = cellPos - new Vector2I(m_visibleSize, m_visibleSize);
    Vector2I maxPos = cellPos + new Vector2I(m_visibleSize, m_visibleSize);

    for (int i = 0; i < m_worlds.Count; i++) {
      World world = m_worlds[i];
      if (world == null) {
        continue;
      }

      if ((world.m_position.x >= minPos.x && world.m_position.x < maxPos.x) &&
          (world.m_position.y >= minPos.y && world.m_position.y < maxPos.y)) {
        // visible
        continue;
      }

      Destroy(world.m_gob);
      m_worlds[i] = null;
    }

    for (int x = minPos.x; x < maxPos.x; x++) {
      for (int y = minPos.y; y < maxPos.y; y++) {
        // check if exists already
        Vector2I xy = new Vector2I(x, y);
        // The linear lookup prevents a second planet being generated for a cell that is already
        // loaded.
        World world = FindWorld(xy);
        if (world != null) {
          continue;
        }

        world = GenerateWorld(x, y);
        if (world == null) {
          continue;
        }

        bool found = false;
        for (int i = 0; i < m_worlds.Count; i++) {
          if (m_worlds[i] == null) {
            m_worlds[i] = world;
            found = true;
            break;
          }
        }

        if (!found) {
          m_worlds.Add(world);
        }
      }
    }
  }

  /// <summary>
  /// Linear scan over loaded planets, skipping freed slots; returns null when the cell has no
  /// loaded planet.
  /// </summary>
  public World FindWorld(Vector2I p) {
    for (int i = 0; i < m_worlds.Count; i++) {
      World world = m_worlds[i];
      if (world == null) {
        continue;
      }

      if (world.m_position.Equals(p)) {
        return world;
      }
    }

    return null;
  }

  /// <summary>
  /// Picks the closest loaded planet within m_worldMaxRadius. When none is current, it is adopted
  /// and its world is created (counting a new visit) or reloaded from m_visitedWorlds. While one is
  /// current, only population is triggered on entering the atmosphere, and a different nearest
  /// planet is not adopted until nothing is in range and the current one has been destroyed.
  /// </summary>
  private void UpdateNearestPlanet() {
    Vector2 wp = WorldPosition;

    World nearest = null;
    float distance = 0.0f;
    for (int i = 0; i < m_worlds.Count; i++) {
      World world = m_worlds[i];
      if (world == null) {
        continue;
      }

      Vector2 delta = (Vector2)world.m_gob.transform.position - wp;
      float length = delta.magnitude;
      if (length < m_worldMaxRadius) {
        if (nearest == null || length < distance) {
          nearest = world;
          distance = length;
        }
      }
    }

    if (nearest != null) {
      if (m_currentNearestWorldInfo == null) {
        m_currentNearestWorld = nearest;

        if (m_visitedWorlds.ContainsKey(nearest.m_position)) {
          m_currentNearestWorldInfo = m_visitedWorlds[nearest.m_position];
          m_gm.LoadWorld(nearest.m_gob.transform, m_currentNearestWorldInfo);
          
          Debug.Log("World already visited, re-loading");
        } else {
          NumWorldsVisited++;

          m_currentNearestWorldInfo = m_gm.CreateWorld(nearest.m_gob.transform, nearest.m_position.x, nearest.m_position.y, nearest.m_type);
          m_visitedWorlds.Add(nearest.m_position, m_currentNearestWorldInfo);

          Debug.Log(string.Format("Created world {0}, radius is {1}", nearest.m_position.ToString(), m_currentNearestWorldInfo.atmosphericRadius));
          Debug.Log(string.Format("World name is {0}, hash is {1:X}", nearest.GetName(), nearest.m_position.GetHashCode()));
        }

        m_world.text = nearest.GetName();
      } else if (distance < m_currentNearestWorldInfo.atmosphericRadius) {
        if (!m_currentNearestWorldInfo.populated) {
          Debug.Log(string.Format("Populating world {0}", m_currentNearestWorld.m_position.ToString()));
          m_gm.Populate(m_currentNearestWorldInfo);
        }
      }
    } else {
      if (nearest == null && m_currentNearestWorldInfo != null) {
        Debug.Log(string.Format("Destroying world {0}", m_currentNearestWorld.m_position.ToString()));
        m_gm.Destroy();
        m_world.text = "?-?";

        m_currentNearestWorldInfo = null;
        m_currentNearestWorld = null;
      }
    }

    // update arrived message
    if (nearest != null && m_currentSpeed != 0.0f) {
      if (m_currentNearestWorldInfo == null || distance > m_currentNearestWorldInfo.atmosphericRadius) {
        // check we are heading into the planet
        Vector2 delta = (Vector2)nearest.m_gob.transform.position - wp;
        float angleDiff = Mathf.Abs(Mathf.Acos(Vector3.Dot(delta.normalized, m_ship.transform.up)));
        bool doMessage = angleDiff < (Mathf.PI * 0.25f);

        m_approachMsg.SetVisible(doMessage, true);
        if (doMessage) {
          // Arrival estimate is distance over current speed, assuming no change; 50 units at speed
          // 10 shows 5 s.
          float timeToReachNext = distance / m_currentSpeed;

          string message = string.Format("APPROACHING PLANET {0}\nARRIVE IN: {1:#.##} s", nearest.GetName(), timeToReachNext);
          m_approachMsg.SetText(message);
        }

        return;
      }
    }

    m_approachMsg.SetVisible(false, true);
  }

  /// <summary>
  /// Uses the same noise test as GenerateWorld, so Reset can find a cell that would normally be
  /// empty.
  /// </summary>
  private bool HasWorld(int x, int y) {
    float noise = GetNoise(x, y);
    return noise <= m_worldProbability;
  }

  private float GetNoise(int x, int y) {
    return Mathf.PerlinNoise((x * m_worldNoiseScale) + m_worldNoiseOffset.x, (y * m_worldNoiseScale) + m_worldNoiseOffset.y);
  }

  /// <summary>
  /// Returns null for cells the noise marks empty unless startWorld forces a planet. Placement
  /// starts at the cell centre and adds three Perlin octaves per axis, each shifted to about
  /// -0.5..0.5. Their sum, scaled by a tenth of the cell size, moves the planet by up to about 9.6
  /// units with a 64-unit cell, so planets are not on a strict grid.
  /// </summary>
  private World GenerateWorld(int x, int y, bool startWorld = false) {
    float noise = GetNoise(x, y);

    if (noise > m_worldProbability && !startWorld) {
      return null;
    }

    // create parameter for position offset
    Vector2 worldCenter = new Vector2(x * m_cellSize + (m_cellSize * 0.5f), y * m_cellSize + (m_cellSize * 0.5f));
    float noiseOffsetX = Mathf.PerlinNoise(x * m_worldPerturbNoiseScale.x, y * m_worldPerturbNoiseScale.x) - 0.5f;
    noiseOffsetX += Mathf.PerlinNoise(x * m_worldPerturbNoiseScale.x * 0.5f, y * m_worldPerturbNoiseScale.x * 0.5f) - 0.5f;
    noiseOffsetX += Mathf.PerlinNoise(x * m_worldPerturbNoiseScale.x * 0.25f, y * m_worldPerturbNoiseScale.x * 0.25f) - 0.5f;

    float noiseOffsetY = Mathf.PerlinNoise(x * m_worldPerturbNoiseScale.y, y * m_worldPerturbNoiseScale.y) - 0.5f;
    noiseOffsetY += Mathf.PerlinNoise(x * m_worldPerturbNoiseScale.y * 0.5f, y * m_worldPerturbNoiseScale.y * 0.5f) - 0.5f;
    noiseOffsetY += Mathf.PerlinNoise(x * m_worldPerturbNoiseScale.y * 0.25f, y * m_worldPerturbNoiseScale.y * 0.25f) - 0.5f;

    Vector2 worldOffset = new Vector2(noiseOffsetX, noiseOffsetY) * m_cellSize / 10.0f;
    worldCenter += worldOffset;

    GameObject newWorld = Instantiate(m_worldPrefab, worldCenter, Quaternion.identity);
    newWorld.name = string.Format("Planet{0}x{1}", x, y);
    newWorld.transform.parent = m_worldsParent.transform;

    World worldObj = new World();
    // Normally 0..1 because only noise at or below the probability reaches here; a forced start
    // planet can exceed 1.
    worldObj.m_seed = noise / m_worldProbability;
    worldObj.m_gob = newWorld;
    worldObj.m_position = new Vector2I(x, y);

    // Type comes from sin(x*y) mapped to 0..1 and scaled into index 1..4, so World_1_1 (index 0)
    // is never produced here. For any cell with x or y zero, sin(0) gives 0.5, then index 3, which
    // is Flower, with colour index 3.
    float typeNoise = Mathf.Sin(x * y) * 0.5f + 0.5f;
    int worldTypeIndex = (int)(typeNoise * 4.0f) + 1;

    worldObj.m_type = (World.Type)worldTypeIndex;

    Renderer r = newWorld.GetComponent<Renderer>();
    r.material.SetColor("_TintColor", m_worldTypeColours[worldTypeIndex]);

    return worldObj;
  }

  /// <summary>
  /// Records the new state and starts its coroutine without stopping earlier ones, so a transition
  /// already running keeps going alongside the new one.
  /// </summary>
  private void SetState(State state, bool anims = true) {
    State previousState = m_currentState;
    m_currentState = state;

    if (state == State.LogoScreen) {
      StartCoroutine(ShowLogoScreen());
    } else if (state == State.TitleScreen) {
      StartCoroutine(TransitionToTitle(anims));
    } else if (state == State.InGame) {
      StartCoroutine(TransitionToGame(previousState, anims));
    } else if (state == State.DeathScreen) {
      StartCoroutine(ShowDeathScreen());
    } else if (state == State.GameOverScreen) {
      StartCoroutine(ShowGameOverScreen());
    }
  }

  /// <summary>
  /// Holds the logo fully visible for m_showLogoScreenTime, fades it out over half a second, then
  /// moves to the title.
  /// </summary>
  private IEnumerator ShowLogoScreen() {
    float timer = 0.0f;
    m_logoScreen.gameObject.SetActive(true);
    m_logoScreen.alpha = 1;
    timer = 0.0f;
    while (timer < m_showLogoScreenTime) {
      timer += Time.deltaTime;
      yield return null;
    }

    m_logoScreen.alpha = 1;
    timer = 0.0f;
    while (timer < 0.5f) {
      timer += Time.deltaTime;
      m_logoScreen.alpha = Mathf.Lerp(1.0f, 0.0f, timer / 0.5f);
      yield return null;
    }

    m_logoScreen.gameObject.SetActive(false);

    SetState(State.TitleScreen);
  }

  /// <summary>
  /// Stops music, shows the game-over screen for its set time, then does a full Reset back to the
  /// title with animations.
  /// </summary>
  private IEnumerator ShowGameOverScreen() {
    float timer = 0.0f;

    MusicManager mm = MusicManager.Instance;
    mm.Stop();

    m_gameOverScreen.SetActive(true);
    while (timer < m_showGameOverScreenTime) {
      timer += Time.deltaTime;
      yield return null;
    }

    m_gameOverScreen.SetActive(false);
    Reset(true, false);
  }

  /// <summary>
  /// Shows the remaining lives and current planet name for m_showDeathScreenTime. It then respawns
  /// on the same world and resumes the game. The previous state is then DeathScreen, so
  /// TransitionToGame skips its start-of-game setup.
  /// </summary>
  private IEnumerator ShowDeathScreen() {
    float timer = 0.0f;

    MusicManager mm = MusicManager.Instance;
    mm.Stop();

    m_deathScreen.SetActive(true);
    m_deathScreenLives.text = string.Format("X {0}", m_numLives);

    if (m_currentNearestWorld != null) {
      m_deathScreenWorld.text = "WORLD " + m_currentNearestWorld.GetName();
    } else {
      m_deathScreenWorld.text = "WORLD ?-?";
    }

    while (timer < m_showDeathScreenTime) {
      timer += Time.deltaTime;
      yield return null;
    }

    m_deathScreen.SetActive(false);

    m_gm.RespawnMarioAndTakeControl();
    // Relies on m_currentNearestWorldInfo still being set from the world where the death happened.
    mm.PlayRandom(m_currentNearestWorldInfo.seed);
    SetState(State.InGame, false);
  }

  /// <summary>
  /// Fades the title in over about 0.1 s, because the timer advances at ten times real time; with
  /// anims false it appears at once.
  /// </summary>
  private IEnumerator TransitionToTitle(bool anims) {
    float timer = 0.0f;

    m_transitioning = true;
    m_titleScreen.gameObject.SetActive(true);

    if (anims) {
      while (timer < 1.0f) {
        m_titleScreen.alpha = Mathf.Lerp(0.0f, 1.0f, timer);
        timer += Time.deltaTime * 10.0f;
        yield return null;
      }
    }

    m_transitioning = false;
    m_titleScreen.alpha = 1.0f;
  }

  /// <summary>
  /// From the title, builds the start game over several frames. It loads saved progress, forces a
  /// planet at the spawn cell, creates and populates its world, spawns control onto it and starts
  /// music. It then fades the title out over about 0.2 s. From any other state only the fade runs.
  /// </summary>
  private IEnumerator TransitionToGame(State prevState, bool anims) {
    float timer = 0.0f;

    m_transitioning = true;
    m_titleScreen.gameObject.SetActive(true);
    if (prevState == State.TitleScreen) {
      SoundManager sm = FindObjectOfType<SoundManager>();
      sm.Play(SoundManager.Sound.Select);
      
      // Ship systems stay off during setup; control passes to GameManagerWorld and returns through
      // OnMarioInShip.
      EnableSystems(false);

      yield return null;

      LoadState();
      World world = GenerateWorld(m_spawnCell.x, m_spawnCell.y, true);
      m_currentNearestWorld = world;

      // Until FoundToad is stored, the start planet is always World_1_1, whatever type the noise
      // gave.
      if (PlayerPrefs.GetInt("FoundToad", 0) == 0) {
        world.m_type = World.Type.World_1_1;
      }

      // Added directly, so the start planet is included when UpdateVisibleWorlds culls the list.
      m_worlds.Add(world);

      yield return null;

      m_currentNearestWorldInfo = m_gm.CreateWorld(world.m_gob.transform, world.m_position.x, world.m_position.y, world.m_type);

      yield return null;

      m_gm.Populate(m_currentNearestWorldInfo);

      yield return null;

      m_gm.SpawnMarioAndTakeControl(Vector2.zero, true);
      m_world.text = world.GetName();

      // start playing music
      MusicManager mm = MusicManager.Instance;
      mm.PlayRandom(m_currentNearestWorldInfo.seed);

      // turn off emitter
      m_bgFx.Stop();

      yield return null;
    }

    if (anims) {
      while (timer < 1.0f) {
        m_titleScreen.alpha = Mathf.Lerp(1.0f, 0.0f, timer);
        timer += Time.deltaTime * 5.0f;
        yield return null;
      }
    }

    m_transitioning = false;
    m_titleScreen.alpha = 0.0f;
  }

  /// <summary>
  /// Lands on the current nearest planet: stops the ship's effects and control, hands control to
  /// GameManagerWorld at the ship's position, and restarts music from the world's seed.
  /// </summary>
  private void SpawnMario() {
    m_bgFx.Stop();
    EnableSystems(false);

    m_gm.SpawnMarioAndTakeControl(m_ship.transform.position);
    MusicManager mm = MusicManager.Instance;
    mm.Stop();
    mm.PlayRandom(m_currentNearestWorldInfo.seed);
  }

  /// <summary>
  /// Editor view: each loaded planet is drawn as a wire sphere in its type colour with a fixed
  /// 150-unit radius, the default of m_worldMaxRadius. The cells of the current visibility window
  /// are drawn as a grid.
  /// </summary>
  private void OnDrawGizmos() {
    if (m_worlds == null) {
      return;
    }

    for (int i = 0; i < m_worlds.Count; i++) {
      World world = m_worlds[i];
      if (world == null) {
        continue;
      }

      Color oldCol = Gizmos.color;
      Gizmos.color = m_worldTypeColours[(int)world.m_type];
      Gizmos.DrawWireSphere(world.m_gob.transform.position, 150.0f);
      Gizmos.color = oldCol;
    }

    Vector2I cellPos = CellPosition;
    Vector2I minPos = cellPos - new Vector2I(m_visibleSize, m_visibleSize);
    Vector2I maxPos = cellPos + new Vector2I(m_visibleSize, m_visibleSize);

    for (int x = minPos.x; x < maxPos.x; x++) {
      for (int y = minPos.y; y < maxPos.y; y++) {
        Vector2 worldCenter = new Vector2(x * m_cellSize + (m_cellSize * 0.5f), y * m_cellSize + (m_cellSize * 0.5f));
        Gizmos.DrawWireCube(worldCenter, new Vector3(m_cellSize, m_cellSize, 0.0f));
      }
    }
  }
}
