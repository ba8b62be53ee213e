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
  /// Seeds the engine's Random first, so a run is repeatable; returns what the host printed.
  /// </summary>
  public static string Play(string script, params string[] args) {
    UnityEngine.Random.InitState(1);
    TextWriter console = Console.Out;
    StringWriter output = new StringWriter();
    Console.SetOut(output);
    try {
      Program.Run(args, new StringReader(script));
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

  /// <summary>
  /// The entity colliders (goombas, coins, mushrooms, the helper) with that name.
  /// </summary>
  public static Collider2D[] Entities(string name) {
    return Physics2D.OverlapBoxAll(Vector2.zero, new Vector2(10000, 10000), 0, LayerMask.GetMask("GoombaWorld"))
      .Where(c => c.name == name + " (world)").ToArray();
  }

  /// <summary>
  /// The last screen the host printed.
  /// </summary>
  public static string LastScreen(string output) {
    return output.Substring(output.LastIndexOf("frame "));
  }
}
