/*
 * Simulates VR controller presses as scripted commands and checks the resulting toasts, ragdoll
 * state and saved preferences. Tap and Hold build the press sequences, and the spacing between
 * presses decides which binding fires.
 */
using System.Linq;
using StandIn;
using Xunit;

namespace MonsterShapeshift.Tests
{
    public class VrTests : HostTest
    {
        private static void Tap(string button, int times, float gap = 0.05f)
        {
            // Each tap is down, up, then a pause of gap seconds, so three default taps wait about
            // 0.15 seconds in all.
            for (int i = 0; i < times; i++) Run($"vr {button} down", $"vr {button} up", $"wait {gap}");
        }

        /// <summary>
        /// The button stays down for the given seconds before release.
        /// </summary>
        private static void Hold(string button, float seconds) => Run($"vr {button} down", $"wait {seconds}", $"vr {button} up");

        [Fact]
        public void Job14_TripleTapShiftsHoldBurstsAndBindingsAreSaved()
        {
            Tap("right a", 3);
            Assert.Single(Said("toast: Identity Stolen!"));
            Hold("right a", 1f);
            Assert.Single(Said("toast: Monster Revealed!"));
            // The hold trigger time becomes 0.5 seconds, which the 0.6 second hold below exceeds.
            Run("set Monster Shapeshift > VR Controller Controls > Fake Corpse Left_Y_Hold", "set Hold Trigger Time (sec) 0.5");
            Assert.Contains("VrCorpse = 12", Prefs);
            Hold("left y", 0.6f);
            Assert.True(Local.physicsRig.IsRagdoll);
        }

        [Fact]
        public void DoubleTapFiresAtOnceWithoutTripleBindingAndOnTheWayWithOne()
        {
            Run("set Monster Shapeshift > VR Controller Controls > Shapeshift Random Right_A_DoubleTap");
            Tap("right a", 3);
            Assert.Single(Said("toast: Identity Stolen!"));
            Tap("right a", 1);
            Assert.Equal(2, Said("toast: Identity Stolen!").Length);

            Run("set Fake Corpse Left_X_DoubleTap");
            Tap("left x", 2);
            Assert.True(Local.physicsRig.IsRagdoll);
            Tap("left x", 1);
            Assert.False(Local.physicsRig.IsRagdoll);
            Assert.Single(Said("toast: Stalking..."));
        }

        [Fact]
        public void HoldFiresOncePerPressAndSlowTapsDoNotChain()
        {
            Hold("left x", 3f);
            Assert.Single(Said("ragdoll: "));
            Hold("left x", 1f);
            Assert.Equal(2, Said("ragdoll: ").Length);
            // A 0.45 second gap yields no Stalking toast but 0.38 yields one, so the chaining
            // window lies between them.
            Tap("left x", 3, 0.45f);
            Assert.Empty(Said("toast: Stalking..."));
            Tap("left x", 3, 0.38f);
            Assert.Single(Said("toast: Stalking..."));
        }
    }
}
