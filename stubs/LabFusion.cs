// Stand-in for LabFusion, the multiplayer library: the lobby's players and their metadata, module
// registration, module messages (relayed messages are serialized to bytes that the host prints as hex and
// can hand back as received), networked spawning of crates and point-shop items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using StandIn;
using UnityEngine;

namespace LabFusion { internal static class FusionNamespace { } }

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref byte value);
        void SerializeValue(ref float value);
        void SerializeValue(ref string value);
    }

    /// <summary>Writes values in call order, or reads them back in the same order. Little-endian; strings are length-prefixed UTF-8.</summary>
    public sealed class NetSerializer : INetSerializer
    {
        private readonly MemoryStream _stream;
        private readonly BinaryWriter _writer;
        private readonly BinaryReader _reader;
        public NetSerializer() { _stream = new MemoryStream(); _writer = new BinaryWriter(_stream); }
        public NetSerializer(byte[] data) { _stream = new MemoryStream(data); _reader = new BinaryReader(_stream); }
        public bool IsReader => _reader != null;
        public byte[] ToArray() => _stream.ToArray();
        public void SerializeValue(ref byte value) { if (IsReader) value = _reader.ReadByte(); else _writer.Write(value); }
        public void SerializeValue(ref float value) { if (IsReader) value = _reader.ReadSingle(); else _writer.Write(value); }
        public void SerializeValue(ref string value) { if (IsReader) value = _reader.ReadString(); else _writer.Write(value ?? ""); }
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; internal set; }
    }

    public class MessageRoute
    {
        internal MessageRoute() { }
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new MessageRoute();
    }

    public static class MessageRelay
    {
        /// <summary>Serializes the data and tells the host the bytes as one hex line.</summary>
        public static void RelayModule<THandler, TData>(TData data, MessageRoute route) where THandler : ModuleMessageHandler where TData : INetSerializable
        {
            var writer = new NetSerializer();
            data.Serialize(writer);
            Host.Log("relay: " + Convert.ToHexString(writer.ToArray()));
        }
    }

    public class ReceivedMessage
    {
        private readonly byte[] _bytes;
        public byte? Sender { get; }
        internal ReceivedMessage(byte? sender, byte[] bytes) { Sender = sender; _bytes = bytes; }
        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetSerializer(_bytes));
            return data;
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }
        public abstract ConsoleColor Color { get; }
        protected internal abstract void OnModuleRegistered();
        protected internal abstract void OnModuleUnregistered();
    }

    public static class ModuleManager
    {
        internal static readonly List<Module> Modules = new List<Module>();
        public static void RegisterModule<T>() where T : Module, new()
        {
            var module = new T();
            Modules.Add(module);
            module.OnModuleRegistered();
        }
    }

    public abstract class ModuleMessageHandler
    {
        protected internal abstract void OnHandleMessage(LabFusion.Network.ReceivedMessage received);
    }

    public static class ModuleMessageManager
    {
        internal static readonly List<ModuleMessageHandler> Handlers = new List<ModuleMessageHandler>();
        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers.Add(new T());
        /// <summary>Hands bytes from a lobby player to the registered handlers.</summary>
        internal static void Receive(byte sender, byte[] bytes)
        {
            foreach (var h in Handlers) h.OnHandleMessage(new LabFusion.Network.ReceivedMessage(sender, bytes));
        }
    }
}

namespace LabFusion.Player
{
    public class NetworkMetadata
    {
        public Dictionary<string, string> LocalDictionary { get; } = new Dictionary<string, string>();
    }

    public class MetadataVariable
    {
        private readonly NetworkMetadata _owner;
        public string Key { get; }
        internal MetadataVariable(string key, NetworkMetadata owner) { Key = key; _owner = owner; }
        public string GetValue() => _owner.LocalDictionary.TryGetValue(Key, out var v) ? v : null;
        public string GetValueOrEmpty() => GetValue() ?? "";
        /// <summary>
        /// Setting a value here only writes the local dictionary and logs it, whereas LabFusion
        /// also shares the player's metadata with the lobby.
        /// </summary>
        public void SetValue(string value) { _owner.LocalDictionary[Key] = value; Host.Log($"{Key.ToLowerInvariant()}: {value}"); }
    }

