/*
 * Starts the game as its own process through GameRun and checks what it prints and leaves in its
 * data folder. A clean run must exit with 0 and leave no running.flag. A killed run leaves the
 * flag behind, and a second start on the same home finds it and writes a crash report.
 */
using System.IO;
using Xunit;

namespace Miririx.Tests
{
    /// <summary>The game boots to the splash, quits cleanly at the close request, and guards against a crash.</summary>
    public class BootTests
    {
        [Fact]
        public void BootsToTheSplashAndQuitsCleanlyWhenTheWindowCloses()
        {
            using var run = new GameRun().Play("wait 4");
            Assert.Contains("[SCENE] loaded Splash", run.Output);
            Assert.Contains("[SPLASH] SplashController.Start fired", run.Output);
            Assert.Contains("[BOOT] quitting", run.Output);
            Assert.Equal(0, run.ExitCode);
            Assert.False(File.Exists(run.File("running.flag")));
            Assert.True(File.Exists(run.File("Player.log")));
        }

        [Fact]
        public void AGameThatDidNotCloseNormallyLeavesACrashReportForTheNext()
        {
            using var first = new GameRun().Start("wait 30");
            Assert.True(first.WaitFor("[SCENE] loaded Splash"), first.Tail);
            Assert.True(File.Exists(first.File("running.flag")));
            // Killed without the close request, the game cannot remove running.flag.
            first.Kill();
            // Reusing the first run's home gives the second run the same data folder, flag
            // included.
            using var second = new GameRun(first.Home).Play("wait 1");
            Assert.Contains("[BOOT] the last game did not close normally", second.Output);
            // The report goes beside the program, where a player finds it.
            string report = Path.Combine(System.AppContext.BaseDirectory, "Crash Report.txt");
            Assert.Contains("[BOOT] crash report written: " + report, second.Output);
            Assert.Contains("=== THE GAME'S LOG FROM THAT RUN ===", File.ReadAllText(report));
            // The report lies outside the home that Dispose deletes, so it is removed here.
            File.Delete(report);
            Assert.Equal(0, second.ExitCode);
        }
    }
}
