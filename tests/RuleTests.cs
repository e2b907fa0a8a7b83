/*
 * Checks the rules behind single features: where a teleport may land, which cosmetics are kept,
 * which crates the searches skip, how disguise times are bounded, and how each .wav sample format
 * becomes floats. Most tests change settings through the menu, then read the result from the rig,
 * the equipped items, the log or the decoded clip.
 */
using System;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace MonsterShapeshift.Tests
{
    public class RuleTests : HostTest
    {
        [Fact]
        public void TeleportStopsShortOfWallBehindTargetAndRefusesWhereNoGround()
        {
            Run("press Monster Shapeshift > Open / Refresh Player List", "press TP Behind: Jonas");
            var spot = Local.transform.position;
            // The landing spot sits at floor height between z 16 and 17.64, and the rig faces -z.
            Assert.Equal(0f, spot.x, 3);
            Assert.Equal(0.08f, spot.y, 3);
            Assert.InRange(spot.z, 16f, 17.64f);
            Assert.True(Local.transform.forward.z < -0.99f);

            // With player 3 moved to this spot, the teleport is refused with the wall toast and
            // the rig stays exactly where it was.
            Host.Player(3).RigRefs.RigManager.transform.position = new Vector3(-19.5f, 0f, 4f);
            Run("press TP Behind: Theo");
            Assert.Equal("toast: Stalk | Blocked by wall!", Host.Lines.Last());
            Assert.Equal(spot, Local.transform.position);
        }

        [Fact]
        public void CosmeticsAreStolenThenRestoredOrStripped()
        {
            // With stripping off, the monster gets its own cosmetics back on revert instead of
            // losing them all.
            Run("set Monster Shapeshift > Gaslight, Skull & Unmodded FX > Strip All Cosmetics as Monster false");
            Copy("Priya");
            // While disguised, player 2's item replaces the local one.
            Assert.Equal(new[] { "Lobby.Cosmetic.Scarf" }, Equipped);
            Copy("Theo");
            Run("press Monster Shapeshift > Revert to Monster Now");
            Assert.Equal(new[] { "Lobby.Cosmetic.Horns" }, Equipped);

            // With stealing off, the disguise keeps whatever is currently equipped.
            Run("set Monster Shapeshift > Gaslight, Skull & Unmodded FX > Steal Cosmetics on Shapeshift false");
            Copy("Priya");
            Assert.Equal(new[] { "Lobby.Cosmetic.Horns" }, Equipped);
        }

        [Fact]
        public void CrateSearchesSkipBannedTitles()
        {
            Run("press Monster Shapeshift > Gaslight, Skull & Unmodded FX > Pick In-Game Blood Crate");
            // Only Blood Pack is offered; the other matching titles are filtered out.
            Assert.Equal(new[] { "[Auto-Detect Best Match]", "Blood Pack" }, BoneLib.BoneMenu.Menu.CurrentPage.Elements.Select(e => e.Name));
            Run("set Monster Shapeshift > Gaslight, Skull & Unmodded FX > Unmodded Scary Sound Loud_Prop_Smash",
                "press Monster Shapeshift > Test Blood + Gore Sound (Local)");
            // The scary prop search must never pick Skull Key or Gore Gun. It settles on Skeleton
            // Skull, which is spawned twice.
            Assert.DoesNotContain(Host.Lines, l => l.StartsWith("spawn: Skull Key") || l.StartsWith("spawn: Gore Gun"));
            Assert.Equal(2, Said("spawn: Skeleton Skull").Length);
        }

        [Fact]
        public void RandomTimeOrdersMinAndMaxAndFixedTimeIsClamped()
        {
            // A minimum above the maximum is accepted, and every disguise time still falls between
            // 20 and 50.
            Run("set Monster Shapeshift > Config Settings > Min Random Time (sec) 50", "set Max Random Time (sec) 20");
            for (int i = 0; i < 5; i++)
            {
                Copy("Jonas");
                float s = Seconds(Host.Lines.Last());
                Assert.InRange(s, 20f, 50f);
                // Random times are always whole seconds.
                Assert.Equal(Math.Round(s), s);
            }
            Run("set Monster Shapeshift > Config Settings > Random Disguise Time false");
            // This writes 1000 straight into the saved file, and Start reloads it. The disguise
            // then lasts 300s, so a fixed time is capped there. The earlier set must be saved
            // first, because Prefs reads the file.
            File.WriteAllText(Path.Combine(Dir, "UserData", "MelonPreferences.cfg"), Prefs.Replace("FixedTime = 45", "FixedTime = 1000"));
            Start();
            Copy("Jonas");
            Assert.Contains("(300s)", Host.Lines.Last());
        }

        [Theory]
        [InlineData(1, 8, new byte[] { 192, 0 }, false)]
        [InlineData(1, 16, new byte[] { 0x00, 0x40, 0x00, 0x80 }, true)]
        [InlineData(1, 24, new byte[] { 0x00, 0x00, 0x40, 0x00, 0x00, 0x80 }, false)]
        [InlineData(1, 32, new byte[] { 0, 0, 0, 0x40, 0, 0, 0, 0x80 }, false)]
        [InlineData(3, 32, new byte[] { 0, 0, 0, 0x3F, 0, 0, 0, 0xC0 }, false)]
        public void WavReaderDecodesEachSampleFormat(short format, short bits, byte[] data, bool listFirst)
        {
            // Each case holds two mono samples that should decode to 0.5 and -1. Unsigned 8-bit
            // gives (192-128)/128 = 0.5 and 0 gives -1. The 16-, 24- and 32-bit integers put 0x40
            // and 0x80 in the top byte. The IEEE floats (format 3) are 0.5 and -2.0, with -2.0
            // clamped to -1. Only the 16-bit case puts a LIST chunk before fmt.
            File.WriteAllBytes(Path.Combine(AudioDir, "s.wav"), MenuPageTests.Wav(format, bits, 1, data, listFirst));
            Run("press Monster Shapeshift > Custom Audio (.wav) > Pick Shapeshift", "press s.wav");
            // Exactly one AudioSource may exist, holding the picked clip.
            var clip = Resources.FindObjectsOfTypeAll<AudioSource>().Single().clip;
            Assert.Equal(("Custom_s", 2, 1, 8000), (clip.name, clip.samples, clip.channels, clip.frequency));
            var samples = new float[2];
            clip.GetData(samples, 0);
            Assert.Equal(new[] { 0.5f, -1f }, samples);
        }
    }
}