    public class PlayerMetadata
    {
        public NetworkMetadata Metadata { get; } = new NetworkMetadata();
        public MetadataVariable Nickname { get; }
        public MetadataVariable Username { get; }
        internal PlayerMetadata() { Nickname = new MetadataVariable("Nickname", Metadata); Username = new MetadataVariable("Username", Metadata); }
    }

    public class PlayerID
    {
        public byte SmallID { get; internal set; }
        public PlayerMetadata Metadata { get; } = new PlayerMetadata();
    }

    public static class PlayerIDManager
    {
        public static PlayerID LocalID { get; internal set; }
        public static byte LocalSmallID => LocalID?.SmallID ?? 0;
    }

    public static class LocalPlayer
    {
        public static PlayerMetadata Metadata => PlayerIDManager.LocalID?.Metadata;
    }

    public static class LocalAvatar
    {
        public static void SwapAvatarCrate(string barcode) => BoneLib.Player.RigManager.SwapAvatarCrate(new Barcode(barcode), true, null);
    }
}

namespace LabFusion.Entities
{
    public class NetworkEntity : MonoBehaviour
    {
        public ushort ID { get; internal set; }
        public bool IsOwner { get; internal set; }
    }

    public class RigRefs
    {
        public RigManager RigManager { get; internal set; }
    }

    public class NetworkPlayer
    {
        public static List<NetworkPlayer> Players { get; } = new List<NetworkPlayer>();
        public PlayerID PlayerID { get; internal set; }
        public RigRefs RigRefs { get; internal set; }
        public bool HasRig => RigRefs?.RigManager != null;
        public NetworkEntity NetworkEntity { get; internal set; }
        public GameObject Nametag { get; internal set; }
    }

    public static class NetworkPlayerManager
    {
        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player)
        {
            player = NetworkPlayer.Players.FirstOrDefault(p => p.PlayerID.SmallID == smallId);
            return player != null;
        }
    }
}

namespace LabFusion.RPC
{
    public static class NetworkAssetSpawner
    {
        private static ushort _nextId = 1000;

        public class SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public Action<SpawnCallbackInfo> SpawnCallback;
        }

        public class SpawnCallbackInfo { public GameObject Spawned; }

        public class DespawnRequestInfo
        {
            public ushort EntityID;
            public bool DespawnEffect;
        }

        /// <summary>Creates the crate's object, with a rigidbody and a network entity, where asked.</summary>
        public static void Spawn(SpawnRequestInfo info)
        {
            SpawnableCrate crate = null;
            if (!AssetWarehouse.Instance.TryGetCrate(info.Spawnable?.crateRef?.Barcode, ref crate)) return;
            var go = new GameObject(crate.Title);
            go.transform.position = info.Position; go.transform.rotation = info.Rotation;
            go.AddComponent<Rigidbody>();
            var entity = go.AddComponent<NetworkEntity>(); entity.ID = _nextId++; entity.IsOwner = true;
            Host.Log($"spawn: {crate.Title} at {info.Position}{(info.SpawnEffect ? " with effect" : "")}");
            info.SpawnCallback?.Invoke(new SpawnCallbackInfo { Spawned = go });
        }

        public static void Despawn(DespawnRequestInfo info)
        {
            // DespawnEffect is ignored here, and the object is destroyed locally without telling
            // other players, as LabFusion would.
            var entity = Resources.FindObjectsOfTypeAll<NetworkEntity>().FirstOrDefault(e => e.ID == info.EntityID);
            if (entity == null) return;
            Host.Log("despawn: " + entity.name);
            UnityEngine.Object.Destroy(entity.gameObject);
        }
    }
}

namespace LabFusion.SDK.Points
{
    public class PointItem
    {
        public string Barcode { get; }
        public bool IsEquipped { get; private set; }
        internal PointItem(string barcode, bool equipped) { Barcode = barcode; IsEquipped = equipped; }
        public void SetEquipped(bool equipped) => IsEquipped = equipped;
    }

    public static class PointItemManager
    {
        public static List<PointItem> LoadedItems { get; } = new List<PointItem>();
    }
}
