/*
 * Builds one planet as a flat grid of tiles and then draws that grid wrapped around a circle, so
 * walking right takes an entity around the planet. CreateWorld seeds UnityEngine.Random from the
 * planet's coordinates, rolls an area type, generates the tiles through WorldGen, and picks
 * palettes, sky rings and clouds. Populate then adds tile meshes, colliders, coins and goombas,
 * and SpawnMarioAndTakeControl starts play. Each FixedUpdate turns input and goomba decisions into
 * per-step velocities and moves every entity with box casts in flat tile space. It then projects
 * the results onto the circle. The mode, world, worldInfo and goombas fields carry state between
 * these calls, and Destroy tears it all down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class GameManagerWorld : MonoBehaviour {
  /// <summary>
  /// Seconds each planet stays on screen when StandaloneCycleWorlds is set; FixedUpdate counts
  /// cycleWorldTimer down from this value and builds the next planet when it drops below zero.
  /// </summary>
  private static readonly float cycleWorldDuration = 1;

  /// <summary>
  /// Per-planet record that CreateWorld returns. GenerateBasicWorld fills in the goomba and cloud
  /// settings while generating, and the end of CreateWorld fills in the seed, coordinates and
  /// radii. goombaCount is the number to spawn, and KillEntity lowers it for every goomba that
  /// dies.
  /// </summary>
  public class WorldInfo {
    /// <summary>
    /// Holds 0 for World_1_1 and the hashed seed otherwise, so 0 marks the first world.
    /// </summary>
    public int seed = 0;
    public int x = 0;
    public int y = 0;
    public GameManagerUniverse.World.Type type;
    public float atmosphericRadius = 0;
    public float worldRadius = 0;
    /// <summary>
    /// False after CreateWorld and true after Populate; LoadWorld copies back false, so a reloaded
    /// planet needs Populate again.
    /// </summary>
    public bool populated = false;
    /// <summary>
    /// CreateWorld always stores null here; the generated grid is kept in the world field of the
    /// manager instead.
    /// </summary>
    public World world = null;

    /// <summary>
    /// Rolled in GenerateBasicWorld, scaled by planet width, then lowered by KillEntity as goombas
    /// die.
    /// </summary>
    public int goombaCount = 0;
    /// <summary>
    /// These Player defaults are always replaced in GenerateBasicWorld before any goomba spawns.
    /// </summary>
    public EntityType goombaTypeNormal = EntityType.Player;
    public EntityType goombaTypeRare = EntityType.Player;
    /// <summary>
    /// Decoration 0 means none: SpawnGoomba turns on child 1 + decoration among children 2 and up,
    /// so 0 lights none of them.
    /// </summary>
    public int goombaNormalDecoration = 0;
    public int goombaRareDecoration = 0;
    /// <summary>
    /// Multiplies both the goomba's collision box and its transform scale.
    /// </summary>
    public float goombaScale = 1;
    public float goombaSpeed = 1;
    /// <summary>
    /// Multiplies gravity for every entity on this planet in UpdateEntityControl; only 1 or 0.25 is
    /// ever set.
    /// </summary>
    public float gravityModifier = 1;
    /// <summary>
    /// Scales the cloud count in CreateSkyGeometry; 0 gives a sky with no clouds.
    /// </summary>
    public float cloudDensity = 1;
  }

  /// <summary>
  /// Null when the manager runs standalone; every use below is guarded, so callbacks are simply
  /// skipped.
  /// </summary>
  private GameManagerUniverse gmu;
  /// <summary>
  /// May be null; ship-related steps such as Disappear, Appear and placement are skipped then, and
  /// spawning from it allows starting in the air only when it is set.
  /// </summary>
  private Transform ship;
  private SoundManager soundManager;
  /// <summary>
  /// Public so the universe side can read it; on the first world it unlocks re-entering the ship.
  /// </summary>
  public bool hasFoundFirstToad = false;

  /// <summary>
  /// Fixes the layer masks and creates the WorldGen child before anything else runs. Outside
  /// standalone mode nothing more happens here, and a world is only built when CreateWorld is
  /// called from outside.
  /// </summary>
  void Start() {
    // These masks filter every cast and overlap test in UpdateEntity: World for tile colliders,
    // GoombaWorld for entity colliders.
    WORLD_LAYER = LayerMask.GetMask("World");
    GOOMBA_LAYER = LayerMask.GetMask("GoombaWorld");
    soundManager = GetComponent<SoundManager>();
    mode = Mode.Uninitialised;

    worldGen = new GameObject("WorldGenerator").AddComponent<WorldGen>();
    worldGen.transform.parent = transform;

    if (StandaloneMode) {
      if (StandaloneCycleWorlds) {
        // Motion blur is turned off while cycling, because the camera jumps to a new planet every
        // cycle.
        Camera.main.gameObject.GetComponent<UnityStandardAssets.ImageEffects.MotionBlur>().enabled = false;
        cycleWorldTimer = cycleWorldDuration;
      }

      // FixedUpdate finds this root again by its name when cycling worlds, so the name must match.
      var placeholderRoot = new GameObject("Placeholder Root").transform;
      placeholderRoot.position = new Vector3(0, 0, 0);
      WorldInfo wi;
      // A StandaloneSeed of 0 gives World_1_1 at (0,0). Any other value, including the default -1,
      // gives a Desert planet at random coordinates drawn before CreateWorld reseeds the stream.
      if (StandaloneSeed == 0) {
        wi = CreateWorld(placeholderRoot, 0, 0, GameManagerUniverse.World.Type.World_1_1);
      } else {
        wi = CreateWorld(placeholderRoot, UnityEngine.Random.Range(1, 999), UnityEngine.Random.Range(1, 999), GameManagerUniverse.World.Type.Desert);
      }

      Populate(wi);

      // With StandalonePlay the player starts at the world spawn; otherwise the camera just hovers
      // two units above the first live goomba, zoomed to size 4.
      if (StandalonePlay) {
        SpawnMarioAndTakeControl(new Vector2(0, 0), true);
      } else {
        timeSinceLeftShip = 0;
        Camera.main.orthographicSize = 4;
        // If no live goomba exists, cameraPosition keeps its previous value.
        foreach (var goomba in goombas) {
          if (IsGoomba(goomba.type) && !goomba.dead) {
            cameraPosition = goomba.p;
            cameraPosition.y += 2;
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Links the universe manager and ship; without this call gmu and ship stay null and the manager
  /// behaves as in standalone play.
  /// </summary>
  public void Setup(GameManagerUniverse gmu, Transform ship) {
    this.gmu = gmu;
    this.ship = ship;
  }

  /// <summary>
  /// Replaces worldInfo with a new record before generating, because GenerateBasicWorld and
  /// CreateSkyGeometry write goomba and cloud settings into it. The steps run in a fixed order:
  /// generation sets world and radii, SetPalettes reads world.seed, and the sky needs both the
  /// radii and the palette.
  /// </summary>
  public WorldInfo CreateWorld(Transform parent, int planetIndexX, int planetIndexY, GameManagerUniverse.World.Type type) {
    this.worldInfo = new WorldInfo();
    // The seed is at least 1, so the random stream is seeded from the hash even for World_1_1;
    // only the grid generator gets realSeed 0 there.
    int seed = 1 + Mathf.Abs(HashCoord(planetIndexX, planetIndexY));
    int realSeed = seed;
    if (type == GameManagerUniverse.World.Type.World_1_1) realSeed = 0;

    Debug.Log("Creating World at " + planetIndexX + "," + planetIndexY + " with seed=" + realSeed);
    //Make it deterministic
    // Every later UnityEngine.Random call in generation, palette, sky and spawning draws from this
    // stream. Adding, removing or reordering a draw anywhere in that chain changes every planet
    // that comes after it.
    UnityEngine.Random.InitState(seed);

    // areaType ends in 0–4 and feeds both WorldGen.area_type and SetPalettes.
    int areaType = 0;
    if (type == GameManagerUniverse.World.Type.World_1_1) {
      areaType = 0;
    } else {
      // The roll is walked through the buckets, subtracting each miss. Example: a roll of 0.5
      // passes 0.18 (leaving 0.32) and 0.22 (leaving 0.10), then hits 0.15, so areaType is 2. The
      // first four buckets add up to 0.77, so whatever is left always lands in the last one.
      var typeProbability = UnityEngine.Random.value;

      var typeProbabilities = new float[5] { 0.18f, 0.22f, 0.15f, 0.22f, 0.50f };
      for (int i = 0; i < 5; i++) {
        var p = typeProbabilities[i];
        if (typeProbability < p) {
          areaType = i;
          break;
        } else typeProbability -= p;
      }
    }

    // Unnamed parent for every visual of this planet, and the centre used by both projections;
    // Destroy removes it.
    worldRoot = new GameObject().transform;
    worldRoot.transform.parent = parent;
    worldRoot.transform.localPosition = Vector3.zero;
    // The generator must run first, since it sets world, worldRadius, skyRadius and the goomba
    // settings that the next two calls read.
    GenerateBasicWorld(realSeed, areaType);
    SetPalettes(areaType);
    CreateSkyGeometry();

    // UniverseSky keeps FixedUpdate out of the player branches, but entities such as clouds are
    // still updated and drawn.
    mode = Mode.UniverseSky;
    // The radii are copied here because GenerateBasicWorld only just computed them from the grid
    // width.
    this.worldInfo.atmosphericRadius = this.skyRadius;
    this.worldInfo.worldRadius = this.worldRadius;
    this.worldInfo.populated = false;
    this.worldInfo.seed = realSeed;
    this.worldInfo.x = planetIndexX;
    this.worldInfo.y = planetIndexY;
    this.worldInfo.type = type;
    this.worldInfo.world = null;

    return worldInfo;
  }

  /// <summary>
  /// Picks one of five colour sets through an area-dependent weighted roll, maps it to a background
  /// set, then tints the chosen colours with random HSV colours. In each set, entries 0–4 colour
  /// the sky rings, entry 5 the core and entry 6 the dirt and bricks. On the seed-0 world the set
  /// is forced and every tint amount is zeroed, but most random draws are still made, so the stream
  /// keeps its position.
  /// </summary>
  private void SetPalettes(int areaType) {
    uint[] s1 = { 4294078371u, 4294278830u, 4294546365u, 4294814925u, 4294953696u, 4279124313u, 4281499566u };
    uint[] s2 = { 4285525234u, 4286509301u, 4287887353u, 4289526781u, 4291493631u, 4283385369u, 4288516931u };
    uint[] s3 = { 4285526718u, 4286510533u, 4287887823u, 4289527260u, 4291493865u, 4283378457u, 4288505411u };
    uint[] s4 = { 4278200611u, 4278201638u, 4278465070u, 4278597941u, 4278730297u, 4281676340u, 4285689200u };
    uint[] s5 = { 4288803994u, 4289590949u, 4290377906u, 4291427011u, 4292541398u, 4279848776u, 4280260749u };
    uint[][] sets = { s1, s2, s3, s4, s5 };

    // Names for positions in sets; the switch below picks among them.
    int S_GRASS = 0;
    int S_WOOD = 1;
    int S_ROME = 2;
    int S_BLACK = 3;
    int S_WINTER = 4;

    int set = 0;
    float r = UnityEngine.Random.value;
    // Example: areaType 1 with r = 0.9 misses 0.6 and 0.85, then hits 0.95, so the set is S_WOOD.
    switch (areaType) {
      case 0:
        if (r < 0.8) set = S_ROME;
        else set = S_BLACK;
        break;
      case 1:
        if (r < 0.6) set = S_WINTER;
        else if (r < 0.85) set = S_BLACK;
        else if (r < 0.95) set = S_WOOD;
        else set = S_GRASS;
        break;
      case 2:
        if (r < 0.7) set = S_WOOD;
        else if (r < 0.91) set = S_ROME;
        else set = S_BLACK;
        break;
      case 3:
        if (r < 0.8) set = S_BLACK;
        else if (r < 0.9) set = S_ROME;
        else if (r < 0.96) set = S_GRASS;
        else set = S_WINTER;
        break;
      case 4:
        if (r < 0.6) set = S_GRASS;
        else if (r < 0.8) set = S_ROME;
        else set = S_WINTER;
        break;
      default:
        break;
    }

    //Special case so that we can see other sets
    if (UnityEngine.Random.value < 0.03) {
      // A 3% roll picks any of the five sets; the integer Range excludes 5.
      set = UnityEngine.Random.Range(0, 5);
    }

    // Applied after the rolls, so the first world always gets S_ROME while still consuming the
    // same draws.
    if (world.seed == 0) set = S_ROME;

    //Fiedl 0 - 3
    //Goomba 1 - 4
    //Dungeon 2 - 0
    //Summer 3 - 1
    //Winter 4 - 2

    backgroundSet = 0;
    // Example: set 0 maps to background set 3; BackgroundIndex later uses this number to reach the
    // prefab blocks.
    switch (set) {
      case 0: backgroundSet = 3; break;
      case 1: backgroundSet = 4; break;
      case 2: backgroundSet = 0; break;
      case 3: backgroundSet = 1; break;
      case 4: backgroundSet = 2; break;
    }
    // On the seed-0 world the && short-circuits, so no draw is made here and no random background
    // is rolled.
    if (world.seed != 0 && (UnityEngine.Random.value < 0.1f)) {
      backgroundSet = (UnityEngine.Random.Range(0, 5));
    }

    // All five sky colours are pulled toward one shared random colour, each by its own amount from
    // 0.1 to 0.35.
    this.paletteSky = new Color[5];
    uint[] palette = sets[set];
    var randomColour = UnityEngine.Random.ColorHSV();
    for (int i = 0; i < 5; i++) {
      // The amount is drawn even on the seed-0 world and then discarded, so the stream advances
      // identically.
      float lerp = UnityEngine.Random.Range(0.1f, 0.35f);
      if (world.seed == 0) lerp = 0;
      paletteSky[i] = UtilityDump.ARGBToColor(palette[i]);
      paletteSky[i] = Color.Lerp(paletteSky[i], randomColour, lerp);
    }
    // Dirt and brick both start from entry 6; they are tinted differently further down.
    this.paletteCore = UtilityDump.ARGBToColor(palette[5]);
    this.paletteDirt = UtilityDump.ARGBToColor(palette[6]);
    this.paletteBrick = UtilityDump.ARGBToColor(palette[6]);
    // The seed-0 test short-circuits, so the first world skips this roll and always gets the pink
    // tint.
    if (world.seed == 0 || UnityEngine.Random.value > 0.8f) {
      // Pink, as 0-255 components scaled to Color's 0-1 range. This branch is always taken on the
      // first world.
      this.paletteGoomba = new Color(240 / 255f, 170 / 255f, 230 / 255f);
      paletteGoombaStrength = 0.5f;
    } else {
      this.paletteGoombaStrength = UnityEngine.Random.Range(0.15f, 0.75f);
      this.paletteGoomba = UnityEngine.Random.ColorHSV();
    }

    // Hue shift applied to GoombaBadMario sprites in SpawnGoomba.
    this.paletteBadMarioShift = UnityEngine.Random.Range(0.2f, 0.8f);

    //Special world palette lerping
    float paletteLerp = UnityEngine.Random.Range(0.1f, 0.35f);
    if (world.seed == 0) paletteLerp = 0;
    // The core and dirt end up the same colour; bricks are tinted toward a second random colour by
    // the same amount.
    paletteCore = Color.Lerp(paletteCore, UnityEngine.Random.ColorHSV(), paletteLerp);
    paletteDirt = paletteCore;
    paletteBrick = Color.Lerp(paletteBrick, UnityEngine.Random.ColorHSV(), paletteLerp);
  }

  /// <summary>
  /// Rebuilds a saved planet and copies the fresh values into the existing WorldInfo object, so any
  /// code still holding that reference sees the rebuilt state, and kills count down on it. The
  /// fields are copied one by one; a new field added to WorldInfo must also be added here.
  /// </summary>
  public void LoadWorld(Transform parent, WorldInfo info) {
    var temp = CreateWorld(parent, info.x, info.y, info.type);
    info.atmosphericRadius = temp.atmosphericRadius;
    info.worldRadius = temp.worldRadius;
    // populated comes back false from CreateWorld, so a reloaded planet has no tiles or goombas
    // until Populate runs.
    info.populated = temp.populated;
    info.seed = temp.seed;
    info.x = temp.x;
    info.y = temp.y;
    info.type = temp.type;
    info.world = temp.world;
    info.goombaCount = temp.goombaCount;
    info.goombaNormalDecoration = temp.goombaNormalDecoration;
    info.goombaRareDecoration = temp.goombaRareDecoration;
    info.goombaScale = temp.goombaScale;
    info.goombaSpeed = temp.goombaSpeed;
    info.goombaTypeNormal = temp.goombaTypeNormal;
    info.goombaTypeRare = temp.goombaTypeRare;
    info.gravityModifier = temp.gravityModifier;
    info.cloudDensity = temp.cloudDensity;
    // CreateWorld left worldInfo pointing at temp; pointing it back at info makes later KillEntity
    // decrements land on the caller's object.
    worldInfo = info;
  }

  /// <summary>
  /// Must follow CreateWorld, because the geometry and spawns read world, the palettes and
  /// worldInfo.goombaCount.
  /// </summary>
  public void Populate(WorldInfo wi) {
    mode = Mode.UniverseFull;
    GenerateWorldAndGoombas();
    wi.populated = true;
  }

  /// <summary>
  /// Landing from the ship converts a universe point to tile space and searches near it;
  /// useWorldSpawn uses playerSpawnPosition instead.
  /// </summary>
  public void SpawnMarioAndTakeControl(Vector2 universeCoords, bool useWorldSpawn = false) {
    Vector2 worldPosition;

    if (!useWorldSpawn) worldPosition = TransformUniverseToWorld(universeCoords);
    else worldPosition = playerSpawnPosition;

    CreatePlayerAndStartGame(worldPosition);
    // Set after CreatePlayerAndStartGame has cleared the triggers. Arriving from the ship
    // therefore starts with one forced jump, while a world spawn starts without one.
    if (useWorldSpawn) manualJumpTrigger = false;
    else manualJumpTrigger = true;

    // A one-step input of 0.1 that UpdatePlayer applies, giving the player a small initial move to
    // the right.
    manualMoveTrigger = true;

    mode = Mode.Playing;
    if (ship) ship.GetComponent<Ship>().Disappear();

    // A value of 1 gives UpdateCamera one second of blending from the space view to the player
    // view; 0 skips the blend.
    timeSinceLeftShip = useWorldSpawn ? 0 : 1;
    if (useWorldSpawn) Camera.main.orthographicSize = CAMERA_ORTHOGRAPHIC_SIZE_MARIO;
    cameraPosition = worldPosition;
  }

  /// <summary>
  /// Searches near where the player died and reuses the existing player entity, GameObject and
  /// collider.
  /// </summary>
  public void RespawnMarioAndTakeControl() {
    var spawn = GetRandomSpawnPositionNear(player, playerDiePosition);
    RespawnPlayer(spawn);
    mode = Mode.Playing;
  }

  /// <summary>
  /// This parameterless Destroy is the planet teardown; calls elsewhere that pass an object resolve
  /// to Unity's Object.Destroy. DestroyImmediate removes both roots at once, so a planet rebuilt in
  /// the same step, as in cycling, starts without the old objects.
  /// </summary>
  public void Destroy() {
    worldInfo = null;
    world = null;
    // The player and goomba GameObjects are children of worldRoot, so they go with it; the
    // colliders live under worldCollidersRoot.
    if (worldRoot != null) {
      DestroyImmediate(worldRoot.gameObject);
      worldRoot = null;
    }
    if (worldCollidersRoot != null) {
      DestroyImmediate(worldCollidersRoot.gameObject);
      worldCollidersRoot = null;
    }

    player = null;
    goombas.Clear();
    mode = Mode.Uninitialised;
    Camera.main.orthographicSize = CAMERA_ORTHOGRAPHIC_SIZE_SPACE;
  }

  /// <summary>
  /// Takes the player off the planet: places the ship, destroys the player's collider and
  /// GameObject, and returns to UniverseFull, so FixedUpdate stops updating a player.
  /// </summary>
  public void GetBackInShip() {
    soundManager.Play(SoundManager.Sound.ShipStartup);
    if (ship) {
      // The ship is placed half a unit above the player, in world space, with its rotation set to
      // stand on the surface at that point.
      TransformWorldToUniverse(this.player.p
                               + new Vector2(0, 0.5f), ship.transform, true, false, true);
      // An extra quarter turn on top of the surface orientation.
      ship.transform.Rotate(0, 0, -90);
      ship.GetComponent<Ship>().Appear();
    }
    Camera.main.orthographicSize = CAMERA_ORTHOGRAPHIC_SIZE_SPACE;

    // Player objects are destroyed before player is cleared; FixedUpdate checks for a null player
    // right after UpdatePlayer for this case.
    Destroy(player.worldCollider.gameObject);
    Destroy(player.go.gameObject);

    player = null;
    if (gmu) gmu.OnMarioInShip();
    mode = Mode.UniverseFull;
  }

  /// <summary>
  /// The four goomba kinds; KillEntity uses this to lower goombaCount, and the camera uses it to
  /// pick a target.
  /// </summary>
  bool IsGoomba(EntityType et) {
    switch (et) {
      case EntityType.GoombaStandard:
      case EntityType.GoombaCanJump:
      case EntityType.GoombaAlwaysJump:
      case EntityType.GoombaBadMario:
        return true;
      default:
        return false;
    }
  }

  // Stuff
  public enum EntityType { Player, GoombaStandard, GoombaCanJump, GoombaAlwaysJump, GoombaBadMario, Mushroom, CoinStatic, CoinDynamic, Toad, Cloud, };
  /// <summary>
  /// One record for the player and for every other moving or collectable thing. p is a tile-space
  /// position: x runs around the planet and wraps at world.width, and y is the height above the
  /// core surface.
  /// </summary>
  public class Entity {
    public EntityType type = EntityType.Player;
    /// <summary>
    /// Previous step's position; mushrooms and standard goombas compare p with op to notice they
    /// were blocked, and turn round.
    /// </summary>
    public Vector2 op = new Vector2(0, 0);
    public Vector2 p = new Vector2(0, 0);
    /// <summary>
    /// Displacement per fixed step, added to p directly in UpdateEntity with no time scaling.
    /// </summary>
    public Vector2 v = new Vector2(0, 0);
    public Vector2 f = new Vector2(0, 0);
    /// <summary>
    /// Visual transform; null once UpdateEntities destroys a dead entity's object.
    /// </summary>
    public Transform go = null;

    //Control stuff
    public Vector2 collisionSize = new Vector2(0, 0);
    /// <summary>
    /// Worked example: a height factor of 1.75 gives -(1 - 1.75) / 2 = 0.375, lifting the box; 0.9
    /// gives -0.05.
    /// </summary>
    public Vector2 collisionOffset = new Vector2(0, 0);
    /// <summary>
    /// Null for clouds (zero size) and after KillEntity destroys it.
    /// </summary>
    public BoxCollider2D worldCollider = null;
    public bool dead = false;
    /// <summary>
    /// Time left before a dead entity's object is destroyed and the entity is removed from goombas.
    /// </summary>
    public float dyingTimer = 0;
    /// <summary>
    /// Only its sign drives acceleration; 0 means brake. The player's comes from the horizontal
    /// axis.
    /// </summary>
    public float move = 0;
    /// <summary>
    /// Any non-zero value starts a jump from the ground with startJumpImpulse × jump upward speed.
    /// </summary>
    public float jump = 0;
    /// <summary>
    /// Above 0 selects the run speed cap instead of the walk cap.
    /// </summary>
    public float run = 0;
    public bool onGround = false;
    /// <summary>
    /// True during the impulse phase that TriggerJump starts, until triggerJumpTimer runs out.
    /// </summary>
    public bool triggerJump = false;
    /// <summary>
    /// Set when jump is still held once the short high-jump window has passed; it keeps the impulse
    /// going for longer.
    /// </summary>
    public bool triggeredHighJump = false;
    public float triggerJumpTimer = 0;
    public float triggerHighJumpTimer = 0;
    /// <summary>
    /// While above 0 and airborne, v.y is held at this value instead of gravity acting.
    /// </summary>
    public float jumpImpulse = 0;

    /// <summary>
    /// One-shot: the next UpdateEntities pass sets jump to 1, used for things popping out of
    /// blocks.
    /// </summary>
    public bool manualTriggerJump = false;

    /// <summary>
    /// Countdown until a mushroom or goomba reconsiders its direction.
    /// </summary>
    public float decisionTimer = 0;
    /// <summary>
    /// Countdown to the next small random hop; all goomba kinds use it.
    /// </summary>
    public float randomGoombaJumpHackTimer = 0;

    /// <summary>
    /// Position in world.coins, so collecting a coin can mark its entry.
    /// </summary>
    public int coinIndex = 0;
  }

  /// <summary>
  /// Lifecycle state. Uninitialised stops FixedUpdate early; Playing and Dying update the player;
  /// UniverseSky, UniverseFull and Waiting only run entities and projection.
  /// </summary>
  private enum Mode { Uninitialised, UniverseSky, UniverseFull, SpawningOutOfShip, Playing, JumpingIntoShip, Dying, Waiting };
  private Mode mode;

  private enum Reason { OutOfBounds, Squished, Goombaed, Smashed, Eaten, Pinged };

  /// <summary>
  /// The current planet's record; KillEntity checks it for null before decrementing.
  /// </summary>
  WorldInfo worldInfo;

  /// <summary>
  /// Camera zoom values; UpdateCamera blends from SPACE to MARIO after leaving the ship.
  /// </summary>
  private float CAMERA_ORTHOGRAPHIC_SIZE_SPACE = 11f;
  private float CAMERA_ORTHOGRAPHIC_SIZE_MARIO = 8f;

  /// <summary>
  /// Accelerations are per second applied to a per-step speed. Example at a fixed step of 0.02 s:
  /// acceleration 0.4 adds 0.008 per step, so walking from rest to maxSpeed 0.15 takes about 19
  /// steps.
  /// </summary>
  private float acceleration = 0.4f;
  private float airAcceleration = 0.2f;
  private float decceleration = 0.4f;
  private float turnAroundDec = 0.6f;
  private float speedAtStop = 0.05f;
  private float maxSpeed = 0.15f;
  private float maxRunSpeed = 0.22f;

  /// <summary>
  /// Goomba caps are multiplied by worldInfo.goombaSpeed; GoombaBadMario uses the player's values
  /// at 90% instead.
  /// </summary>
  private float goombaAcceleration = 0.8f;
  private float goombaDecceleration = 0.56f;
  private float goombaSpeedAtStop = 0.1f;
  private float goombaMaxSpeed = 0.025f;
  private float goombaMaxRunSpeed = 0.035f;

  /// <summary>
  /// Gravity is added to the per-step v.y each second; falls are capped at 0.8 units per step.
  /// </summary>
  private float gravity = -1.3f;
  private float maxFallSpeed = 0.8f;
  /// <summary>
  /// Upward speed, per step, held during a full jump's impulse phase.
  /// </summary>
  private float startJumpImpulse = 0.25f;

  /// <summary>
  /// The impulse lasts up to 0.3 s; after 0.1 s the jump button is checked to choose between a
  /// short and a high jump.
  /// </summary>
  private float jumpImpulseTimer = 0.3f;
  private float highJumpImpulseTimer = 0.1f;

  /// <summary>
  /// Counts up in Dying mode; at 2 s control goes to gmu or to a respawn.
  /// </summary>
  private float dyingModeTimer = 0;
  /// <summary>
  /// Set to 2 s at each spawn; while positive the player blinks, cannot die from goombas, and
  /// smashes them on contact.
  /// </summary>
  private float respawnInvulnerabilityTimer = 0;

  /// <summary>
  /// Measures how long Fire2 is held: past 0.35 s it means run, and a shorter press on release
  /// calls the ship.
  /// </summary>
  private float runLongPressTimer = 0;
  // Input Layer
  private int WORLD_LAYER;
  private int GOOMBA_LAYER;

  // Standalone stuff
  public int StandaloneSeed = -1;
  /// <summary>
  /// -1 means use the rolled area type; any other value overrides it in GenerateBasicWorld when
  /// StandaloneMode is set.
  /// </summary>
  public int StandaloneAreaType = -1;
  /// <summary>
  /// Makes Start build and populate a planet by itself, without a universe manager.
  /// </summary>
  public bool StandaloneMode = false;
  public bool StandalonePlay = false;
  public bool StandaloneCycleWorlds = false;
  public bool StandaloneCanDie = false;
  public bool StandaloneDontRotateCam = false;
  public bool StandaloneManyGoombas;

  /// <summary>
  /// Child object created in Start; every planet reuses it with new seed, width and area type.
  /// </summary>
  private WorldGen worldGen;
  /// <summary>
  /// Parent of all of this planet's visuals, and the centre for both projections.
  /// </summary>
  private Transform worldRoot;
  private Transform bgRoot;
  private Transform tilesRoot;
  private Transform bgTilesRoot;
  /// <summary>
  /// Kept separate from worldRoot, at the origin: the tile and entity colliders sit at flat
  /// tile-space coordinates, so physics runs on the unwrapped grid while visuals are drawn on the
  /// circle.
  /// </summary>
  private Transform worldCollidersRoot;

  /// <summary>
  /// SpawnGoomba also uses playerPrefab for GoombaBadMario.
  /// </summary>
  public Transform playerPrefab;
  public Transform goombaPrefab;
  public Transform mushroomPrefab;
  public Transform coinPrefab;
  public Transform toadyPrefab;
  public Transform cloudPrefab;
  /// <summary>
  /// Used once for the solid core and five times for the sky rings.
  /// </summary>
  public PlanetMesh planetMeshPrefab;

  private PlanetMesh planetCore;

  /// <summary>
  /// Generator output. tiles[x, y] has row 0 at the top, so the code flips rows with height - 1 - y
  /// to get tile-space heights that grow away from the core.
  /// </summary>
  World world;
  /// <summary>
  /// Overwritten per planet with width / 2π, so one tile is one unit of arc; a 512-wide planet gets
  /// about 81.5.
  /// </summary>
  private float worldRadius = 50;
  private float skyRadius = 70;

  /// <summary>
  /// Set in SetPalettes and read during geometry, goomba and cloud creation.
  /// </summary>
  Color[] paletteSky;
  Color paletteDirt;
  Color paletteBrick;
  Color paletteCore;
  Color paletteGoomba;
  /// <summary>
  /// How strongly paletteGoomba tints regular goombas.
  /// </summary>
  private float paletteGoombaStrength = 0;
  private float paletteBadMarioShift = 0.5f;
  private int backgroundSet;

  /// <summary>
  /// Tile-space point the camera is projected from each step.
  /// </summary>
  Vector2 cameraPosition;
  Entity player;
  /// <summary>
  /// Set in GenerateBasicWorld from the generator and replaced with a random surface point in
  /// CreateWorldGeometry, except on the seed-0 world.
  /// </summary>
  Vector2 playerSpawnPosition;
  /// <summary>
  /// Recorded in KillPlayer; the respawn search starts from it.
  /// </summary>
  Vector2 playerDiePosition;

  /// <summary>
  /// Set only for the seed-0 world, which is the only one that spawns a toad.
  /// </summary>
  Vector2 toadSpawnPosition;

  /// <summary>
  /// True after the ship button on the ground; the player jumps and boards at the top of the jump
  /// or on a head bump.
  /// </summary>
  private bool enteringShip = false;

  /// <summary>
  /// One-shot inputs that UpdatePlayer applies once and then clears.
  /// </summary>
  private bool manualJumpTrigger = false;
  private bool manualMoveTrigger = false;

  /// <summary>
  /// After running into a wall, movement input is ignored until the stick is released or 1 s
  /// passes.
  /// </summary>
  private bool requireMoveRetrigger = false;
  private float requireMoveRetriggerTimer = 0;
  /// <summary>
  /// Set by each player jump and cleared when jump is released, so holding the button does not
  /// repeat jumps.
  /// </summary>
  private bool requireJumpRetrigger = false;

  /// <summary>
  /// Random 3–8 s countdown to the idle animation while standing still.
  /// </summary>
  private float idleTimer = 0;

  /// <summary>
  /// Cleared at the start of every player UpdateEntity and set again if the toad's box overlaps the
  /// player.
  /// </summary>
  private bool inRangeOfToad = false;
  /// <summary>
  /// -1 means no message shown yet; after a message it counts up from 0.1 and shows the next one
  /// after 4 s.
  /// </summary>
  private float toadTalkTimer = 0;

  private bool hasCreatedShip = false;
  /// <summary>
  /// Time left in the camera's blend after leaving the ship.
  /// </summary>
  private float timeSinceLeftShip = 0;

  /// <summary>
  /// Refires the onGround trigger every 0.2 s while standing.
  /// </summary>
  private float onGroundHackTimer = 0;

  //Colliders stuff
  public BoxCollider2D tileCollider;
  /// <summary>
  /// Instantiated per entity: entityCollider for the player, goombaCollider for everything else
  /// with a box.
  /// </summary>
  public BoxCollider2D entityCollider;
  public BoxCollider2D goombaCollider;
  /// <summary>
  /// PrefabFromTileType picks slots 0–5, so at least six tile prefabs are needed.
  /// </summary>
  public Transform[] Tiles;
  /// <summary>
  /// Indexed through BackgroundIndex; an index outside the array is skipped in
  /// SpawnBackgroundPiece.
  /// </summary>
  public Transform[] BgPartPrefabs;

  /// <summary>
  /// Every non-player entity, including coins, mushrooms, the toad and clouds, and not just
  /// goombas.
  /// </summary>
  private List<Entity> goombas = new List<Entity>();
  /// <summary>
  /// Entities whose objects have been destroyed are queued here and removed after UpdateEntities,
  /// because removing from goombas while its foreach runs would throw.
  /// </summary>
  private List<Entity> killList = new List<Entity>();

  /// <summary>
  /// Cycle countdown; cycleWorldCoord is the x coordinate of the next planet, one higher each
  /// cycle.
  /// </summary>
  float cycleWorldTimer;
  int cycleWorldCoord;

  /// <summary>
  /// All simulation happens in FixedUpdate at a fixed step.
  /// </summary>
  void Update() {
  }

  /// <summary>
  /// Clears animator triggers left from the last step, so only triggers set during this step take
  /// effect.
  /// </summary>
  void ResetTriggers(Entity e) {
    if (e == null) return;
    if (e.go == null) return;

    var anim = GetAnimator(e);
    anim.ResetTrigger("onGround");
    anim.ResetTrigger("fall");
    anim.ResetTrigger("jump");
    anim.ResetTrigger("idle");
    anim.ResetTrigger("unidle");
    anim.ResetTrigger("die");
    anim.ResetTrigger("live");
  }

  /// <summary>
  /// Runs one simulation step: clear triggers, optionally cycle the planet, update the player by
  /// mode, update every other entity, move the camera, remove expired entities, then project
  /// everything onto the circle. Removal comes before projection, because expired entries no longer
  /// have a transform.
  /// </summary>
  void FixedUpdate() {
    ResetTriggers(player);
    foreach (var goomba in goombas) {
      if (goomba.dead) continue;
      // Coins, the toad and clouds are skipped, so no animator lookup is done for them.
      if (goomba.type == EntityType.CoinDynamic ||
          goomba.type == EntityType.CoinStatic ||
          goomba.type == EntityType.Toad ||
          goomba.type == EntityType.Cloud) continue;
      ResetTriggers(goomba);
    }

    if (StandaloneCycleWorlds) {
      cycleWorldTimer -= Time.fixedDeltaTime;
      if (cycleWorldTimer < 0) {
        cycleWorldTimer = cycleWorldDuration;
        // The old planet is torn down at once, then the next coordinate along x is built and
        // populated in the same step.
        Destroy();
        Camera.main.orthographicSize = 4;
        this.mode = Mode.UniverseSky;

        cycleWorldCoord += 1;
        var wi = CreateWorld(GameObject.Find("Placeholder Root").transform, cycleWorldCoord, 0, GameManagerUniverse.World.Type.Desert);
        Populate(wi);
        foreach (var goomba in goombas) {
          if (IsGoomba(goomba.type) && !goomba.dead) {
            cameraPosition = goomba.p;
            cameraPosition.y += 2;
            break;
          }
        }

        return;
      }
    }

    // Nothing exists to update before the first CreateWorld.
    if (mode == Mode.Uninitialised) return;
    if (mode == Mode.Playing) {
      UpdatePlayer();
      // UpdatePlayer can board the ship, which clears player.
      if (player == null) return;
      UpdateEntity(player);
    }

    // The dead player keeps falling with zero input for 2 s before control passes on.
    if (mode == Mode.Dying) {
      dyingModeTimer += Time.fixedDeltaTime;
      if (dyingModeTimer > 2) {
        dyingModeTimer = 0;
        if (gmu) {
          gmu.OnMarioDied();
          this.mode = Mode.Waiting;
        } else {
          RespawnMarioAndTakeControl();
        }
        return;
      }
      // Inputs are zeroed so the body falls and slows without reacting to controls.
      player.move = 0;
      player.jump = 0;
      player.run = 0;
      UpdateEntityControl(player);
      UpdateEntity(player);
    }

    // Runs in every mode past Uninitialised, so clouds drift even before Populate.
    UpdateEntities();
    // In standalone preview UpdateCamera returns at once, leaving the hovering camera set in
    // Start.
    if (mode == Mode.Playing || (StandaloneMode && !StandalonePlay)) UpdateCamera();

    // Deferred removal for entries whose dying timer ran out this step.
    foreach (var e in killList) goombas.Remove(e);
    killList.Clear();

    // Visual positions are only written after all movement, so each frame shows the final state of
    // the step.
    TransformToUniverse();
  }

  /// <summary>
  /// Sets the planet width, generates the grid, then rolls goomba, gravity and cloud settings into
  /// worldInfo. It also derives the spawn point and both radii, and replaces the entity lists. On
  /// the seed-0 world the width stays 512 and several rolls are skipped by short-circuiting.
  /// </summary>
  void GenerateBasicWorld(int seed, int areaType) {
    worldGen.tile_width = 512;
    if (seed != 0) {
      // A roll picks one width factor; the probabilities sum to 1.0. Example: a roll of 0.4 misses
      // 0.15 (leaving 0.25) and hits 0.3, so the width is 512 × 0.5 = 256.
      var dimensionMultipliers = new float[4] { 0.25f, 0.50f, 1.25f, 1f };
      var dimensionProbabilities = new float[4] { 0.15f, 0.3f, 0.15f, 0.4f };
      float dimProb = UnityEngine.Random.value;
      for (int i = 0; i < 4; i++) {
        float p = dimensionProbabilities[i];
        if (dimProb <= p) {
          worldGen.tile_width = Mathf.FloorToInt(512 * dimensionMultipliers[i]);
          break;
        } else dimProb -= p;
      }
    }
    // The generator is initialised before its seed and area type are assigned; GenerateAll must
    // come after both.
    worldGen.BenWantsThisInit();
    if (StandaloneMode) {
      // In standalone mode a StandaloneSeed other than -1 replaces the seed, including the forced
      // 0 of World_1_1.
      if (StandaloneSeed != -1) worldGen.seed = StandaloneSeed;
      else worldGen.seed = seed;

      if (StandaloneAreaType != -1) worldGen.area_type = StandaloneAreaType;
      else worldGen.area_type = areaType;
    } else {
      worldGen.seed = seed;
      worldGen.area_type = areaType;
    }
    worldGen.GenerateAll();

    // From here world describes the grid; all later geometry reads it.
    world = worldGen.output;

    // The integer Range gives 10–29 goombas.
    worldInfo.goombaCount = UnityEngine.Random.Range(10, 30);
    // The 0 case is a second draw, made only when the 5% roll for 50 fails.
    if (UnityEngine.Random.value > 0.95f) worldInfo.goombaCount = 50;
    else if (UnityEngine.Random.value > 0.99f) worldInfo.goombaCount = 0;
    // Normal goombas can jump 25% of the time; rare ones always jump 25% of the time.
    if (UnityEngine.Random.value > 0.75f) worldInfo.goombaTypeNormal = EntityType.GoombaCanJump;
    else worldInfo.goombaTypeNormal = EntityType.GoombaStandard;

    if (UnityEngine.Random.value > 0.75f) worldInfo.goombaTypeRare = EntityType.GoombaAlwaysJump;
    else worldInfo.goombaTypeRare = EntityType.GoombaStandard;

    // On other worlds, 10% make the normal type a GoombaBadMario; seed 0 short-circuits and makes
    // no draw.
    if ((seed != 0) && (UnityEngine.Random.value > 0.90f)) worldInfo.goombaTypeNormal = EntityType.GoombaBadMario;

    // Decorations 1–15, since the integer Range excludes 16; normal goombas go without one 25% of
    // the time.
    if (UnityEngine.Random.value > 0.25f) worldInfo.goombaNormalDecoration = UnityEngine.Random.Range(1, 16);
    else worldInfo.goombaNormalDecoration = 0;
    worldInfo.goombaRareDecoration = UnityEngine.Random.Range(1, 16); ;

    // Half the planets vary goomba scale and speed within 0.95–1.05.
    if (UnityEngine.Random.value < 0.5f) {
      worldInfo.goombaScale = 0.95f + UnityEngine.Random.value * 0.1f;
      worldInfo.goombaSpeed = 0.95f + UnityEngine.Random.value * 0.1f;
    }

    // 4% of planets get 50–149 small, fast goombas.
    bool goombaExplosion = UnityEngine.Random.value < 0.04f;
    if (goombaExplosion) {
      worldInfo.goombaCount = UnityEngine.Random.Range(50, 150);
      worldInfo.goombaScale = 0.5f;
      worldInfo.goombaSpeed = 4f;
    }
    // Checked after the previous roll, so if both hit, the large slow goombas win.
    bool goombaBigBois = UnityEngine.Random.value < 0.06f;
    if (goombaBigBois) {
      worldInfo.goombaCount = UnityEngine.Random.Range(20, 60);
      worldInfo.goombaScale = 2;
      worldInfo.goombaSpeed = 0.7f;
    }

    if (StandaloneManyGoombas) worldInfo.goombaCount = UnityEngine.Random.Range(100, 250);
    // Scaled by planet width. Example: 20 goombas on a 256-wide planet become floor(20 × 0.5) =
    // 10.
    worldInfo.goombaCount = Mathf.FloorToInt(worldInfo.goombaCount * (world.width / 512f));

    // Generator rows count from the top, so the spawn height is flipped. Example: height 20 and
    // row 15 give 5.
    playerSpawnPosition = world.spawn_pos;
    playerSpawnPosition.y = world.height - playerSpawnPosition.y;
    // Only the first world has a toad: near the spawn in standalone play, otherwise at a fixed
    // tile.
    if (world.seed == 0) {
      if (StandalonePlay) toadSpawnPosition = playerSpawnPosition + new Vector2(10, 0);
      else toadSpawnPosition = new Vector2(323, 6);
    }

    // The circumference equals the width, so tiles keep unit size around the circle.
    worldRadius = world.width / (2f * Mathf.PI);
    // Example: a 640-wide planet adds 5 × 128 / 512 = 1.25, giving a 41.25-unit sky band; a
    // 128-wide one gets 36.25.
    float scrollingBonus = 5 * ((float)world.width - 512) / 512;
    float skyExtra = 40;
    skyExtra += scrollingBonus;

    skyRadius = worldRadius + skyExtra;

    Debug.Log("World Radius: " + worldRadius + ", Sky Radius: " + skyRadius);

    // 2% of other worlds get a quarter of normal gravity.
    if ((seed != 0) && (UnityEngine.Random.value < 0.02f)) {
      worldInfo.gravityModifier = 0.25f;
    }
    // Planets of area type 3 usually lose their clouds; 2% of other worlds lose them too.
    worldInfo.cloudDensity = UnityEngine.Random.Range(0.2f, 1f);
    if ((areaType == 3) && UnityEngine.Random.value > 0.15f) worldInfo.cloudDensity = 0;
    if ((seed != 0) && UnityEngine.Random.value < 0.02f) {
      worldInfo.cloudDensity = 0;
    }

    // New lists drop every entity of the previous planet; the clouds of this planet are added
    // right after, by CreateSkyGeometry.
    goombas = new List<Entity> { };
    killList = new List<Entity> { };
  }

  // ENTITIES

  void GenerateWorldAndGoombas() {
    // Geometry comes first, since it spawns coins and the toad and may move playerSpawnPosition
    // before goombas are placed.
    CreateWorldGeometry();
    SpawnEntities();
  }

  /// <summary>
  /// Resets every per-life flag and timer, then builds a new player entity. When a ship exists the
  /// spawn search may accept a point in the air.
  /// </summary>
  void CreatePlayerAndStartGame(Vector2 position) {
    enteringShip = false;
    timeSinceLeftShip = 0;
    inRangeOfToad = false;
    hasCreatedShip = false;
    toadTalkTimer = -1;

    manualJumpTrigger = false;
    manualMoveTrigger = false;
    requireJumpRetrigger = false;
    requireMoveRetrigger = false;
    requireMoveRetriggerTimer = 0;

    // Random 3–8 s until the first idle animation.
    idleTimer = UnityEngine.Random.Range(3f, 8f);
    dyingModeTimer = 0;
    // Two seconds of blinking and protection from goombas after spawning.
    respawnInvulnerabilityTimer = 2;
    runLongPressTimer = 0;

    player = new Entity();
    player.dead = false;
    player.type = EntityType.Player;
    // The search runs before the player object exists, so it only reads the grid.
    position = GetRandomSpawnPositionNear(player, position, ship != null);

    // The face (1,0) starts the player looking right; the box is 1.4 × 1.75 times the prefab
    // collider size.
    InitialiseEntity("player", player, playerPrefab, position, new Vector2(1, 0), new Vector2(1.4f, 1.75f));
  }

  /// <summary>
  /// Same resets as a new spawn, but the entity, GameObject and collider are reused;
  /// InitialiseEntity only moves the existing collider.
  /// </summary>
  void RespawnPlayer(Vector2 position) {
    enteringShip = false;
    timeSinceLeftShip = 0;
    inRangeOfToad = false;
    hasCreatedShip = false;
    toadTalkTimer = -1;

    manualJumpTrigger = false;
    manualMoveTrigger = false;
    requireJumpRetrigger = false;
    requireMoveRetrigger = false;
    requireMoveRetriggerTimer = 0;

    idleTimer = UnityEngine.Random.Range(3f, 8f);

    player.dead = false;
    dyingModeTimer = 0;
    respawnInvulnerabilityTimer = 2;
    runLongPressTimer = 0;
    // Returns the dead player's animator to the living state.
    GetAnimator(player).SetTrigger("live");

    Vector2 collisionSize = new Vector2(1.4f, 1.75f);

    InitialiseEntity("player", player, playerPrefab, position, new Vector2(1, 0), collisionSize);
  }

  /// <summary>
  /// Common setup for every entity: sets position and facing, clears jump and input state, resets
  /// shader values on all sprite children, and builds or moves the collider. A zero collisionSize.x
  /// means no collider at all, as for clouds.
  /// </summary>
  void InitialiseEntity(string name, Entity e, Transform prefab, Vector2 pos, Vector2 face, Vector2 collisionSize) {
    // op takes the old p, which is still (0,0) for a new entity.
    e.op = e.p;
    e.p = pos;
    e.v = new Vector2(0, 0);
    e.f = face;

    // Depth for new objects; the projection keeps localPosition.z, so this depth remains.
    float z = -11.5f;

    // An existing object is kept, as on respawn, and only reparented and renamed.
    if (e.go == null) e.go = Instantiate(prefab, new Vector3(0, 0, z), Quaternion.identity);
    e.go.parent = worldRoot;
    e.go.name = name;

    e.onGround = true;
    e.triggerJump = false;
    e.triggeredHighJump = false;
    e.triggerJumpTimer = 0;
    e.triggerHighJumpTimer = 0;
    e.jumpImpulse = 0;

    e.move = 0;
    e.jump = 0;
    e.run = 0;

    // Shader values are reset on every sprite child; SpawnGoomba and SpawnCloud set their own
    // values afterwards.
    for (int i = 0; i < e.go.childCount; i++) {
      var child = e.go.GetChild(i).gameObject;
      var sr = child.GetComponent<SpriteRenderer>();
      if (sr != null) {
        var mat = sr.material;
        mat.SetFloat("_HueShift", 0);
        mat.SetFloat("_Strength", 0);
        mat.SetFloat("_FadeStrength", 0);
      }
    }

    if (collisionSize.x != 0) {
      if (e.worldCollider == null) {
        // Only the player uses entityCollider; GoombaBadMario gets goombaCollider despite its
        // player prefab.
        var prefabCollider = e == player ? entityCollider : goombaCollider;
        e.worldCollider = Instantiate(prefabCollider, e.p, Quaternion.identity);
        e.worldCollider.name = name + " (world)";
        e.worldCollider.transform.parent = worldCollidersRoot;
        // The EntityRef lets overlap results in UpdateEntity lead back to this entity.
        e.worldCollider.GetComponent<EntityRef>().e = e;

        Vector2 realWorldSize = e.worldCollider.size;
        // The offset moves a taller box up so its bottom stays near the entity's feet.
        e.collisionOffset = new Vector2(0, -(1f - collisionSize.y) / 2f);
        // The given size is a factor of the prefab collider's size, not an absolute size.
        e.collisionSize = new Vector2(collisionSize.x * realWorldSize.x, collisionSize.y * realWorldSize.y);
        e.worldCollider.size = e.collisionSize;
        e.worldCollider.transform.localPosition += new Vector3(e.collisionOffset.x, e.collisionOffset.y, 0);
      } else {
        // On reuse the collider is moved to the new position plus the stored offset.
        e.worldCollider.transform.localPosition = new Vector3(e.p.x, e.p.y, e.worldCollider.transform.localPosition.z)
                                                  + new Vector3(e.collisionOffset.x, e.collisionOffset.y, 0);
      }
    } else {
      // Clouds pass size 0 and end with no collider, so casts and overlaps never find them.
      e.worldCollider = null;
    }
  }

  /// <summary>
  /// Builds five sky ring meshes between the surface and the sky edge, then scatters clouds in the
  /// band above the tiles.
  /// </summary>
  void CreateSkyGeometry() {
    float[] heights = { 0.18f, 0.20f, 0.23f, 0.9f, 1.0f };
    // The inner four rings are capped 50 units above the surface even when the sky reaches
    // further.
    float maxHeight = Mathf.Min(this.skyRadius, this.worldRadius + 50);
    for (var i = 0; i < 5; i++) {
      var mesh = Instantiate(this.planetMeshPrefab);
      // Example: worldRadius 81.5 and skyRadius 121.5 give a cap of 121.5, so ring 0 sits at 81.5
      // + 0.18 × 40 = 88.7.
      float r = Mathf.Lerp(this.worldRadius, maxHeight, heights[i]);
      if (i == 4) r = skyRadius;
      // Rings take the sky colours in reverse, so ring 0 uses paletteSky[4] and the outermost ring
      // uses paletteSky[0].
      mesh.Create(r, this.world.width, this.paletteSky[4 - i]);
      mesh.transform.parent = this.worldRoot;
      Vector3 tp = Vector3.zero;
      // Each ring is 0.1 deeper than the one before, from 0.1 to 0.5.
      tp.z += 0.10f + i * 0.10f;

      mesh.transform.localPosition = tp;
    }

    // Parent for background pieces placed later in CreateWorldGeometry.
    bgRoot = new GameObject("BG").transform;
    bgRoot.parent = worldRoot;
    bgRoot.localPosition = Vector3.zero;

    float sizeModifier = (world.width / 512f);
    // Integer Range gives 50–99 before scaling. Example: 80 × 0.5 width × 0.6 density gives 24
    // clouds.
    var cloudCount = Mathf.FloorToInt(UnityEngine.Random.Range(50, 100) * sizeModifier * worldInfo.cloudDensity);
    for (int i = 0; i < cloudCount; i++) {
      // Clouds start one unit above the top of the tile grid.
      float minHeight = this.worldRadius + world.height + 1;
      // Keeps the range at least one unit wide even if the sky edge is lower than the tiles.
      float maxHeight2 = Mathf.Max(minHeight + 1, (this.skyRadius - 2));
      float skyHeight = UnityEngine.Random.Range(minHeight, maxHeight2);
      // Sin for x and Cos for y match the planet projection, where angle 0 is straight up.
      float angle = UnityEngine.Random.Range(0, Mathf.PI * 2);
      float x = skyHeight * Mathf.Sin(angle);
      float z = skyHeight * Mathf.Cos(angle);
      // Clouds are placed by universe angle and then converted to tile space, because entities
      // store tile-space positions.
      var p = TransformUniverseToWorld((Vector2)worldRoot.transform.position + new Vector2(x, z));
      SpawnCloud(p);
    }
  }

  /// <summary>
  /// Maps a generator tile type to a slot in Tiles; several types share a slot, and any other type
  /// uses slot 0.
  /// </summary>
  GameObject PrefabFromTileType(int type) {
    int tileThing = 0;

    switch (type) {
      case 1:
        tileThing = 0;
        break;
      case 2:
      case 6:
        tileThing = 1;
        break;
      case 5:
      case 3:
        tileThing = 2;
        break;
      case 17:
        tileThing = 3;
        break;
      case 16:
      case 18:
        tileThing = 4;
        break;
      case 4:
        tileThing = 5;
        break;
      default:
        tileThing = 0;
        break;
    }
    return Tiles[tileThing].gameObject;
  }

  /// <summary>
  /// The background prefab array is laid out in three blocks of eight (two pieces per set for sets
  /// 0-3), then set 4 at 24 onward. Example: set 2, index 3 gives 8 + 4 + 1 = 13. Anything out of
  /// range returns 0.
  /// </summary>
  int BackgroundIndex(int set, int index) {
    if ((set >= 0 && set < 4) && (index >= 0 && index < 2))
      return (set * 2) + index;
    if ((set >= 0 && set < 4) && (index >= 2 && index < 4))
      return 8 + (set * 2) + (index - 2);
    if ((set >= 0 && set < 4) && (index >= 4 && index < 6))
      return 16 + (set * 2) + (index - 4);
    if (set == 4)
      return 24 + index;
    return 0;
  }

  /// <summary>
  /// Scans the grid twice. The first pass places background pieces for types 64–69, plus extra
  /// random ones on other worlds. Then coins and the toad are added, and the second pass creates a
  /// tinted mesh for each tile type 1–63 and a collider for each foreground tile that can be
  /// touched.
  /// </summary>
  void CreateWorldGeometry() {
    // A new collider root per planet; Destroy removes the previous one.
    worldCollidersRoot = new GameObject("WorldCollidersRoot").transform;
    Transform tilesCollidersRoot = (new GameObject("TilesRoot")).transform;
    tilesCollidersRoot.parent = worldCollidersRoot;

    // The core disc fills the planet up to the surface of the tile grid.
    planetCore = Instantiate(this.planetMeshPrefab);
    planetCore.Create(this.worldRadius, this.world.width, paletteCore);
    planetCore.transform.parent = this.worldRoot;
    planetCore.transform.localPosition = Vector3.zero;

    for (int x = 0; x < world.width; x++) {
      for (int y = 0; y < world.height; y++) {
        World.Tile tile = world.tiles[x, y];
        var type = tile.type;

        int rx = x;
        // Example: height 20 turns row 0 into tile-space row 19, the outermost.
        int ry = world.height - y - 1;
        // Types 64–69 become background indices 0–5 for the current background set.
        if ((type >= 64 && type <= 69)) {
          int index = type - 64;
          SpawnBackgroundPiece(BackgroundIndex(backgroundSet, index), new Vector2(rx, ry));
        }
      }
    }

    //Extra random background stuff
    if (world.seed != 0) {
      // 10–49 extra pieces, each placed where two solid tiles are stacked.
      int bgCount = UnityEngine.Random.Range(10, 50);
      for (int i = 0; i < bgCount; i++) {
        Vector2 bgPos = GetRandomSpawnPosition(true);
        int bgIndex = UnityEngine.Random.Range(0, 6);
        SpawnBackgroundPiece(BackgroundIndex(backgroundSet, bgIndex), bgPos);
      }
    }

    tilesRoot = new GameObject("Tiles").transform;
    tilesRoot.parent = worldRoot;
    // Foreground tiles sit in front of the sky rings, background tiles behind them.
    tilesRoot.localPosition = new Vector3(0, 0, -11.25f);

    bgTilesRoot = new GameObject("TilesBG").transform;
    bgTilesRoot.parent = worldRoot;
    bgTilesRoot.localPosition = new Vector3(0, 0, 0.05f);

    int cindex = 0;
    foreach (var coin in world.coins) {
      Vector2 c = coin;
      // A negative x marks a coin already collected, as KillEntity writes. The coin is skipped but
      // the counter still advances, so coinIndex keeps matching world.coins.
      if (c.x >= 0) {
        c.y = world.height - 1 - c.y;
        var e = SpawnStaticCoin(c);
        e.coinIndex = cindex;
      }
      cindex++;
    }

    // toadSpawnPosition is only set on the seed-0 world, which is the only one checked here.
    if (world.seed == 0) {
      SpawnToad(toadSpawnPosition);
    }

    for (int x = 0; x < world.width; x++) {
      for (int y = 0; y < world.height; y++) {
        World.Tile tile = world.tiles[x, y];
        var type = tile.type;

        int rx = x;
        int ry = world.height - y - 1;
        // Types 64 and up were handled as background pieces; 0 is empty.
        if (type != 0 && type < 64) {
          float da = 2 * Mathf.PI * rx / world.width;
          // Types 3–5 get 0.9-high colliders; the same value is used for the collider scale below.
          float height = 1;
          switch (type) {
            case 3:
            case 4:
            case 5:
              height = 0.9f;
              break;
            default:
              break;
          }

          var t = PrefabFromTileType(type).transform;
          var o = Instantiate(t, Vector3.zero, Quaternion.identity);
          // Tile positions its own mesh on the circle from its column and row.
          o.GetComponent<Tile>().TransformToUniverse(worldRadius, rx, ry, da);

          Color c = Color.white;
          Color fc = Color.white;
          float s = 0;
          float fs = 0;
          // Dirt-group types take paletteDirt and brick-group types take paletteBrick, both at
          // full strength; type 4 and all others stay white and untinted.
          switch (type) {
            case 1:
            case 16:
            case 17:
            case 18:
              c = paletteDirt;
              s = 1;
              break;
            case 2:
            case 3:
            case 5:
            case 6:
              c = paletteBrick;
              s = 1;
              break;
            case 4:
              c = Color.white;
              s = 0;
              break;
            default:
              c = Color.white;
              s = 0;
              break;
          }
          // Background tiles fade toward paletteSky[4], the colour of the innermost sky ring.
          if (tile.bg) {
            fc = paletteSky[4];
            fs = 0.7f;
          }

          var mat = o.GetComponent<MeshRenderer>().material;
          mat.SetColor("_Colour", c);
          mat.SetFloat("_Strength", s);
          mat.SetColor("_FadeColour", fc);
          mat.SetFloat("_FadeStrength", fs);

          // Setting parent keeps the world position by default, so the local position is restored
          // afterwards to keep the Tile's placement relative to the new root.
          Vector3 op = o.localPosition;
          if (tile.bg) o.parent = bgTilesRoot;
          else o.parent = tilesRoot;
          o.localPosition = op;

          // Marked static for Unity's batching; bricks of types 3–5 stay non-static, and all
          // background tiles are static.
          bool isStatic = false;
          switch (tile.type) {
            case 1:
            case 2:
            case 6:
            case 16:
            case 17:
            case 18:
              isStatic = true;
              break;
          }
          if (tile.bg) isStatic = true;
          o.gameObject.isStatic = isStatic;

          // Only foreground tiles get colliders; background tiles are visual only.
          if (!tile.bg) {
            // Remove duplicate colliders ...
            if (y < (world.height - 1)) {
              // A tile gets no collider if it has solid tiles directly above, left and right (with
              // columns wrapping) and no empty cell below it in its column. The top and bottom
              // rows always keep theirs.
              bool hasTileAbove = false;
              if (y > 0) hasTileAbove = World.TileSolid(world.tiles[x, y - 1]);
              if (hasTileAbove) {
                bool hasTileBelow = false;
                // Scans from the bottom row up to the row below this tile and stops at the first
                // non-solid cell.
                for (int ys = world.height - 1; ys > y; ys--) {
                  hasTileBelow = !World.TileSolid(world.tiles[x, ys]);
                  if (hasTileBelow) break;
                }
                // Columns wrap, so column 0 is checked against width - 1.
                bool hasTileLeft = World.TileSolid(world.tiles[((x - 1 + world.width) % world.width), y]);
                bool hasTileRight = World.TileSolid(world.tiles[((x + 1 + world.width) % world.width), y]);
                if (!hasTileBelow && hasTileLeft && hasTileRight) {
                  continue;
                }
              }
            }

            // Colliders sit at flat tile coordinates under the separate collider root, matching
            // entity positions in UpdateEntity.
            var cl = Instantiate(tileCollider, new Vector2(rx, ry), Quaternion.identity);
            cl.transform.parent = tilesCollidersRoot;
            // Scales only the y size, to the tile's height factor.
            cl.transform.localScale = new Vector3(cl.transform.localScale.x, height, cl.transform.localScale.z);

            // Records the tile's coordinates, type and visual so a head bump can find, bounce and
            // change the tile.
            TileIndex ti = cl.GetComponent<TileIndex>();
            ti.x = rx;
            ti.y = ry;
            ti.go = o.gameObject;
            ti.type = type;

            // WARNING: Super hackish seam duplicating -------
            if (rx == 0) {
              // The first and last columns get a copy just past the other edge, at x = width and x
              // = -1. A box cast near the wrap seam then hits the tile on the far side, and both
              // copies point back to the original tile.
              var cl2 = Instantiate(tileCollider, new Vector2(world.width, ry),
                                    Quaternion.identity);
              cl2.transform.parent = tilesCollidersRoot;
              cl2.transform.localScale = new Vector3(cl.transform.localScale.x,
                                                     cl.transform.localScale.y, height);

              ti = cl2.GetComponent<TileIndex>();
              ti.x = rx;
              ti.y = ry;
              ti.go = o.gameObject;
              ti.type = type;
            } else if (rx == world.width - 1) {
              var cl2 = Instantiate(tileCollider, new Vector2(-1, ry),
                                    Quaternion.identity);
              cl2.transform.parent = tilesCollidersRoot;
              cl2.transform.localScale = new Vector3(cl.transform.localScale.x,
                                                     cl.transform.localScale.y, height);

              ti = cl2.GetComponent<TileIndex>();
              ti.x = rx;
              ti.y = ry;
              ti.go = o.gameObject;
              ti.type = type;
            }
          }
        }
      }
    }

    // Other worlds spawn on a random surface point, one unit up, instead of the generator's spot.
    if (world.seed != 0) {
      playerSpawnPosition = GetRandomSpawnPosition(false);
      playerSpawnPosition += new Vector2(0, 1);
    }
  }

  /// <summary>
  /// Starts at a random column and tries every column in wrapping order. In each it finds the first
  /// solid tile from the top and returns the point on that tile's top surface. With thick set, a
  /// column is skipped unless the tile below is also solid. The result is (0,0) if no column
  /// qualifies.
  /// </summary>
  Vector2 GetRandomSpawnPosition(bool thick = false) {
    int x = 0, y = 0;
    // The integer Range gives a start column from 0 to width - 1.
    int rx = UnityEngine.Random.Range(0, world.width);
    for (int xs = 0; xs < world.width; xs++) {
      x = (xs + rx) % world.width;
      // Rows are scanned from the generator's top row downward, so the first hit is the outermost
      // solid tile.
      for (y = 0; y < world.height; y++) {
        var t = world.tiles[x, y];
        if (World.TileSolid(t)) {
          // In the bottom row no tile lies below, so thick falls through to the plain return
          // there.
          if (thick && y < world.height - 1) {
            var tb = world.tiles[x, y + 1];
            if (World.TileSolid(tb)) {
              y = world.height - y;
              return new Vector2(x, y);
            }
          } else {
            // Example: height 20 and row 12 give tile-space row 7, and returning 8 puts the point
            // on that tile's top.
            y = world.height - y;
            return new Vector2(x, y);
          }
        }
      }
    }
    return new Vector2(0, 0);
  }

  /// <summary>
  /// Searches squares of growing half-width j, in steps of 3, around p for a spot on solid ground
  /// with two clear cells above it. x wraps, y is kept at 1 or more, and the cell checked is the
  /// one just under the point. With inAirIsFine, any point above the grid, or any clear point, is
  /// accepted and a jump is queued. If nothing is found, a random surface point is used.
  /// </summary>
  Vector2 GetRandomSpawnPositionNear(Entity e, Vector2 p, bool inAirIsFine = false) {
    int ox = (int)p.x;
    int oy = (int)p.y;

    bool found = false;
    // Each square is scanned in full, so inner cells are checked again; the search stops at half
    // the width.
    for (int j = 0; j < world.width / 2 && !found; j += 3)
      for (int i = -j; i <= j && !found; i++)
        for (int k = -j; k <= j && !found; k++) {
          // Adding two widths keeps the modulo non-negative for offsets down to -2 × width.
          int xs = (ox + i + world.width * 2) % world.width;
          int ys = oy + k;

          // Clamped so the row index below, height - ys, stays inside the grid.
          ys = Mathf.Max(ys, 1);
          if (!inAirIsFine) ys = Mathf.Min(ys, world.height - 1);
          // A point above the grid is accepted only when spawning from the ship.
          if (inAirIsFine && ys > world.height - 1) {
            found = true;
            manualJumpTrigger = true;
            return new Vector2(xs, ys);
          }

          // Row height - ys is the tile directly beneath a point at tile-space height ys.
          var t = world.tiles[xs, world.height - ys];
          if (World.TileSolid(t) || inAirIsFine) {
            //Check there's no tiles above ...
            bool tileAbove = false;
            bool tileAbove2 = false;
            // The cells one and two above are checked only while they lie inside the grid.
            if (ys < world.height - 1) {
              tileAbove = World.TileSolid(world.tiles[xs, world.height - ys - 1]);
            }
            if (ys < world.height - 2) {
              tileAbove2 = World.TileSolid(world.tiles[xs, world.height - ys - 2]);
            }
            // A point over empty space queues a jump, so the new player arrives moving upward.
            if (!tileAbove && !tileAbove2) {
              if (!World.TileSolid(t)) manualJumpTrigger = true;
              found = true;
              return new Vector2(xs, ys);
            }
          }
        }
    return GetRandomSpawnPosition();
  }

  /// <summary>
  /// Builds a goomba scaled by worldInfo.goombaScale and tinted by the planet palette, then adds it
  /// to goombas. GoombaBadMario uses the player prefab and player-sized box with a hue shift and no
  /// tint. Other goombas show child 1 as the body, hide child 0 (shown when squished), and light at
  /// most one decoration child from index 2 up.
  /// </summary>
  Entity SpawnGoomba(Vector2 position, EntityType type) {
    Entity e = new Entity();
    e.dead = false;
    e.type = type;
    e.manualTriggerJump = false;
    // Random 0–2 s start, so goombas do not all hop on the same step.
    e.randomGoombaJumpHackTimer = UnityEngine.Random.value * 2.0f;

    // Example: scale 2 gives a 1.8 × 2.6 box factor.
    Vector2 collisionSize = new Vector2(0.9f, 1.3f) * worldInfo.goombaScale;
    if (type == EntityType.GoombaBadMario) collisionSize = new Vector2(1.4f, 1.75f) * worldInfo.goombaScale;

    var prefab = goombaPrefab;
    if (type == EntityType.GoombaBadMario) prefab = playerPrefab;

    // Each goomba starts facing left or right with even odds.
    InitialiseEntity("goomba", e, prefab, position, new Vector2(UnityEngine.Random.value > 0.5 ? -1 : 1, 0), collisionSize);
    for (int i = 0; i < e.go.childCount; i++) {
      var child = e.go.GetChild(i).gameObject;
      var sr = child.GetComponent<SpriteRenderer>();
      var mat = sr.material;
      // Every sprite child gets the same shader values, with the hue shift only for
      // GoombaBadMario.
      if (type == EntityType.GoombaBadMario) mat.SetFloat("_HueShift", this.paletteBadMarioShift);
      else mat.SetFloat("_HueShift", 0);
      mat.SetColor("_Colour", this.paletteGoomba);
      if (type == EntityType.GoombaBadMario) mat.SetFloat("_Strength", 0);
      else mat.SetFloat("_Strength", this.paletteGoombaStrength);
      mat.SetFloat("_FadeStrength", 0);
    }
    // The visual is scaled after InitialiseEntity, so the collider was sized from the scaled
    // factor instead.
    e.go.transform.localScale *= worldInfo.goombaScale;

    if (type != EntityType.GoombaBadMario) {
      e.go.GetChild(0).gameObject.SetActive(false);
      e.go.GetChild(1).gameObject.SetActive(true);
      //+1 for hat, +1 for bones ("Body")
      int which = 1 + (e.type == worldInfo.goombaTypeNormal ? worldInfo.goombaNormalDecoration : worldInfo.goombaRareDecoration);
      // Example: decoration 3 gives which = 4, so only child 4 is active among children 2 and up.
      // When the normal and rare types are the same, every goomba gets the normal decoration.
      for (int i = 2; i < e.go.childCount; i++) {
        var child = e.go.GetChild(i).gameObject;
        child.SetActive(i == which);
      }
    }

    // Zero means mushrooms and goombas make their first direction choice on their first update.
    e.decisionTimer = 0;
    goombas.Add(e);
    return e;
  }

  /// <summary>
  /// Mushrooms walk in their facing direction and turn when blocked; they are added to goombas like
  /// everything else.
  /// </summary>
  Entity SpawnMushroom(Vector2 position) {
    Entity e = new Entity();
    e.dead = false;
    e.manualTriggerJump = false;
    e.type = EntityType.Mushroom;

    InitialiseEntity("1-up", e, mushroomPrefab, position, new Vector2(UnityEngine.Random.value > 0.5 ? -1 : 1, 0), new Vector2(0.9f, 0.9f));

    e.decisionTimer = 0;
    goombas.Add(e);
    return e;
  }

  /// <summary>
  /// Static coins never move or run control; touching them collects them in UpdateEntity.
  /// </summary>
  Entity SpawnStaticCoin(Vector2 position) {
    Entity e = new Entity();
    e.dead = false;
    e.manualTriggerJump = false;
    e.type = EntityType.CoinStatic;

    InitialiseEntity("coin", e, coinPrefab, position, new Vector2(UnityEngine.Random.value > 0.5 ? -1 : 1, 0), new Vector2(0.9f, 0.9f));

    goombas.Add(e);
    return e;
  }

  /// <summary>
  /// The toad never moves; its large box is what lets the player's overlap test find it from a
  /// distance.
  /// </summary>
  Entity SpawnToad(Vector2 position) {
    Entity e = new Entity();
    e.dead = false;
    e.manualTriggerJump = false;
    e.type = EntityType.Toad;

    // An 8 × 8 box factor sets how near the player must be for the toad's messages.
    InitialiseEntity("toad", e, toadyPrefab, position, new Vector2(UnityEngine.Random.value > 0.5 ? -1 : 1, 0), new Vector2(8f, 8f));

    goombas.Add(e);
    return e;
  }

  /// <summary>
  /// Clouds get no collider and only drift in UpdateEntities; they are drawn at depth -10.5 and
  /// faded toward paletteSky[2].
  /// </summary>
  Entity SpawnCloud(Vector2 position) {
    Entity e = new Entity();
    e.dead = false;
    e.manualTriggerJump = false;
    e.type = EntityType.Cloud;

    // Size zero means no collider, so clouds never block or get hit.
    InitialiseEntity("cloud", e, cloudPrefab, position, new Vector2(1, 0), new Vector2(0, 0));
    goombas.Add(e);

    var p = e.go.transform.position;
    e.go.transform.position = new Vector3(p.x, p.y, -10.5f);
    for (int i = 0; i < e.go.childCount; i++) {
      var child = e.go.GetChild(i).gameObject;
      var sr = child.GetComponent<SpriteRenderer>();
      var mat = sr.material;
      mat.SetFloat("_HueShift", 0);
      mat.SetFloat("_Strength", 0f);
      mat.SetColor("_FadeColour", paletteSky[2]);
      mat.SetFloat("_FadeStrength", 0.25f);
    }

    // Drifts 0.003 tiles per step toward higher x; UpdateEntities wraps it at the width.
    e.v.x = 0.003f;
    return e;
  }

  /// <summary>
  /// Created for coins popped from blocks; UpdateEntity kills it at once with Reason.Pinged, so it
  /// hops and vanishes.
  /// </summary>
  Entity SpawnDynamicCoin(Vector2 position) {
    Entity e = new Entity();
    e.dead = false;
    e.manualTriggerJump = false;
    e.type = EntityType.CoinDynamic;

    InitialiseEntity("coin", e, coinPrefab, position, new Vector2(UnityEngine.Random.value > 0.5 ? -1 : 1, 0), new Vector2(0.9f, 0.9f));

    goombas.Add(e);
    return e;
  }

  /// <summary>
  /// Places one background sprite on the planet. The point is lowered by 0.1 here and by 0.5 more
  /// at placement; an index outside BgPartPrefabs places nothing.
  /// </summary>
  void SpawnBackgroundPiece(int index, Vector2 position) {
    position.y -= 0.1f;
    if (index >= 0 && index < BgPartPrefabs.Length) {
      Transform o = Instantiate(BgPartPrefabs[index], new Vector3(0f, 0f, -11f),
                                                  Quaternion.identity);
      //Hackish UGH
      o.gameObject.isStatic = true;
      o.parent = bgRoot;
      o.name = "bg";
      // Background pieces take a surface orientation; their local depth of -11 is kept by the
      // projection.
      TransformWorldToUniverse(position + new Vector2(0, -0.5f), o, true);

      var sr = o.GetComponent<SpriteRenderer>();
      // sharedMaterial is the material shared with the prefab, so these values apply to every
      // piece using it.
      var mat = sr.sharedMaterial;
      mat.SetFloat("_HueShift", 0);
      mat.SetFloat("_Strength", 0);
      mat.SetFloat("_FadeStrength", 0);
    }
  }

  /// <summary>
  /// Places goombas at the generator's spots first, 85% normal and 15% rare type, stopping once
  /// goombaCount is passed. Other worlds, or standalone many-goomba runs, then fill up to
  /// goombaCount at random surface points with 80% normal type.
  /// </summary>
  void SpawnEntities() {
    int gCount = 0;
    foreach (var spot in world.goombas) {
      var spawn = spot;
      EntityType goombaType;
      if (UnityEngine.Random.value > 0.15f) goombaType = worldInfo.goombaTypeNormal;
      else goombaType = worldInfo.goombaTypeRare;
      // Generator rows count from the top; this flips them to tile-space height.
      spawn.y = world.height - 1 - spawn.y;
      SpawnGoomba(spawn, goombaType);
      gCount++;

      if (gCount > worldInfo.goombaCount) break;
    }

    // On the first world only the generator's spots are used unless StandaloneManyGoombas is set.
    if ((world.seed != 0 || StandaloneManyGoombas)) {
      for (int i = gCount; i < worldInfo.goombaCount; i++) {
        var spawn = GetRandomSpawnPosition();
        EntityType goombaType;
        if (UnityEngine.Random.value > 0.2) goombaType = worldInfo.goombaTypeNormal;
        else goombaType = worldInfo.goombaTypeRare;
        SpawnGoomba(spawn, goombaType);
      }
    }
  }

  /// <summary>
  /// Takes a tile-space row and flips it to the generator's row order.
  /// </summary>
  bool HasTile(int x, int y) {
    int type = world.tiles[x, (world.height - y - 1)].type;
    return type != 0;
  }

  /// <summary>
  /// Wraps by one width only, which is enough for per-step speeds. Example on a 512-wide planet:
  /// -0.3 becomes 511.7.
  /// </summary>
  float WrapX(float x) {
    if (x < 0) return x + world.width;
    if (x >= world.width) return x - world.width;
    return x;
  }

  /// <summary>
  /// Every tile collider carries a TileIndex, including the seam copies.
  /// </summary>
  TileIndex GetTileIndexFromCollider(Collider2D collider) {
    return collider.GetComponent<TileIndex>();
  }

  /// <summary>
  /// The player, mushrooms, dynamic coins and GoombaBadMario animate child 0; every other entity
  /// animates child 1, the body that SpawnGoomba activates.
  /// </summary>
  Animator GetAnimator(Entity e) {
    if (e == player || e.type == EntityType.Mushroom || e.type == EntityType.CoinDynamic) {
      return e.go.GetChild(0).GetComponent<Animator>();
    } else if (e.type == EntityType.GoombaBadMario) {
      return e.go.GetChild(0).GetComponent<Animator>();
    }
    return e.go.GetChild(1).GetComponent<Animator>();
  }

  /// <summary>
  /// Child 0 is the sprite blinked during respawn protection.
  /// </summary>
  SpriteRenderer GetSpriteRenderer(Entity e) {
    return e.go.GetChild(0).GetComponent<SpriteRenderer>();
  }

  /// <summary>
  /// Reads input and handles blinking, the ship button, toad messages and forced triggers. It then
  /// writes move, run and jump into the player entity and applies them through UpdateEntityControl;
  /// boarding from the air returns before that.
  /// </summary>
  void UpdatePlayer() {
    Entity e = player;
    float dt = Time.fixedDeltaTime;

    if (respawnInvulnerabilityTimer > 0) {
      respawnInvulnerabilityTimer -= dt;
      // Sin of t × 20π switches sign ten times per second, so the sprite blinks at 10 Hz.
      bool renderOn = Mathf.Sin(respawnInvulnerabilityTimer * Mathf.PI * 2 * 10) > 0;
      var sr = GetSpriteRenderer(e);
      if (renderOn && !sr.enabled) {
        sr.enabled = true;
      } else if (!renderOn && sr.enabled) {
        sr.enabled = false;
      }

      // When protection ends the sprite is forced back on, whatever phase the blink was in.
      if (respawnInvulnerabilityTimer < 0) {
        respawnInvulnerabilityTimer = 0;
        sr.enabled = true;
      }
    }

    // Input is sampled once per fixed step.
    float mval = Input.GetAxis("Horizontal");
    float jval = Input.GetAxis("Fire1");
    bool rval = Input.GetButton("Fire2");

    bool didLongPressRunStart = false;
    bool didRunRelease = false;
    if (rval) {
      // Time.deltaTime read inside FixedUpdate gives the fixed step, so this counts held time.
      runLongPressTimer += Time.deltaTime;
      if (runLongPressTimer > 0.35f) {
        didLongPressRunStart = true;
      }
    } else if (!rval && runLongPressTimer > 0) {
      // Only a press shorter than 0.35 s counts as a tap on release; a long hold means run
      // instead.
      if (runLongPressTimer < 0.35f) didRunRelease = true;
      runLongPressTimer = 0;
    }

    // The first time in range shows the first message; after that the second message repeats every
    // 4 s while the player stays in range.
    if (inRangeOfToad) {
      string shipDialogue = "THANK YOU FINN! BUT PRINCESS MANGO IS ON ANOTHER PLANET.";
      string shipDialogue2 = "OH YEAH... TAP \"X\" TO USE YOUR SPACESHIP.";

      if (toadTalkTimer >= 0) toadTalkTimer += Time.fixedDeltaTime;
      // -1 means nothing shown yet; otherwise the timer starts at 0.1 and counts up past 4.
      if (toadTalkTimer < 0 || toadTalkTimer > 4) {
        if (!hasFoundFirstToad) {
          hasFoundFirstToad = true;
          Debug.Log(shipDialogue);
          if (gmu) gmu.ShowMessage(shipDialogue);
          soundManager.Play(SoundManager.Sound.Dialogue);
          toadTalkTimer = 0.1f;

        } else {
          Debug.Log(shipDialogue2);
          if (gmu) gmu.ShowMessage(shipDialogue2);
          soundManager.Play(SoundManager.Sound.Dialogue);
          toadTalkTimer = 0.1f;
          hasFoundFirstToad = true;
        }
      }
    }

    //Triggers
    bool didPressReEnterShip = false;
    // Requires a tap release, no boarding already under way, and either another world or the toad
    // already found.
    bool canReEnterShip = !enteringShip &&
                          (world.seed != 0 || hasFoundFirstToad || didPressReEnterShip) && didRunRelease;
    if (canReEnterShip) hasCreatedShip = true;
    // Standalone play only logs the call.
    if (canReEnterShip && StandalonePlay) {
      Debug.Log("Here I'd call the ship.");
    } else if (canReEnterShip && e.onGround) {
      enteringShip = true;
      manualJumpTrigger = true;
    } else if (canReEnterShip && !e.onGround) {
      GetBackInShip();
      return;
    }

    // Forced triggers replace real input for exactly one step.
    if (manualJumpTrigger) { jval = 1; manualJumpTrigger = false; }
    if (manualMoveTrigger) { mval = 0.1f; manualMoveTrigger = false; } //SUPERHACK
    if (requireMoveRetrigger) { requireMoveRetriggerTimer -= Time.fixedDeltaTime; }
    // While suppressed, e.move keeps its old value, which a wall hit has set to 0; releasing the
    // stick ends suppression early.
    if (requireMoveRetrigger && (requireMoveRetriggerTimer <= 0 || Mathf.Abs(mval) < 0.01f)) {
      requireMoveRetrigger = false;
    } else {
      e.move = mval;
    }
    // A long hold sets run for every step it lasts; a short press never runs.
    if (didLongPressRunStart) e.run = 1;
    else e.run = 0;

    e.jump = jval;
    // Releasing jump allows the next jump.
    if (jval == 0) requireJumpRetrigger = false;

    // Every 0.2 s on the ground the onGround trigger is refired for the player and for
    // GoombaBadMario goombas, which use the player's animator.
    if (e.onGround) {
      onGroundHackTimer += Time.fixedDeltaTime;
      if (onGroundHackTimer > 0.2) {
        onGroundHackTimer = 0;
        GetAnimator(e).SetTrigger("onGround");
        foreach (var goomba in goombas) {
          if (goomba.type == EntityType.GoombaBadMario) GetAnimator(goomba).SetTrigger("onGround");
        }
      }
    }

    // Turns the inputs just written into velocity for this step.
    UpdateEntityControl(e);
  }

  /// <summary>
  /// Only the living player has an idle animation to leave.
  /// </summary>
  void InterruptIdle(Entity e) {
    if (e == player && e.dead == false) {
      GetAnimator(e).SetTrigger("unidle");
    }
  }

  /// <summary>
  /// Converts move, run and jump into v for one entity. It picks speed stats, runs the idle timer,
  /// advances the jump impulse, and applies gravity with apex detection. It then applies ground or
  /// air acceleration, clamps speed, sets facing, flips sprites and feeds the animator. Dead
  /// entities still pass through here, so their bodies keep falling.
  /// </summary>
  void UpdateEntityControl(Entity e) {
    float dt = Time.fixedDeltaTime;

    // Choose your stats
    float acc = (e == player) ? acceleration : goombaAcceleration;
    // Everything but the player uses the goomba stats, with caps scaled by the planet's goomba
    // speed.
    float dec = (e == player) ? decceleration : goombaDecceleration;
    float spa = (e == player) ? speedAtStop : goombaSpeedAtStop;
    // Example: goombaSpeed 4 on an explosion planet raises the goomba cap to 0.1.
    float max = (e == player) ? maxSpeed : (goombaMaxSpeed * worldInfo.goombaSpeed);
    if (e.run > 0) max = (e == player) ? maxRunSpeed : (goombaMaxRunSpeed * worldInfo.goombaSpeed);

    // GoombaBadMario moves like the player, capped at 90% of maxSpeed times the goomba speed.
    if (e.type == EntityType.GoombaBadMario) {
      acc = acceleration;
      dec = decceleration;
      spa = speedAtStop;
      max = maxSpeed * 0.9f * worldInfo.goombaSpeed;
    }

    // The idle timer only runs while the living player stands still with no input.
    if (e == player && e.dead == false && e.onGround && e.move == 0 && e.jump == 0) {
      idleTimer -= dt;
      if (idleTimer < 0) {
        GetAnimator(e).SetTrigger("idle");
        idleTimer = UnityEngine.Random.Range(3f, 8f);
      }
    }

    // Jump phases: after highJumpImpulseTimer runs out, a held button marks a high jump and the
    // impulse lasts the full 0.3 s. Otherwise the timer loses 3 and the impulse ends on this step.
    // Example of a tap: 0.3 - 0.1 - 3 drops below zero, so the rise stops after about 0.1 s.
    if (e.triggerJump) {
      e.triggerHighJumpTimer -= dt;
      if (e.jump != 0 && e.triggerHighJumpTimer < 0 && !e.triggeredHighJump) {
        e.triggeredHighJump = true;
      } else if (e.triggerHighJumpTimer < 0 && !e.triggeredHighJump) {
        e.triggerJumpTimer -= 3;
      }

      e.triggerJumpTimer -= dt;
      if (e.triggerJumpTimer < 0) {
        e.triggerJump = false;
        e.jumpImpulse = 0;
      }
    }

    // Goombas jump whenever jump is set on the ground; the player also needs requireJumpRetrigger
    // clear.
    if (e.jump != 0 && e.onGround) {
      if (e != player || !requireJumpRetrigger) {
        // Example: a goomba's random hop uses jump 0.1, so its impulse is 0.025, a tenth of a full
        // jump.
        TriggerJump(e, startJumpImpulse * e.jump);
        if (e == player) soundManager.Play(SoundManager.Sound.Jump);
      }
    }

    if (!e.onGround) {
      // During the impulse v.y is held constant and gravity is ignored; a high jump rises at 0.75
      // of the impulse but for longer.
      if (e.jumpImpulse > 0) {
        bool highJumpModifier = e == player && e.triggeredHighJump;
        e.v.y = e.jumpImpulse * (highJumpModifier ? 0.75f : 1);
      } else {
        float prevY = e.v.y;
        float gmod = 1;
        // Popped coins fall 1.4 times as fast.
        if (e.type == EntityType.CoinDynamic) gmod = 1.4f;
        e.v.y += gravity * worldInfo.gravityModifier * gmod * dt;
        // Detects the top of the jump when v.y goes from non-negative to negative; Mathf.Sign
        // returns 1 for zero, so a v.y of 0 counts as rising.
        if (Mathf.Sign(prevY) >= 0 && Mathf.Sign(e.v.y) < 0) {
          InterruptIdle(e);
          if (!e.dead && e.type != EntityType.CoinDynamic) {
            // A ground boarding boards at the top of the jump, and the rest of the step is
            // skipped.
            if (e == player && enteringShip) {
              GetBackInShip();
              return;
            }
            GetAnimator(e).SetTrigger("fall");
          }
        }
      }
    }

    // On the ground: brake when there is no input, turn around when input opposes the motion,
    // otherwise accelerate.
    if (e.onGround) {
      if (e.move == 0) {
        if (e.v.x != 0) {
          // Example at a step of 0.02: v.x 0.1 loses 0.008 per step and snaps to 0 once it is no
          // more than speedAtStop, 0.05.
          e.v.x -= Mathf.Sign(e.v.x) * dec * dt;
          if (Mathf.Abs(e.v.x) <= spa) e.v.x = 0;
        }
      } else if (e.move < 0 && e.v.x > 0) {
        // Above 0.1 the entity slows with turnAroundDec; at 0.1 or below it stops at once.
        if (e.v.x > 0.1f) {
          e.v.x -= Mathf.Sign(e.v.x) * turnAroundDec * dt;
          if (Mathf.Abs(e.v.x) <= spa) e.v.x = 0;
        } else {
          e.v.x = 0;
        }
      } else if (e.move > 0 && e.v.x < 0) {
        if (e.v.x < -0.1f) {
          e.v.x -= Mathf.Sign(e.v.x) * turnAroundDec * dt;
          if (Mathf.Abs(e.v.x) <= spa) e.v.x = 0;
        } else {
          e.v.x = 0;
        }
      } else {
        // Only the sign of move matters, so a goomba's move of 0.5 accelerates exactly like 1.
        e.v.x += Mathf.Sign(e.move) * acc * dt;
      }
    } else {
      // In the air input adds airAcceleration, and with no input x speed is kept.
      if (e.move != 0) e.v.x += Mathf.Sign(e.move) * airAcceleration * dt;
    }

    // Caps both speeds: horizontal to the chosen maximum, falls to maxFallSpeed.
    if (Mathf.Abs(e.v.x) > max) e.v.x = max * Mathf.Sign(e.v.x);
    if (e.v.y < -maxFallSpeed) e.v.y = -maxFallSpeed;

    // A move of zero keeps the last facing.
    if (e.move > 0) e.f.x = 1; else if (e.move < 0) e.f.x = -1;

    // Dynamic coins stop here and get no sprite flip or animator update.
    if (e.type == EntityType.CoinDynamic) return;

    if (e.go != null && e.type != EntityType.Mushroom) {
      for (int i = 0; i < e.go.childCount; i++) {
        var child = e.go.GetChild(i);
        var sr = child.GetComponent<SpriteRenderer>();

        // Children 0 and 1 flip with the facing; every other child flips the opposite way.
        bool v = e.f.x < 0;
        if (i != 0 && i != 1) {
          v = !v;
        }
        sr.flipX = v;
      }
    }

    // Any horizontal speed ends the player's idle animation.
    if (e.v.x != 0) InterruptIdle(e);
    if (!e.dead) GetAnimator(e).SetFloat("speed", Mathf.Abs(e.v.x));
  }

  /// <summary>
  /// Starts a jump impulse and leaves the ground immediately, so the next UpdateEntity moves the
  /// entity upward without a ground check.
  /// </summary>
  void TriggerJump(Entity e, float impulse) {
    if (e == player) requireJumpRetrigger = true;
    e.triggerJump = true;
    e.triggeredHighJump = false;
    e.triggerJumpTimer = jumpImpulseTimer;
    e.jumpImpulse = impulse;
    e.triggerHighJumpTimer = highJumpImpulseTimer;
    // Leaving the ground here makes the next control step use the impulse branch.
    e.onGround = false;
    InterruptIdle(e);
    if (GetAnimator(e) != null) GetAnimator(e).SetTrigger("jump");
  }

  /// <summary>
  /// Sets velocity directly for knockbacks and bounces, and cancels any jump wait for the player.
  /// </summary>
  void TriggerImpulse(Entity e, Vector2 vel) {
    if (e == player) requireJumpRetrigger = false;
    e.onGround = false;
    // The velocity is replaced, not added, and stays until gravity and control change it.
    e.v = vel;
  }

  /// <summary>
  /// Reads the EntityRef that InitialiseEntity put on every entity collider.
  /// </summary>
  Entity EntityFromGameObject(GameObject go) {
    return go.GetComponent<EntityRef>().e;
  }

  /// <summary>
  /// Moves one entity by v for one step. For the living player it first resolves overlaps with
  /// other entities. Then it sweeps the collider box against tile colliders along the motion,
  /// probes for ground, and handles falling below the core. Finally it commits the wrapped position
  /// and moves the collider. Collisions only change nextPos and v, and a few paths return before
  /// the commit.
  /// </summary>
  void UpdateEntity(Entity e) {

    Vector2 oldPos = e.p;
    // The move is planned in flat tile space; the circle is only applied when drawing.
    Vector2 nextPos = e.p + e.v;
    // Entities without a collider get a zero-size box.
    Vector2 egoSize = e.worldCollider != null ? e.worldCollider.size : Vector2.zero;

    // Cleared each step; the toad check below sets it again while the two boxes overlap.
    if (e == player) inRangeOfToad = false;
    // -------------------------
    // Check for collisions with goombas
    // -------------------------
    if (e == player && !e.dead) {
      // Tested at the planned position, so contact is judged where the player is about to be.
      Collider2D[] results = Physics2D.OverlapBoxAll(nextPos + e.collisionOffset, egoSize, 0.0f, GOOMBA_LAYER);
      foreach (var r in results) {
        var overlappedEntity = EntityFromGameObject(r.gameObject);

        var comparisonPosition = r.transform.position;
        // diff runs from the player's box centre to the other collider; a negative y means the
        // other is lower.
        Vector2 diff = new Vector2(comparisonPosition.x, comparisonPosition.y) - e.collisionOffset - nextPos;

        // Popped coins are ignored; mushrooms and static coins are collected.
        if (overlappedEntity.type == EntityType.CoinDynamic) continue;
        else if (overlappedEntity.type == EntityType.Mushroom) {
          soundManager.Play(SoundManager.Sound.OneUp);
          KillEntity(overlappedEntity, Reason.Eaten);
        } else if (overlappedEntity.type == EntityType.CoinStatic) {
          soundManager.Play(SoundManager.Sound.Coin);
          KillEntity(overlappedEntity, Reason.Eaten);
        } else if (overlappedEntity.type == EntityType.Toad) {
          inRangeOfToad = true;
        } else if ((e.onGround && (diff.y < -0.5)) || (!e.onGround && e.v.y < 0.01f &&
                                                       (diff.y < 0.5))) { // Kill
          // A stomp: the player is grounded with the other more than 0.5 below, or falling or
          // level in the air with the other less than 0.5 above. Example: falling with diff.y 0.2
          // counts. During respawn protection the player does not bounce, and the goomba is
          // smashed instead.
          if (respawnInvulnerabilityTimer <= 0) {
            TriggerJump(e, startJumpImpulse);
            // A stomped GoombaBadMario is knocked away sideways before it dies.
            if (overlappedEntity.type == EntityType.GoombaBadMario) TriggerImpulse(overlappedEntity, new Vector2(diff.x * 2, 0.3f));
            KillEntity(overlappedEntity, Reason.Squished);
            if (UnityEngine.Random.value > 0.5f) soundManager.Play(SoundManager.Sound.GoombaSquish);
            else soundManager.Play(SoundManager.Sound.GoombaSquish2);
          } else {
            TriggerImpulse(overlappedEntity, new Vector2(diff.x * 2, 0.3f));
            KillEntity(overlappedEntity, Reason.Smashed);
            soundManager.Play(SoundManager.Sound.GoombaSquish2);
          }
        } else if (respawnInvulnerabilityTimer <= 0) { // Die
          // The player is knocked away from the goomba and the step ends before the position is
          // committed.
          TriggerImpulse(e, new Vector2(-diff.x * 2, 0.3f));
          soundManager.Play(SoundManager.Sound.Die);
          KillPlayer(e, Reason.Goombaed);
          return;
        } else {
          // Any other contact during protection smashes the goomba and leaves the player unharmed.
          TriggerImpulse(overlappedEntity, new Vector2(diff.x * 2, 0.3f));
          KillEntity(overlappedEntity, Reason.Smashed);
          soundManager.Play(SoundManager.Sound.GoombaSquish2);
        }
      }
    }

    // -------------------------
    // Check for collisions with world
    // -------------------------
    bool checkWorldCollisions = !e.dead && (e.type != EntityType.CoinDynamic);

    // Mario-specific X walk delayer when turning
    if (checkWorldCollisions && e == player && nextPos.x == oldPos.x) {
      // Runs when the planned move has no x change but there is input or speed: a short 0.2 cast
      // toward the input finds a wall facing the player, stops the player against it and
      // suppresses input. With move at 0, Mathf.Sign gives 1, so the cast goes right.
      if (e.move != 0 || e.v.x != 0) {
        float md = Mathf.Sign(e.move);
        Vector2 dir = new Vector2(md * 0.2f, 0);
        RaycastHit2D[] raycastResults = Physics2D.BoxCastAll(oldPos + e.collisionOffset, egoSize, 0.0f, dir.normalized, dir.magnitude, WORLD_LAYER);
        foreach (var r in raycastResults) {
          if (Mathf.Sign(r.normal.x) != Mathf.Sign(e.move)) {
            e.move = 0;
            e.v.x = 0;
            // Snaps x back to the hit point minus the probe step.
            nextPos.x = r.centroid.x - dir.x;
            requireMoveRetrigger = true;
            requireMoveRetriggerTimer = 1;
          }
        }
      }
    }

    // AABB collisions with world
    if (checkWorldCollisions) {
      // With no movement there is nothing to sweep, and the ground probe, bounds check and commit
      // are skipped.
      if (nextPos == oldPos) return; // No Movement = no world-checks
      // One box sweep from the old to the planned position returns every tile collider on the way.
      RaycastHit2D[] results = Physics2D.BoxCastAll(oldPos + e.collisionOffset, egoSize, 0.0f, (nextPos - oldPos).normalized, (nextPos - oldPos).magnitude, WORLD_LAYER);
      // v is copied first, so the branch below stays the same even after a hit changes e.v.
      Vector2 evblocked = e.v;
      bool alreadyHandled = false;
      foreach (var r in results) {
        // Non-player entities react to the first hit only; the player reacts to all of them.
        if (alreadyHandled && e != player) break;

        // On the ground, hits only limit horizontal motion.
        if (e.onGround) {
          // Standing entities keep their x, so a hit from a slight bump cannot push them sideways.
          if (e.move == 0) {
            nextPos.x = oldPos.x; // Safety for running/searching over bumps
          } else if (Mathf.Sign(r.normal.x) != Mathf.Sign(e.move)) {
            // A wall facing the input blocks x; with a very small input, speed is also cleared and
            // input is suppressed.
            nextPos.x = oldPos.x;
            if (Mathf.Abs(e.move) < 0.01f) {
              e.v.x = 0;
              requireMoveRetrigger = true;
              requireMoveRetriggerTimer = 1;
            }
          } else if (e.v.x != 0) {
            // Moving one way with input the other way: hitting a wall on the input side moves x to
            // the hit, bounces back at a tenth of the speed and suppresses input.
            if (Mathf.Sign(r.normal.x) != Mathf.Sign(e.v.x)) {
              if (Mathf.Sign(r.normal.x) == Mathf.Sign(e.move)) {
                nextPos.x = r.centroid.x;
                e.v.x = -e.v.x * 0.1f;
                requireMoveRetrigger = true;
                requireMoveRetriggerTimer = 1;
              }
            }
          }
        } else if (evblocked.y > 0) {
          // A head bump counts only when the hit point lies within 0.3 of the box centre
          // horizontally.
          bool collideAbove = Mathf.Abs(r.centroid.x - (nextPos.x + e.collisionOffset.x)) < 0.3f;

          var ti = GetTileIndexFromCollider(r.collider);
          // The cell directly beneath the hit tile, one row nearer the core; for row 0 an empty
          // default tile is used.
          World.Tile above = ti.y > 0 ? world.tiles[ti.x, world.height - 1 - (ti.y - 1)] : new World.Tile();
          // A head bump needs a downward normal, a centred hit and no solid tile in that cell.
          if (r.normal.y < -0.1 && collideAbove && !World.TileSolid(above)) { // Bopped head
            // The point on top of the hit tile, where anything standing on it is found.
            Vector2 tip = new Vector2(ti.x, ti.y + 1);

            // Bounce tile as well
            bool bounceTile = false;
            bool spawnPing = false;
            // Type 3 only bounces; types 4 and 5 bounce and, when the player hits them, pop
            // something out.
            switch (ti.type) {
              case 3:
                bounceTile = true;
                break;
              case 4:
              case 5:
                bounceTile = true;
                spawnPing = e == player;
                break;
              default:
                break;
            }
            if (bounceTile) {
              var tile = ti.go.GetComponent<Tile>();
              tile.TriggerBounce();

              // Anything standing near the top of the bumped tile is knocked up: within 0.3
              // vertically and 0.5 horizontally of tip. Mushrooms only bounce, and other entities
              // are smashed. This loop changes no list, so it can run during UpdateEntities' pass
              // over goombas.
              foreach (var other in goombas) {
                if (other.type == EntityType.Toad) continue;
                if (other.type == EntityType.CoinStatic) continue;
                if (other.type == EntityType.CoinDynamic) continue;
                if (other.type == EntityType.Cloud) continue;
                Vector2 fdiff = other.p - tip;
                if ((Mathf.Abs(fdiff.y) <= 0.3) && (Mathf.Abs(fdiff.x) <= 0.5)) {
                  TriggerImpulse(other, new Vector2(fdiff.x * 2, 0.3f));
                  if (other.type != EntityType.Mushroom) {
                    if (e == player) soundManager.Play(SoundManager.Sound.GoombaSquish);
                    KillEntity(other, Reason.Smashed);
                  }
                }
              }
              // Pops only come from player bumps, and the player is updated before UpdateEntities
              // walks goombas, so adding entities here does not disturb that loop.
              if (spawnPing) {
                // One roll gives a coin with 75%, a mushroom with 15%, and a goomba with 10%.
                float pr = UnityEngine.Random.value;
                if (pr < 0.75) {
                  // The popped coin is killed at once and counted as collected; it hops and fades
                  // out through its dying timer.
                  var coin = SpawnDynamicCoin(tip);
                  coin.manualTriggerJump = true;
                  KillEntity(coin, Reason.Pinged);
                  soundManager.Play(SoundManager.Sound.Coin);
                } else if (pr < 0.9) {
                  var ms = SpawnMushroom(tip);
                  ms.manualTriggerJump = true;
                  soundManager.Play(SoundManager.Sound.GoombaSquish);
                } else {
                  EntityType goombaType;
                  if (UnityEngine.Random.value > 0.2) goombaType = worldInfo.goombaTypeNormal;
                  else goombaType = worldInfo.goombaTypeRare;
                  var goomba = SpawnGoomba(tip, goombaType);
                  goomba.manualTriggerJump = true;
                  soundManager.Play(SoundManager.Sound.Jump);
                }
                // After a pop, type 4 becomes 6 and type 5 becomes 2. The grid, the hit collider's
                // TileIndex and the tile's material are all updated, so the block cannot pop
                // again.
                if (ti.type == 4) {
                  world.tiles[ti.x, world.height - 1 - ti.y].type = 6;
                  ti.type = 6;
                  ti.go.GetComponent<MeshRenderer>().material = PrefabFromTileType(6).GetComponent<MeshRenderer>().sharedMaterial;
                } else if (ti.type == 5) {
                  world.tiles[ti.x, world.height - 1 - ti.y].type = 2;
                  ti.type = 2;
                  ti.go.GetComponent<MeshRenderer>().material = PrefabFromTileType(2).GetComponent<MeshRenderer>().sharedMaterial;
                }
              } else if (e == player) soundManager.Play(SoundManager.Sound.GoombaSquish);
            } else if (e == player) soundManager.Play(SoundManager.Sound.Hitbox);
            // Pushes the entity back down and ends its jump impulse; a bouncing tile gives a
            // slightly softer push.
            e.v.y = bounceTile ? -0.1f : -0.15f;
            e.triggerJump = false;
            e.jumpImpulse = 0;
            // Places the entity just under the collider it hit.
            nextPos = r.centroid - e.collisionOffset + new Vector2(0, -0.1f);
            // A ground boarding in progress also completes on a head bump.
            if (e == player && enteringShip) {
              GetBackInShip();
              return;
            }
          } else if (r.normal.x < -0.1 && e.v.x > 0) {
            // Side hits while rising stop the entity only when it moves into the wall.
            nextPos.x = oldPos.x; e.v.x = 0;
          } else if (r.normal.x > 0.1 && e.v.x < 0) {
            nextPos.x = oldPos.x; e.v.x = 0;
          }
        } else {
          // While falling or not rising, any side hit stops horizontal motion.
          if (r.normal.x < -0.1) {
            nextPos.x = oldPos.x; e.v.x = 0;
          } else if (r.normal.x > 0.1) {
            nextPos.x = oldPos.x; e.v.x = 0;
          }

          if (r.normal.y > 0.1) {
            // Landing on floor
            if (Mathf.Abs(r.centroid.x - (nextPos.x + e.collisionOffset.x)) < 0.3f) {
              // Landing needs an upward normal, a centred hit and an empty cell directly above the
              // hit tile.
              TileIndex ti = GetTileIndexFromCollider(r.collider);
              // Row height - 2 - ti.y is tile-space row ti.y + 1, the cell above the hit tile; the
              // top row uses an empty default.
              World.Tile above = ti.y < (world.height - 1) ?
              world.tiles[ti.x, world.height - 2 - ti.y] : new World.Tile();
              // Skipping such hits stops entities from landing on a buried face.
              if (World.TileSolid(above)) continue;
              e.triggerJump = false;
              e.onGround = true;
              e.v.y = 0;
              // The feet snap to the top of the tile (row + 1) and keep their step along it, so an
              // entity over a ledge goes on and falls off.
              nextPos = new Vector2(nextPos.x, ti.y + 1);
              InterruptIdle(e);
              GetAnimator(e).SetTrigger("onGround");
            }
          }
        }
        // Marks that the first hit has been handled, which ends the loop for non-player entities.
        alreadyHandled = true;
      }

      // A grounded entity probes 0.8 down with a box 80% as wide; no hit means it walked off an
      // edge and starts to fall.
      if (e.onGround) {
        Vector2 dir = new Vector2(0, -1);
        Vector2 buffSize = egoSize;
        buffSize.x *= 0.8f;
        // The probe starts from the planned position, so the check matches where the entity ends
        // this step.
        RaycastHit2D raycast_result = Physics2D.BoxCast(nextPos + e.collisionOffset, buffSize, 0.0f, dir, 0.8f, WORLD_LAYER);
        if (raycast_result.collider == null) {
          e.onGround = false;
          e.jumpImpulse = 0;
          InterruptIdle(e);
          GetAnimator(e).SetTrigger("fall");
        }
      }
    }

    // Below row 0 means falling past the core surface; dead entities and popped coins are exempt.
    if (!e.dead && e.type != EntityType.CoinDynamic) {
      if (nextPos.y < 0) {
        // Other entities are removed after a short timer; the player dies unless standalone play
        // disables death.
        if (e != player) {
          KillEntity(e, Reason.OutOfBounds);
        } else {
          if (StandalonePlay && !StandaloneCanDie) {
            // In standalone play without death, the player is thrown back up at 2 units per step
            // instead.
            TriggerJump(e, 2);
            soundManager.Play(SoundManager.Sound.Jump);
          } else {
            KillPlayer(e, Reason.OutOfBounds);
            soundManager.Play(SoundManager.Sound.Die);
          }
        }
      }
    }

    // op keeps the previous position, so mushrooms and goombas can tell they were blocked.
    e.op = e.p;
    e.p.x = WrapX(nextPos.x);
    e.p.y = nextPos.y;

    if (e.worldCollider != null) {
      // The collider follows in flat tile space, offset as sized in InitialiseEntity.
      e.worldCollider.transform.localPosition = e.p + e.collisionOffset;
    }
  }

  /// <summary>
  /// Standalone play without StandaloneCanDie ignores deaths. Otherwise it records where the player
  /// died and switches to Dying, where FixedUpdate waits 2 s.
  /// </summary>
  void KillPlayer(Entity e, Reason reason) {
    if (!StandalonePlay || (StandalonePlay && StandaloneCanDie)) {
      e.dead = true;
      playerDiePosition = player.p;
      // Only a goomba hit plays the death animation; falling past the core does not.
      if (reason == Reason.Goombaed) {
        GetAnimator(e).SetTrigger("die");
      }
      mode = Mode.Dying;
    }
  }

  /// <summary>
  /// Marks an entity dead once, removes its collider so nothing can hit it again, and sets how long
  /// its dying animation lasts. A second call on a dead entity does nothing.
  /// </summary>
  void KillEntity(Entity e, Reason reason) {
    if (e.dead) return;
    e.dead = true;
    Destroy(e.worldCollider.gameObject);
    e.worldCollider = null;
    // Keeps goombaCount as the number of goombas still alive on this planet.
    if (IsGoomba(e.type) && worldInfo != null) worldInfo.goombaCount--;

    // Dying times by reason: out of bounds 0.3 s, squished and smashed 2 s, eaten 0.05 s, popped
    // 0.75 s.
    if (reason == Reason.OutOfBounds) {
      e.dyingTimer = 0.3f;
      e.move = 0;
      e.jump = 0;
    } else if (reason == Reason.Squished) {
      if (gmu) gmu.OnGoombaSquished();

      // A squished regular goomba stops, shows child 0 and hides its body and decorations;
      // GoombaBadMario plays its death animation instead.
      if (e.type != EntityType.GoombaBadMario) {
        e.dyingTimer = 2;
        e.move = 0;
        e.jump = 0;
        if (e.onGround) e.v = Vector2.zero;

        e.go.GetChild(0).gameObject.SetActive(true);
        e.go.GetChild(1).gameObject.SetActive(false);
        for (int i = 2; i < e.go.childCount; i++) {
          var child = e.go.GetChild(i).gameObject;
          child.SetActive(false);
        }
      } else {
        e.dyingTimer = 2;
        GetAnimator(e).SetTrigger("die");
      }
    } else if (reason == Reason.Smashed) {
      e.dyingTimer = 2;
      e.move = 0;
      e.jump = 0;
    } else if (reason == Reason.Eaten) {
      if (gmu != null) {

        if (e.type == EntityType.Mushroom) {
          gmu.OnLivesIncreased();
        }
        if (e.type == EntityType.CoinStatic) {
          gmu.OnCoinCollected();
          // The coin's entry is marked collected, so CreateWorldGeometry skips it if the planet is
          // rebuilt; this only happens with a universe manager.
          world.coins[e.coinIndex] = new Vector2(-1, 0);
        }
      }
      e.dyingTimer = 0.05f;
      e.move = 0;
      e.jump = 0;
    } else if (reason == Reason.Pinged) {
      if (gmu) gmu.OnCoinCollected();

      e.dyingTimer = 0.75f;
      // The popped coin jumps at half strength on its next control step, because its dead state
      // stops UpdateEntities from replacing jump.
      e.jump = 0.5f;
    } else {
      Debug.LogError("Unknown kill mode");
    }
  }

  /// <summary>
  /// For each entity in goombas, counts down the dying timer of dead entries and destroys their
  /// visual when it expires, queuing them in killList. Living entries get a decision by type.
  /// Everything except static coins, the toad and clouds then runs control and movement; dead
  /// entities keep falling without world collision until their timer ends.
  /// </summary>
  void UpdateEntities() {
    float dt = Time.fixedDeltaTime;
    foreach (var goomba in goombas) {
      bool dead = false;
      // The object is destroyed here, but the entry stays in goombas until FixedUpdate processes
      // killList.
      if (goomba.dead) {
        if (goomba.dyingTimer > 0) {
          goomba.dyingTimer -= dt;
          if (goomba.dyingTimer < 0) {
            dead = true;
            goomba.dyingTimer = 0;
            killList.Add(goomba);
            Destroy(goomba.go.gameObject);
            goomba.go = null;
          }
        }
      } else {
        // Living static coins and the toad do nothing each step.
        if (goomba.type == EntityType.CoinStatic) continue;
        if (goomba.type == EntityType.Toad) continue;
        if (goomba.type == EntityType.Cloud) {
          goomba.p.x += goomba.v.x;
          // Clouds only move toward higher x, so only the upper edge needs wrapping.
          if (goomba.p.x > world.width) goomba.p.x -= world.width;

          continue;
        }
        // A one-shot full jump for things popped from blocks, taking the place of this step's
        // decision.
        if (goomba.manualTriggerJump) {
          goomba.jump = 1;
          goomba.manualTriggerJump = false;
        } else if (goomba.type == EntityType.Mushroom) {
          goomba.decisionTimer -= dt;
          if (goomba.decisionTimer < 0) {
            // Every 0.1 s a mushroom that did not move since the last step reverses direction.
            if (goomba.p == goomba.op) goomba.f.x = -goomba.f.x;
            goomba.decisionTimer = 0.1f;
          }
          goomba.move = goomba.f.x * 0.5f;
          goomba.jump = 0;
        } else if (goomba.type == EntityType.CoinDynamic) {
          goomba.jump = 0;
        } else { //Standard goombas
          goomba.jump = 0;
          goomba.decisionTimer -= dt;
          goomba.randomGoombaJumpHackTimer -= dt;
          // Every 4–6 s any goomba takes a small hop; a stopped one also picks a direction, since
          // Mathf.Sign of the random value gives -1 or 1.
          if (goomba.randomGoombaJumpHackTimer <= 0) {
            goomba.randomGoombaJumpHackTimer = 4.0f + (2.0f * UnityEngine.Random.value);
            goomba.jump = 0.1f;
            if (goomba.move == 0) {
              goomba.move = Mathf.Sign(UnityEngine.Random.Range(-1f, 1f));
            }
          } else {
            // Standard goombas walk at half input and turn only when blocked; the other kinds
            // decide on a timer while grounded.
            switch (goomba.type) {
              case EntityType.GoombaStandard:
                if (goomba.decisionTimer < 0) {
                  if (goomba.p == goomba.op) goomba.f.x = -goomba.f.x;
                  goomba.decisionTimer = 0.1f;
                }
                goomba.move = goomba.f.x * 0.5f;
                break;
              case EntityType.GoombaCanJump:
              case EntityType.GoombaAlwaysJump:
              case EntityType.GoombaBadMario:
                bool isAlwaysJump = goomba.type == EntityType.GoombaAlwaysJump;
                if (goomba.decisionTimer < 0 && goomba.onGround) {
                  // AlwaysJump goombas reverse 20% of the time and the other kinds 70%; otherwise
                  // the new facing is a coin toss.
                  if (UnityEngine.Random.value > (isAlwaysJump ? 0.8f : 0.3f)) {
                    if (goomba.f.x > 0) goomba.f.x = -1;
                    else goomba.f.x = 1;
                  } else {
                    goomba.f.x = UnityEngine.Random.value > 0.5 ? -1 : 1;
                  }
                  // AlwaysJump goombas decide every 0.5 s and the other kinds every 2–4 s;
                  // GoombaBadMario halves its interval.
                  goomba.decisionTimer = isAlwaysJump ? 0.5f : UnityEngine.Random.Range(2f, 4f);
                  if (goomba.type == EntityType.GoombaBadMario) goomba.decisionTimer *= 0.5f;

                  // AlwaysJump goombas jump at every decision; the others jump 15% of the time.
                  if (isAlwaysJump || UnityEngine.Random.value > 0.85f) goomba.jump = 1;
                  else goomba.jump = 0;
                } else {
                  goomba.jump = 0;
                }
                goomba.move = goomba.f.x * 0.5f;
                break;
            }
          }
        }
      }

      // Dead static coins reach this point after their countdown and skip physics too.
      if (goomba.type == EntityType.CoinStatic) continue;
      else if (goomba.type == EntityType.Toad) continue;
      else if (goomba.type == EntityType.Cloud) continue;
      // dead is only true for entries whose timer expired this step and which have no object left.
      if (!dead) {
        UpdateEntityControl(goomba);
        UpdateEntity(goomba);
      }
    }
  }

  /// <summary>
  /// Follows the player around the planet. The camera is always 8 units above the core surface, so
  /// the view turns with the planet but never bobs with jumps.
  /// </summary>
  void UpdateCamera() {
    float aheadDistance = 8;

    if (StandaloneMode && !StandalonePlay) return;

    // For a second after leaving the ship, x and zoom blend toward the player view while y blends
    // from the player's height to 8.
    if (timeSinceLeftShip > 0) {
      timeSinceLeftShip -= Time.fixedDeltaTime;
      if (timeSinceLeftShip < 0) timeSinceLeftShip = 0;

      // Example: after one step from 1, t is about 0.02. Because x blends from its current value
      // each step, it closes in on the player gradually at first and quickly near the end.
      float t = 1 - timeSinceLeftShip;
      cameraPosition.x = Mathf.Lerp(cameraPosition.x, player.p.x, t);
      cameraPosition.y = Mathf.Lerp(player.p.y, aheadDistance, t);
      Camera.main.orthographicSize = Mathf.Lerp(CAMERA_ORTHOGRAPHIC_SIZE_SPACE,
                                                CAMERA_ORTHOGRAPHIC_SIZE_MARIO, t);
    } else {
      // After the blend the camera locks to the player's x.
      cameraPosition.x = player.p.x;
      cameraPosition.y = aheadDistance;
    }
  }

  void TransformToUniverse() {
    // Every entity is drawn half a unit below its tile-space position.
    float height = -0.5f;
    if (mode == Mode.Playing || mode == Mode.Dying) {
      TransformWorldToUniverse(player.p + new Vector2(0, height), player.go.transform, true);
    }

    // Expired entries were already removed from goombas, so every entry here still has a
    // transform.
    foreach (var goomba in goombas) {
      TransformWorldToUniverse(goomba.p + new Vector2(0, height), goomba.go.transform, true);
    }

    if (mode == Mode.Playing || mode == Mode.Dying || (StandaloneMode && !StandalonePlay)) {
      // The camera is projected in world space and turned to the surface unless
      // StandaloneDontRotateCam is set; in standalone preview its turn is smoothed.
      TransformWorldToUniverse(cameraPosition,
                               Camera.main.transform, true & !StandaloneDontRotateCam, !StandalonePlay, true);
    }
  }

  /// <summary>
  /// Moves and optionally turns a transform to a tile-space point, keeping its local depth.
  /// absolute works in world space around worldRoot, and smooth turns toward the target at most 45°
  /// per second.
  /// </summary>
  void TransformWorldToUniverse(Vector2 p, Transform tr, bool b, bool smooth = false, bool absolute = false) {
    Vector2 new_p;
    float rr;
    TransformWorldToUniverse(p, out new_p, out rr);

    Vector3 op = new Vector3(new_p.x, new_p.y, tr.localPosition.z);

    // Absolute placement adds worldRoot's position but not its rotation.
    if (absolute) tr.position = worldRoot.position + op;
    else tr.localPosition = op;

    if (b) {
      Quaternion q = Quaternion.Euler(0, 0, rr);
      float blend = 45;
      if (smooth) {
        Quaternion tq = absolute ? tr.rotation : tr.localRotation;
        q = Quaternion.RotateTowards(tq, q, Time.fixedDeltaTime * blend);
      }
      if (absolute) tr.rotation = q;
      else tr.localRotation = q;
    }
  }

  /// <summary>
  /// The planet projection: x runs clockwise from the top, one tile to one unit of arc, and the
  /// height is measured from the core's surface. rr turns an object to stand on that point.
  /// </summary>
  void TransformWorldToUniverse(Vector2 p, out Vector2 new_p, out float rr) {
    // Example on a 512-wide planet: x = 128 gives da = π/2, so the point is (r, 0) to the right of
    // centre and rr is -90°; x = 0 is straight up at (0, r).
    float da = 2 * Mathf.PI * p.x / world.width;
    float r = worldRadius + p.y;
    new_p = new Vector2(r * Mathf.Sin(da), r * Mathf.Cos(da));
    rr = -da * Mathf.Rad2Deg;
  }

  /// <summary>
  /// Inverse of the projection: the angle from +x gives the fraction around the planet, and the
  /// distance minus worldRadius gives the height.
  /// </summary>
  Vector2 TransformUniverseToWorld(Vector2 p) {
    Vector3 planet_center = worldRoot.transform.position;
    Vector2 p2 = p - new Vector2(planet_center.x, planet_center.y);
    float da = Mathf.Atan2(p2.y, p2.x);
    float height = p2.magnitude - worldRadius;
    // Example: a point straight up has da = π/2, giving 0.25 - 0.25 = 0, so x = 0; a point to the
    // right gives 0.25 × 512 = 128.
    float x = (0.25f - da / (2 * Mathf.PI));
    // Atan2 ranges over -π to π, so the fraction can fall outside 0 to 1 and is folded back once.
    if (x < 0) x += 1;
    if (x >= 1) x -= 1;
    x *= world.width;
    return new Vector2(x, height);
  }

  /// <summary>
  /// CreateWorld takes its seed from this value, so the same coordinates give the same planet as
  /// long as this hash stays the same between runs.
  /// </summary>
  public int HashCoord(int x, int y) {
    return new Pair<int, int>(x, y).GetHashCode();
  }
}
