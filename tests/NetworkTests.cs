/*
 * Feeds remote shapeshift events to this client with recv, as if another player index sent them,
 * and checks what this client shows: avatars, crowns, sounds, blood and head motion. Event builds
 * a message with a fixed position and fixed barcodes, and Hex serializes it. One test instead
 * captures the mod's own relay and replays it on a host restarted as the victim. Player 0 is the
 * local player unless Start says otherwise.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace MonsterShapeshift.Tests
{
    public class NetworkTests : HostTest
    {
        /// <summary>
        /// A victim of 255 is used wherever no player should be picked.
        /// </summary>
        private static ShapeshiftEventData Event(byte type, byte flags, byte victim = 255) => new ShapeshiftEventData
        {
            EventType = type, InsaneVictimSmallId = victim, PosX = 1f, PosY = 2f, PosZ = 3f, Flags = flags,
            Duration = 10f, TwitchSeconds = 3f, DisguiseBarcode = "Lobby.Ford", MonsterBarcode = "Lobby.FleshHorror",
        };

        /// <summary>
        /// This is the head bone of player 2's avatar, used to see whether a remote twitch reaches
        /// that rig.
        /// </summary>
        private static Transform PriyaHead => Host.Player(2).RigRefs.RigManager.avatar.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head);

        [Fact]
        public void Job17_RemoteStartBurstAndDripPlayOnThisClient()
        {
            // Player 2 starts a disguise with this client, index 0, as the victim, so this client
            // is the one shown the monster.
            Run("recv 2 " + Hex(Event(0, 2 | 4 | 16, victim: 0)), "look");
            Assert.Contains("player 2 Priya: Heavy | crown hidden", Host.Lines);
            // The sound is placed at (6, 1.2, 4), not at the event's position (1, 2, 3).
            Assert.Equal("sound: Shapeshift_Shift 0.68s vol 1.00 at (6.00, 1.20, 4.00)", Assert.Single(Said("sound: ")));
            Run("wait 0.5");
            Assert.Equal("Flesh Horror", Host.Player(2).RigRefs.RigManager.AvatarCrate.Title);
            var rest = PriyaHead.localRotation;
            // With Duration 10 and TwitchSeconds 3, the head is still at 6.9s and has moved by
            // 7.9s, which brackets the 7s mark.
            Run("wait 6.4");
            Assert.Equal(rest, PriyaHead.localRotation);
            Run("wait 1");
            Assert.NotEqual(rest, PriyaHead.localRotation);

            // A burst brings the crown back and adds blood, but no aura, unlike the local revert
            // in ShapeshiftTests.
            Run("recv 2 " + Hex(Event(1, 1 | 2)), "look");
            Assert.Contains("player 2 Priya: Flesh Horror | crown shown", Host.Lines);
            Assert.Equal(1, Count("ShapeshiftBlood"));
            Assert.Equal(0, Count("ShapeshiftAura"));
            Assert.Single(Said("sound: Shapeshift_Gore 1.85s vol 1.00 at (6.00, 1.20, 4.00)"));
            // Event type 2 from any player leaves one Quad, the same object the timer test counts
            // for drips.
            Run("recv 3 " + Hex(Event(2, 0)));
            Assert.Equal(1, Count("Quad"));

            // Flag 16 on its own hides the crown, which comes back between 12.4s and 12.6s after
            // the start.
            Run("recv 2 " + Hex(Event(0, 16)), "wait 12.4", "look");
            Assert.Contains("player 2 Priya: Flesh Horror | crown hidden", Host.Lines);
            Run("wait 0.2", "look");
            Assert.Equal("player 2 Priya: Flesh Horror | crown shown", Host.Lines.Last(l => l.StartsWith("player 2")));
        }

        [Fact]
        public void RemoteStartWithoutFlagsOrVictimChangesNothingHere()
        {
            // Victim 3 is another player. Without flags, nothing visible may change here even 9.9s
            // in.
            Run("recv 2 " + Hex(Event(0, 0, victim: 3)), "wait 9.9", "look");
            Assert.Contains("player 2 Priya: Heavy | crown shown", Host.Lines);
            Assert.Empty(Said("sound: "));
            Assert.Equal(Quaternion.identity, PriyaHead.localRotation);
        }

        [Fact]
        public void Job18_RelayedEventsFollowTheWireOrderAndReachTheVictim()
        {
            Copy("Jonas");
            // The first seven characters are the 'relay: ' prefix, so hex holds only the payload.
            string relay = Assert.Single(Said("relay: ")), hex = relay.Substring(7);
            var start = Read(relay);
            // In payload bytes, byte 0 is the event type and byte 1 the victim. Bytes 18 to 21
            // hold a float that reads as 3, and byte 22 is 0x1F, with the five low bits set.
            Assert.Equal("00" + start.InsaneVictimSmallId.ToString("X2"), hex.Substring(0, 4));
            Assert.Equal("1F", hex.Substring(44, 2));
            Assert.Equal(3f, System.BitConverter.ToSingle(System.Convert.FromHexString(hex.Substring(36, 8))));
            Assert.Equal(new[] { 0f, 1.2f, 0f }, new[] { start.PosX, start.PosY, start.PosZ });
            Assert.Equal(("Lobby.Ford", "Lobby.FleshHorror"), (start.DisguiseBarcode, start.MonsterBarcode));
            Assert.Equal(Seconds(Host.Lines.Last()), start.Duration);

            // The host reloads with the victim as the local player. It then receives the captured
            // bytes from player 0 and shows the sender as the monster, with the sound at the
            // relayed start position.
            Start(local: start.InsaneVictimSmallId);
            Run("recv 0 " + hex, "wait 0.5");
            Assert.Equal("Flesh Horror", Host.Player(0).RigRefs.RigManager.AvatarCrate.Title);
            Assert.Equal("sound: Shapeshift_Shift 0.68s vol 1.00 at (0.00, 1.20, 0.00)", Assert.Single(Said("sound: ")));
        }

        [Fact]
        public void OwnEchoIsIgnored()
        {
            // An event that claims to come from this client's own index is dropped.
            Run("recv 0 " + Hex(Event(1, 1 | 2)));
            Assert.Empty(Said("sound: "));
            Assert.Equal(0, Count("ShapeshiftBlood"));
        }
    }
}
