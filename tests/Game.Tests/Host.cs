using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the host on an input script, as a player would, and returns what it printed.
/// </summary>
static class Host {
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

  public static GameObject Find(string name) {
    return GameObject.Find(name);
  }
}
