/*
 * Covers the main actions end to end: shapeshifting into a player, the player list, teleporting
 * behind, fake corpse, reverting with its burst, the disguise timer and auto-loop, status,
 * presets, panic reset, hotkey and popup settings, and cleanup on scene unload. Each test starts
 * from a fresh host with the local player at index 0 and three others. It then checks avatar
 * titles, nicknames, equipped items, counted scene objects and the host's log of toasts, sounds,
 * spawns and relays. Several tests use the 15s preset so that timer effects fit into a few seconds
 * of stepped time.
 */
using System.Linq;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using StandIn;
using UnityEngine;
using Xunit;

namespace MonsterShapeshift.Tests
{
    public class ShapeshiftTests : HostTest
    {
        [Fact]
        public void Job02_ShapeshiftRandomTakesTargetsAvatarNameCosmeticsAndRelaysStart()
        {
            Run("press Monster Shapeshift > Shapeshift: Random Player");
            string toast = Assert.Single(Said("toast: Identity Stolen! | Became "));
            // The toast names exactly one of players 1 to 3, which becomes the target index t.
            int t = Enumerable.Range(1, 3).Single(i => toast.Contains("Became " + Host.Names[i] + " "));
            Assert.Equal(Host.Avatars[t], Local.AvatarCrate.Title);
            // The current avatar is saved as the monster before the disguise replaces it.
            Assert.Contains("MonsterBarcode = \"Lobby.FleshHorror\"", Prefs);
            Assert.Equal(new[] { Host.Items[t] }, Equipped);
            // Player 2's nickname carries colour markup and is copied whole; the other nicknames
            // are plain.
            Assert.Equal(t == 2 ? "<color=#FF8000>Priya</color>" : Host.Names[t], LocalPlayer.Metadata.Nickname.GetValue());
            Assert.Single(Said("sound: Shapeshift_Shift"));
            var start = Read(Assert.Single(Said("relay: ")));
            Assert.Equal(0, start.EventType);
            // The gaslight victim is always another player and never the target.
            Assert.Contains((int)start.InsaneVictimSmallId, new[] { 1, 2, 3 }.Where(i => i != t));
            // The toast ends by naming that victim.
            Assert.EndsWith($"({Host.Names[start.InsaneVictimSmallId]} sees MONSTER!)", toast);
        }

        [Fact]
        public void Job02_ShapeshiftNeedsServerAndPlayers()
        {
            // Without a server, F8 does nothing at all, not even a toast, so only the load line
            // remains.
            NetworkInfo.HasServer = false;
            Run("key F8");
            Assert.Empty(Host.Lines.Skip(1));
            NetworkInfo.HasServer = true;
            // Removing all three remote players leaves only the local one.
            NetworkPlayer.Players.RemoveRange(1, 3);
            Run("key F8");
            Assert.Equal("toast: Shapeshift | No players.", Host.Lines.Last());
        }

        [Fact]
        public void Job03_PlayerListOffersCopyAndTeleportForEachOtherPlayer()
        {
            Run("press Monster Shapeshift > Open / Refresh Player List");
            // Each other player gets two entries, in player order, and the local player is not
            // listed.
            Assert.Equal(new[] { "Copy: Jonas", "TP Behind: Jonas", "Copy: Priya", "TP Behind: Priya", "Copy: Theo", "TP Behind: Theo" },
                BoneLib.BoneMenu.Menu.CurrentPage.Elements.Select(e => e.Name));
            Run("press Copy: Theo");
            Assert.Equal("Light", Local.AvatarCrate.Title);
            NetworkPlayer.Players.RemoveRange(1, 3);
            Run("press Monster Shapeshift > Open / Refresh Player List");
            // With nobody else present, the page shows only a hint label.
            Assert.Equal("No players found (Try Test Bot!).", Assert.Single(BoneLib.BoneMenu.Menu.CurrentPage.Elements).Name);
        }

