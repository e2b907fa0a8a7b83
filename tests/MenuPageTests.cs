/*
 * Exercises the submenu pages by pressing and setting menu entries by path, then checks toasts,
 * scene objects, logged sounds and spawns, and the preferences file. The tests cover the test
 * bot's lifecycle, custom .wav files, the unmodded effect and gaslight settings, and the saved
 * monster skin. Wav builds the small audio files that the audio tests here and in RuleTests drop
 * into the audio folder.
 */
using System;
using System.IO;
using System.Linq;
using LabFusion.Player;
using StandIn;
using UnityEngine;
using Xunit;

namespace MonsterShapeshift.Tests
{
    public class MenuPageTests : HostTest
    {
        [Fact]
        public void Job11_TestBotSpawnsBreathesCollapsesDemosAndDespawns()
        {
            // Pressing this before any bot exists must give only the warning toast.
            Run("press Monster Shapeshift > Test Bot (Local Solo) > Teleport Behind Test Bot");
            Assert.Equal("toast: Test Bot | Spawn Test Bot first!", Host.Lines.Last());
            // Bare names after a full path press entries on the page that the last path opened.
            Run("press Spawn Test Bot (Nametag + Anim)", "wait 0.1");
            Assert.Equal("toast: Test Bot Ready | Spawned animated bot with purple nametag!", Assert.Single(Said("toast: Test Bot Ready")));
            var bot = Resources.FindObjectsOfTypeAll<Transform>().Single(t => t.name == "ShapeshiftTestBot");
            Assert.Equal(1, Count("ShapeshiftBotTag"));
            var anim = bot.GetComponent<Animator>();
            // The Animator is switched off, yet the spine bone still moves within half a second,
            // so the breathing motion does not come from the Animator.
            Assert.False(anim.enabled);
            Assert.NotNull(bot.GetComponentInChildren<SkinnedMeshRenderer>(true));
            var spine = anim.GetBoneTransform(HumanBodyBones.Spine);
            var breath = spine.localRotation;
            Run("wait 0.5");
            Assert.NotEqual(breath, spine.localRotation);

            Run("press Test Bot Collapse / Stand Toggle", "wait 0.1");
            Assert.Equal("toast: Test Bot | Collapsed like Fake Corpse!", Host.Lines.Last());
            // Forward pointing almost straight down means the bot lies face down.
            Assert.True(bot.forward.y < -0.9f);
            Run("press Teleport Behind Test Bot");
            Assert.Single(Said("teleport: Rig Mara"));
            Run("press Explode Blood at Test Bot");
            Assert.Single(Said("sound: Shapeshift_Gore"));

            // The demo disguises the local rig as the bot's avatar with a purple name for 12s.
            // Waiting 12.1s lets that timer run out into the reveal.
            Run("press Demo: Shapeshift Into Bot (12s)");
            Assert.Equal("Ford", Local.AvatarCrate.Title);
            Assert.Equal("<color=#C084FC>TESTBOT</color>", LocalPlayer.Metadata.Nickname.GetValue());
            Assert.Equal("toast: Demo Active (12s) | Copied Ford + purple TESTBOT name!", Host.Lines.Last());
            Run("wait 12.1");
            Assert.Equal("toast: Monster Revealed! | Exploded out of TESTBOT!", Assert.Single(Said("toast: Monster Revealed!")));
            Assert.Equal("Flesh Horror", Local.AvatarCrate.Title);

            Run("press Monster Shapeshift > Test Bot (Local Solo) > Despawn Test Bot");
            Assert.Equal("toast: Test Bot | Despawned.", Host.Lines.Last());
            // Both the bot and its nametag object must be gone.
            Assert.Equal(0, Count("ShapeshiftTestBot") + Count("ShapeshiftBotTag"));
        }

        [Fact]
        public void Job12_CustomWavIsListedPickedAndPlayedWithBrokenFileFallingBack()
        {
            // boom.wav holds a single 16-bit mono sample. bad.wav starts with a header that is not
            // RIFF and carries no chunks.
            File.WriteAllBytes(Path.Combine(AudioDir, "boom.wav"), Wav(1, 16, 1, BitConverter.GetBytes((short)16384)));
            File.WriteAllBytes(Path.Combine(AudioDir, "bad.wav"), new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'X', 0, 0, 0, 0 });
            Run("press Monster Shapeshift > Custom Audio (.wav) > Refresh / Scan Audio Folder");
            Assert.Equal("toast: Custom Audio | Found 2 .wav file(s)!", Host.Lines.Last());
            Run("press Pick Explosion", "press boom.wav");
            // The picker lists the default entry first and then the files in name order, with the
            // broken one included.
            Assert.Equal(new[] { "[Use Built-In Default]", "bad.wav", "boom.wav" }, BoneLib.BoneMenu.Menu.CurrentPage.Elements.Select(e => e.Name));
            Assert.Contains("CustomExplodeWav = \"boom.wav\"", Prefs);
            Run("press Monster Shapeshift > Test Blood + Gore Sound (Local)");
            // With a readable custom file, the local test plays that clip twice instead of the
            // built-in gore sound.
            Assert.Equal(2, Said("sound: Custom_boom").Length);
            // Choosing the broken file is still accepted with a toast, but playback falls back to
            // the single built-in sound.
            Run("press Monster Shapeshift > Custom Audio (.wav) > Pick Explosion", "press bad.wav", "press Monster Shapeshift > Test Blood + Gore Sound (Local)");
            Assert.Equal("toast: Explosion Set | bad.wav", Said("toast: ").Last());
            Assert.Single(Said("sound: Shapeshift_Gore"));
        }

