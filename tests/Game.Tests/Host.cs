using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the host on an input script, as a player would, and looks into the scene it leaves.
/// </summary>
static class Host {
  /// <summary>
  /// Builds the scene and runs the script, with the engine's Random seeded first so a run is
  /// repeatable; returns what the host printed.
  /// </summary>
  public static string Play(string script, params string[] args) {
    return Play(1, script, args);
  }

  public static string Play(int seed, string script, params string[] args) {
    UnityEngine.Random.InitState(seed);
    return Capture(() => Program.Run(args, new StringReader(script)));
  }

  /// <summary>
  /// Runs more steps on the scene as it stands.
  /// </summary>
  public static string Continue(string script) {
    return Capture(() => Program.Play(new StringReader(script)));
  }

  static string Capture(Action run) {
    TextWriter console = Console.Out;
    StringWriter output = new StringWriter();
    Console.SetOut(output);
    try {
      run();
    } finally {
      Console.SetOut(console);
    }
    return output.ToString();
  }

  /// <summary>
  /// The hero's feet in world coordinates: x along the surface, y above the core.
  /// </summary>
  public static Vector2 Hero() {
    return (Vector2)GameObject.Find("player (world)").transform.position - new Vector2(0, 0.375f);
  }

  public static GameManagerWorld.Entity HeroEntity() {
    return GameObject.Find("player (world)").GetComponent<EntityRef>().e;
  }

  /// <summary>
  /// The entities with that name that have a collider: goombas, coins, mushrooms, the helper.
  /// </summary>
  public static GameManagerWorld.Entity[] Entities(string name) {
    return Physics2D.OverlapBoxAll(Vector2.zero, new Vector2(10000, 10000), 0, LayerMask.GetMask("GoombaWorld"))
      .Where(c => c.name == name + " (world)").Select(c => c.GetComponent<EntityRef>().e).ToArray();
  }

  /// <summary>
  /// The last screen the host printed.
  /// </summary>
  public static string LastScreen(string output) {
    return output.Substring(output.LastIndexOf("frame "));
  }
}