        [Fact]
        public void Job04_TeleportBehindRandomPlayerLandsBehindFacingThem()
        {
            Run("key F7");
            string toast = Assert.Single(Said("toast: Stalking... | Behind "));
            // The target is the player whose name ends the toast.
            var target = Host.Player(Enumerable.Range(1, 3).Single(i => toast.EndsWith(Host.Names[i] + "!"))).RigRefs.RigManager.transform;
            Vector3 away = Local.transform.position - target.position;
            // The rig lands 3.5 to 10.1 away, on the side opposite where the target faces, and
            // looks back at the target.
            Assert.InRange(away.magnitude, 3.5f, 10.1f);
            Assert.True(Vector3.Dot(away.normalized, target.forward) < -0.2f);
            Assert.True(Vector3.Dot(Local.transform.forward, (-away).normalized) > 0.99f);
        }

        [Fact]
        public void Job04_TeleportStandsUpFromFakeCorpseFirst()
        {
            Run("key F10");
            Assert.True(Local.physicsRig.IsRagdoll);
            Run("press Monster Shapeshift > Open / Refresh Player List", "press TP Behind: Jonas");
            Assert.False(Local.physicsRig.IsRagdoll);
            var lines = Host.Lines.ToList();
            // Standing up must be logged before the teleport.
            Assert.True(lines.IndexOf("ragdoll: Rig Mara off") < lines.FindIndex(l => l.StartsWith("teleport: Rig Mara")));
        }

        [Fact]
        public void Job05_FakeCorpseRagdollsThenStandsUp()
        {
            // F10 switches fake corpse on, and the menu entry below switches it back off.
            Run("key F10");
            Assert.True(Local.physicsRig.IsRagdoll);
            Assert.Equal("toast: Fake Corpse | Playing dead...", Host.Lines.Last());
            Run("press Monster Shapeshift > Fake Corpse (Play Dead Toggle)");
            Assert.False(Local.physicsRig.IsRagdoll);
            Assert.Equal("toast: Fake Corpse | Stood back up!", Host.Lines.Last());
        }

        [Fact]
        public void Job06_RevertBurstsBloodSoundPropsAndRestoresMonster()
        {
            // Reverting without a disguise is refused.
            Run("press Monster Shapeshift > Revert to Monster Now");
            Assert.Equal("toast: Shapeshift | Not disguised.", Host.Lines.Last());
            Copy("Priya");
            // Clearing the log keeps the Copy step's lines out of the counts below.
            Host.Lines.Clear();
            Run("press Monster Shapeshift > Revert to Monster Now");
            Assert.Equal(1, Count("ShapeshiftBlood"));
            Assert.Equal(1, Count("ShapeshiftAura"));
            // Globs always number 18, while decals vary between 12 and 28.
            Assert.Equal(18, Count("ShapeshiftGlob"));
            Assert.InRange(Count("ShapeshiftDecal"), 12, 28);
            Assert.Single(Said("sound: Shapeshift_Gore"));
            Assert.Equal(1, Read(Assert.Single(Said("relay: "))).EventType);
            // Two skulls and five blood packs make up the seven props that are despawned later.
            Assert.Equal(2, Said("spawn: Skeleton Skull").Length);
            Assert.Equal(5, Said("spawn: Blood Pack").Length);
            // With the default settings, nothing stays equipped as the monster.
            Assert.Empty(Equipped);
            Assert.Equal("Mara", LocalPlayer.Metadata.Nickname.GetValue());
            Assert.Equal("Flesh Horror", Local.AvatarCrate.Title);
            Assert.Equal("toast: Monster Revealed! | Exploded out of Priya!", Host.Lines.Last());
            // One prop is gone after 4s and the other six by 6.1s.
            Run("wait 4");
            Assert.Single(Said("despawn: "));
            Run("wait 2.1");
            Assert.Equal(7, Said("despawn: ").Length);
            Assert.Equal(0, Count("Skeleton Skull") + Count("Blood Pack"));
        }