        [Fact]
        public void Job13_UnmoddedEffectsAndGaslightSettingsAreSavedAndUsed()
        {
            // With the skull off, the scary sound off and two blood bursts, a revert leaves
            // exactly two spawns. With gaslight off, the victim byte stays 255, the value
            // NetworkTests uses when no player is picked.
            Run("set Monster Shapeshift > Gaslight, Skull & Unmodded FX > Skull Drop on Explosion Off",
                "set Unmodded Scary Sound Off", "set Unmodded Blood Burst Amount 2", "set Gaslight: 1 Person Sees Monster false");
            Assert.Contains("SkullMode = 0", Prefs);
            Assert.Contains("Gaslight1SeesMonster = false", Prefs);
            Copy("Jonas");
            Assert.Equal(255, Read(Said("relay: ").Single()).InsaneVictimSmallId);
            // Seconds parses this same toast, so the check pins only the format: once gaslight is
            // off, there is no 'sees MONSTER!' suffix.
            Assert.Equal("toast: Identity Stolen! | Became Jonas (" + Seconds(Host.Lines.Last()) + "s)", Host.Lines.Last());
            Run("press Monster Shapeshift > Revert to Monster Now");
            // Only the first 12 characters are compared, so any spawn whose title starts with
            // Blood matches.
            Assert.Equal(new[] { "spawn: Blood", "spawn: Blood" }, Said("spawn: ").Select(l => l.Substring(0, 12)));

            Run("press Monster Shapeshift > Gaslight, Skull & Unmodded FX > Pick In-Game Sound Crate");
            // The auto-detect entry comes first, followed by the lobby's matching crates.
            Assert.Equal(new[] { "[Auto-Detect Best Match]", "Skeleton Skull", "Beer Bottle", "Bone Pile" }, BoneLib.BoneMenu.Menu.CurrentPage.Elements.Select(e => e.Name));
            Run("press Beer Bottle");
            Assert.Contains("CustomSoundBarcode = \"Lobby.BeerBottle\"", Prefs);
            Run("press Monster Shapeshift > Test Blood + Gore Sound (Local)");
            Assert.Single(Said("spawn: Beer Bottle"));
            // Custom_Prop_Barcode makes the skull drop use the typed barcode instead.
            Run("set Monster Shapeshift > Gaslight, Skull & Unmodded FX > Skull Drop on Explosion Custom_Prop_Barcode",
                "set Custom Skull/Prop Barcode Lobby.BonePile", "press Monster Shapeshift > Test Blood + Gore Sound (Local)");
            Assert.Single(Said("spawn: Bone Pile"));
        }

        [Fact]
        public void Job15_MonsterSkinIsSavedClearedOrTyped()
        {
            Run("press Monster Shapeshift > Monster Skin Setup > Set Current Avatar as Monster");
            Assert.Equal("toast: Monster Saved | Lobby.FleshHorror", Host.Lines.Last());
            Run("press Clear Saved Monster");
            Assert.Equal("toast: Monster | Cleared.", Host.Lines.Last());
            Assert.Contains("MonsterBarcode = \"\"", Prefs);
            // The typed value carries extra spaces, and the saved barcode has them trimmed.
            Run("set Monster Barcode  Lobby.Heavy ");
            Assert.Contains("MonsterBarcode = \"Lobby.Heavy\"", Prefs);
            // The revert uses the typed barcode, so the avatar becomes Heavy rather than the
            // earlier saved monster.
            Copy("Jonas");
            Run("press Monster Shapeshift > Revert to Monster Now");
            Assert.Equal("Heavy", Local.AvatarCrate.Title);
        }

        /// <summary>A RIFF/WAVE file with one fmt and one data chunk, optionally with a LIST chunk before fmt.</summary>
        internal static byte[] Wav(short format, short bits, short channels, byte[] data, bool listFirst = false)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write("RIFF".ToCharArray()); w.Write(0); w.Write("WAVE".ToCharArray());
            // The LIST chunk declares 3 bytes and is followed by one pad byte, because RIFF keeps
            // chunks at even sizes. A reader must therefore skip 4 bytes to reach fmt.
            if (listFirst) { w.Write("LIST".ToCharArray()); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 }); }
            // The sample rate is fixed at 8000 Hz. Byte rate and block align follow from channels
            // and bits; for example, mono 16-bit gives 16000 and 2.
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write(format); w.Write(channels); w.Write(8000); w.Write(8000 * channels * bits / 8);
            w.Write((short)(channels * bits / 8)); w.Write(bits);
            // The data size is the raw byte count, so one 16-bit sample writes 2.
            w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
            return ms.ToArray();
        }
    }
}
