/*
 * Runs the built game as its own dotnet process, in a fresh temporary folder, with a frame script
 * fed to standard input. This lets saved progress carry over between runs through the
 * PlayerPrefs.txt file in that folder. The test checks that progress saved on Quit is loaded by a
 * second run and that -resetPrefs drops it.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class SavedProgressTests {
  /// <summary>
  /// A run of the host as its own program, in the given working folder.
  /// </summary>
  static string Run(string folder, string script, params string[] args) {
    var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
    start.ArgumentList.Add(typeof(Program).Assembly.Location);
    foreach (string arg in args) start.ArgumentList.Add(arg);
    using (Process host = Process.Start(start)) {
      host.StandardInput.Write(script);
      host.StandardInput.Close();
      // Standard input is closed first so the host reaches the end of its script, and the output
      // is read to the end before WaitForExit so a full output pipe cannot stall both processes.
      string output = host.StandardOutput.ReadToEnd();
      host.WaitForExit();
      return output;
    }
  }

  static string StartCell(string output) {
    // Takes the text between "Creating World at " and the next space; when no world was created
    // the match fails and this is an empty string.
    return Regex.Match(output, "Creating World at (\\S+) ").Groups[1].Value;
  }

  [Fact]
  public void ProgressSavedOnQuitIsLoadedInALaterRunUnlessReset() {
    string folder = Directory.CreateTempSubdirectory().FullName;
    File.WriteAllText(Path.Combine(folder, "PlayerPrefs.txt"), "WorldsVisited=4\nNumLives=2\n");

    string first = Run(folder, "150\n5 Fire1\n60\n5 Quit\n");
    Assert.Contains("Lives: 002", first);
    Assert.Contains("CurrentWorldX=", File.ReadAllText(Path.Combine(folder, "PlayerPrefs.txt")));

    string second = Run(folder, "150\n5 Fire1\n60\n");
    Assert.Equal(StartCell(first), StartCell(second));
    // Cutting at the last "frame" keeps only the final frame's printout, so the counters checked
    // are those on screen at the end.
    Assert.Contains("WorldsVisited: 000004\nLives: 002", second.Substring(second.LastIndexOf("frame")));

    string reset = Run(folder, "150\n5 Fire1\n60\n", "-resetPrefs");
    Assert.Contains("WorldsVisited: 000000\nLives: 003", reset.Substring(reset.LastIndexOf("frame")));
  }
}
