/*
 * Connects the shapeshift mod to LabFusion networking. The module registers one message handler.
 * ShapeshiftEventData carries an event's fields over the network. The handler reads that payload
 * from each incoming message and passes it, with the sender's small ID, to
 * ShapeshiftMod.HandleRemoteFusionEvent. Messages of this type are only routed once the module has
 * been registered.
 */
using System;
using UnityEngine;
using MelonLoader;
using BoneLib;
using BoneLib.Notifications;
using LabFusion;
using LabFusion.SDK.Modules;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.RPC;
using LabFusion.Player;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.VFX;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;

[assembly: MelonInfo(typeof(MonsterShapeshift.ShapeshiftMod), "MonsterShapeshift", "2.6.0", "Ralrovel")]

namespace MonsterShapeshift
{
    // ─────────────────────────────────────────────────────────────────
    //  FUSION MODULE REGISTRATION
    //  Registers MonsterShapeshift as a LabFusion module together with
    //  its event message handler.
    // ─────────────────────────────────────────────────────────────────
    public class ShapeshiftFusionModule : Module
    {
        public override string Name => "MonsterShapeshift";
        public override string Author => "Ralrovel";
        public override Version Version => new Version(2, 6, 0);
        public override ConsoleColor Color => ConsoleColor.DarkRed;
        /// <summary>
        /// Registering the handler here ties ShapeshiftEventMessage to the module's lifetime.
        /// </summary>
        protected override void OnModuleRegistered() { ModuleMessageManager.RegisterHandler<ShapeshiftEventMessage>(); }
        protected override void OnModuleUnregistered() { }
    }

    public class ShapeshiftEventData : INetSerializable
    {
        public byte EventType;
        public byte InsaneVictimSmallId  = 255;
        public float PosX, PosY, PosZ;
        public byte   Flags;
        public float  Duration;
        public float  TwitchSeconds;
        public string DisguiseBarcode = "";
        public string MonsterBarcode  = "";
        /// <summary>
        /// Returns no fixed size, since the two barcode strings vary in length.
        /// </summary>
        public int?   GetSize() { return null; }
        /// <summary>
        /// Reading and writing share this sequence, so the order here is the wire format. Flags
        /// comes after TwitchSeconds, not where it is declared, and both ends must use the same
        /// order.
        /// </summary>
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref EventType);
            s.SerializeValue(ref InsaneVictimSmallId);
            s.SerializeValue(ref PosX);
            s.SerializeValue(ref PosY);
            s.SerializeValue(ref PosZ);
            s.SerializeValue(ref Duration);
            s.SerializeValue(ref TwitchSeconds);
            s.SerializeValue(ref Flags);
            s.SerializeValue(ref DisguiseBarcode);
            s.SerializeValue(ref MonsterBarcode);
        }
    }

    public class ShapeshiftEventMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage r)
        {
            // Messages with no sender, or that came from the local player, are dropped. Only other
            // players' events reach the mod.
            if (!r.Sender.HasValue || r.Sender.Value == PlayerIDManager.LocalSmallID) return;
            var data = r.ReadData<ShapeshiftEventData>();
            if (data == null) return;
            ShapeshiftMod.HandleRemoteFusionEvent(r.Sender.Value, data);
        }
    }
}
