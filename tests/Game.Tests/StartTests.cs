/*
 * Plays short frame scripts and checks that the logo gives way to the title within the first 180
 * frames and that Quit on the title ends the run before any later frames are printed.
 */
using Xunit;

public class StartTests {
  [Fact]
  public void StartsThroughTheLogoToTheTitle() {
    string output = Host.Play("30\n150\n");
    string logo = output.Substring(0, output.IndexOf("frame 180"));
    Assert.Contains("Logo: ", logo);
    Assert.DoesNotContain("Title: ", logo);
    Assert.Contains("Title: ", Host.LastScreen(output));
    Assert.DoesNotContain("Logo: ", Host.LastScreen(output));
  }

  [Fact]
  public void QuitOnTheTitleEndsTheRun() {
    string output = Host.Play("150\n5 Quit\n10\n");
    Assert.Contains("Application.Quit()", output);
    Assert.DoesNotContain("frame 155", output);
    Assert.DoesNotContain("frame 165", output);
  }
}