        [Fact]
        public void Job07_LastSecondsBeatFasterDripAndTwitchThenTimerBursts()
        {
            // Quick Horror gives a 15s fixed disguise.
            Run("press Monster Shapeshift > Config Settings > Preset: Quick Horror (15s)");
            Copy("Jonas");
            var head = Local.avatar.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head);
            var rest = head.localRotation;
            var beats = new System.Collections.Generic.List<float>();
            int seen = 0;
            float t0 = Time.unscaledTime;
            // The loop counts 60 frames per second, so it steps 14.5s and samples the head and the
            // heartbeat log every frame.
            for (int f = 0; f < 60 * 14.5f; f++)
            {
                Host.Frame();
                // At 11s the head has not started twitching yet.
                if (f == 60 * 11) Assert.Equal(rest, head.localRotation);
                int n = Said("sound: Shapeshift_HB").Length;
                if (n > seen) { beats.Add(Time.unscaledTime); seen = n; }
            }
            // The first beat comes 6.2s before the end, at 8.8s, and is checked to one decimal.
            Assert.Equal(15f - 6.2f, beats[0] - t0, 1);
            Assert.True(beats.Count >= 8);
            var gaps = beats.Zip(beats.Skip(1), (a, b) => b - a).ToList();
            // Gaps never grow, and the last one is at least 0.3s shorter than the first, so the
            // beats speed up.
            Assert.Equal(gaps.OrderByDescending(g => g), gaps);
            Assert.True(gaps.Last() < gaps.First() - 0.3f);
            // Drips relay with type byte 02 and also leave Quads locally.
            Assert.True(Said("relay: 02").Length >= 6);
            Assert.True(Count("Quad") >= 6);
            Assert.NotEqual(rest, head.localRotation);
            // By 15.1s the timer has fired the reveal.
            Run("wait 0.6");
            Assert.Single(Said("toast: Monster Revealed! | Exploded out of Jonas!"));
        }

        [Fact]
        public void Job08_AutoLoopShiftsAgainAfterDelay()
        {
            // With the loop on and a 5s delay, there is no second shift 4.9s after the revert, and
            // there is one by 5.1s.
            Run("set Monster Shapeshift > Config Settings > Auto-Shapeshift Loop true", "set Auto-Loop Delay (sec) 5");
            Copy("Jonas");
            Run("press Monster Shapeshift > Revert to Monster Now", "wait 4.9");
            Assert.Single(Said("toast: Identity Stolen!"));
            Run("wait 0.2");
            Assert.Equal(2, Said("toast: Identity Stolen!").Length);
        }

        [Fact]
        public void Job09_StatusTellsCopiedNameAndTimeLeft()
        {
            Run("press Monster Shapeshift > Config Settings > Preset: Quick Horror (15s)");
            Copy("Jonas");
            Run("wait 5", "press Monster Shapeshift > Check Current Status");
            // 15s minus the 5s waited leaves 10.0s, shown with one decimal.
            Assert.Equal("toast: Status | Copied: Jonas (10.0s)", Host.Lines.Last());
        }

        [Fact]
        public void Job10_LocalBloodTestBurstsAtPlayer()
        {
            Run("press Monster Shapeshift > Test Blood + Gore Sound (Local)");
            Assert.Equal(1, Count("ShapeshiftBlood"));
            // The local test places its sound at the local rig, spawns the same seven props as a
            // revert, and relays nothing.
            Assert.Equal("sound: Shapeshift_Gore 1.85s vol 1.00 at (0.00, 1.20, 0.00)", Assert.Single(Said("sound: ")));
            Assert.Equal(7, Said("spawn: ").Length);
            Assert.Empty(Said("relay: "));
        }

