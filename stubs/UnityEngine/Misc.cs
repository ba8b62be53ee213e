// Stand-in for the Unity engine: time, input, logging, saved preferences and quitting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine {
  public static class Time {
    /// <summary>
    /// Fixed at 0.02 seconds in this stub, unlike Unity, where deltaTime is the real time since the
    /// last frame.
    /// </summary>
    public static float deltaTime { get { return 0.02f; } }
    public static float fixedDeltaTime { get { return 0.02f; } }
  }

  public static class Input {
    // Axis and button values, set by the host.
    public static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

    public static float GetAxis(string name) {
      axes.TryGetValue(name, out float value);
      return value;
    }

    public static bool GetButton(string name) { return GetAxis(name) != 0; }
  }

  public static class Debug {
    public static void Log(object message) { Console.WriteLine(message); }
    public static void LogError(object message) { Console.WriteLine("error: " + message); }
  }

  public static class Application {
    // Set by Quit; the host ends its run.
    public static bool hasQuit;

    /// <summary>
    /// This stub only sets the flag, where Unity closes the player.
    /// </summary>
    public static void Quit() { hasQuit = true; }
  }

  // Ints kept in PlayerPrefs.txt in the working folder, written at each change.
  public static class PlayerPrefs {
    const string FileName = "PlayerPrefs.txt";
    static Dictionary<string, int> prefs;

    static Dictionary<string, int> Prefs {
      get {
        if (prefs == null) {
          prefs = new Dictionary<string, int>();
          if (File.Exists(FileName)) {
            foreach (string line in File.ReadAllLines(FileName)) {
              string[] kv = line.Split('=');
              prefs[kv[0]] = int.Parse(kv[1]);
            }
          }
        }
        return prefs;
      }
    }

    static void Save() { File.WriteAllLines(FileName, Prefs.Select(kv => kv.Key + "=" + kv.Value)); }

    public static int GetInt(string key, int defaultValue = 0) { return Prefs.TryGetValue(key, out int v) ? v : defaultValue; }
    public static bool HasKey(string key) { return Prefs.ContainsKey(key); }

    public static void SetInt(string key, int value) {
      Prefs[key] = value;
      Save();
    }

    public static void DeleteKey(string key) {
      Prefs.Remove(key);
      Save();
    }

    public static void DeleteAll() {
      Prefs.Clear();
      Save();
    }
  }
}
