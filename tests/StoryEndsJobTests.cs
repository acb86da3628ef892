using Xunit;

namespace Miririx.Tests
{
    /// <summary>Job 37 as far as a script reaches it: the fork's way out is the one -forkway names.
    /// The fork itself lies 300 m into a cave laid out at random (mouth, pits, thorns), past two lair
    /// guardians and two dragons that must be lulled with the found score; no developer key moves
    /// the player inside the cave, and a saved pose there is undone by the cave's own start.</summary>
    public class ForkJobTests
    {
        [Fact]
        public void TheForkWayFlagChoosesTheWayOut()
        {
            using var run = Story.Jump("Ctrl+Alt+F6", "wait 8", "-forkway", "1");
            Story.WaitsAfter(run, "[SCENE] loaded Cave", "[FORK] the way out is the centre branch (3 tries)", 60);
            Assert.Matches(@"\[CAVE\] mouth at x -?\d+", run.Output);
        }
    }
}