        [Fact]
        public void Job16_PresetsRebuildPageAndPanicResetEndsDisguiseWithoutBurst()
        {
            Run("press Monster Shapeshift > Config Settings > Preset: Quick Horror (15s)");
            // The preset rewrites the Config page's values and saves them.
            Assert.Equal(false, Host.Find("Monster Shapeshift > Config Settings > Random Disguise Time").Value);
            Assert.Equal(15f, Host.Find("Monster Shapeshift > Config Settings > Fixed Disguise Time (sec)").Value);
            Assert.Contains("RandomTime = false", Prefs);
            Copy("Jonas");
            Assert.Contains("(15s)", Host.Lines.Last());
            Host.Lines.Clear();
            // Panic reset ends the disguise silently: no relay, no sound, and no reveal even after
            // the 15s timer would have run out.
            Run("press Monster Shapeshift > Config Settings > Panic Reset All (Clean State)");
            Assert.Equal("toast: Reset | Clean monster state restored!", Host.Lines.Last());
            Assert.Empty(Said("relay: "));
            Assert.Empty(Said("sound: "));
            Assert.Equal("Flesh Horror", Local.AvatarCrate.Title);
            Assert.Equal("Mara", LocalPlayer.Metadata.Nickname.GetValue());
            Run("wait 16");
            Assert.Empty(Said("toast: Monster Revealed!"));
        }

        [Fact]
        public void Job16_HotkeysAndPopupsFollowTheirSettings()
        {
            // With hotkeys off, F10 does nothing, while the menu entry still works.
            Run("set Monster Shapeshift > Config Settings > PC Hotkeys (F7-F10) false", "key F10");
            Assert.False(Local.physicsRig.IsRagdoll);
            // Quiet popups suppress every toast.
            Run("set Quiet Popups (Hide Notifications) true", "press Monster Shapeshift > Fake Corpse (Play Dead Toggle)");
            Assert.True(Local.physicsRig.IsRagdoll);
            Assert.Empty(Said("toast: "));
            Run("press Monster Shapeshift > Test Blood + Gore Sound (Local)");
            Assert.True(Count("ShapeshiftDecal") > 0);
            // Clearing blood removes decals and globs together.
            Run("press Monster Shapeshift > Config Settings > Clear Active Blood Now");
            Assert.Equal(0, Count("ShapeshiftDecal") + Count("ShapeshiftGlob"));
        }

        [Fact]
        public void Job19_SceneUnloadClearsDisguiseBotRemotesNicknameAndBlood()
        {
            Copy("Jonas");
            // Sets up a local disguise, a test bot, a 30s remote disguise from player 2 and local
            // blood, then unloads the scene.
            Run("press Monster Shapeshift > Test Bot (Local Solo) > Spawn Test Bot (Nametag + Anim)",
                "recv 2 " + Hex(new ShapeshiftEventData { EventType = 0, Flags = 16, Duration = 30f, MonsterBarcode = "Lobby.FleshHorror" }),
                "press Monster Shapeshift > Test Blood + Gore Sound (Local)", "unload");
            Assert.Equal("Mara", LocalPlayer.Metadata.Nickname.GetValue());
            Assert.Equal("Flesh Horror", Local.AvatarCrate.Title);
            Assert.Empty(Equipped);
            // The active local disguise ends with a burst relayed to others.
            Assert.Equal(1, Read(Said("relay: ").Last()).EventType);
            Assert.Equal(0, Count("ShapeshiftTestBot") + Count("ShapeshiftDecal") + Count("ShapeshiftGlob"));
            Run("look");
            // Player 2's remote disguise is undone as well.
            Assert.Contains("player 2 Priya: Heavy | crown shown", Host.Lines);
            // Status reports no bot. Over the next 31s, past the remote's 30s, the only reveal
            // ever toasted is the one from unloading.
            Run("press Monster Shapeshift > Check Current Status", "wait 31");
            Assert.Equal("toast: Status | Sync: ON | Bot: None", Assert.Single(Said("toast: Status")));
            Assert.Single(Said("toast: Monster Revealed!"));
        }
    }
}
