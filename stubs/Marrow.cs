// Stand-in for the game's Marrow library (rigs, avatars, crates, the asset warehouse, pools, controllers)
// and for Il2CppInterop. A rig's avatar is a copy of its crate's humanoid prefab; the physics rig only
// records whether it is ragdolled; controllers report the buttons that the host holds down.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow.Warehouse;
using StandIn;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public Avatar avatar;
        public AvatarCrate AvatarCrate { get; private set; }

        /// <summary>
        /// This stub only moves and turns the root transform and ignores zeroVelocity, whereas
        /// Marrow also moves the physics rig.
        /// </summary>
        public void Teleport(Vector3 position, Vector3 forward, bool zeroVelocity = true)
        {
            transform.position = position; transform.rotation = Quaternion.LookRotation(forward);
            Host.Log($"teleport: {name} to {position} facing {forward}");
        }

        /// <summary>Puts on the warehouse's avatar crate of that barcode.</summary>
        public void SwapAvatarCrate(Barcode barcode, bool useCache = false, Action<bool> callback = null)
        {
            AvatarCrate crate = null;
            if (!AssetWarehouse.Instance.TryGetCrate(barcode, ref crate)) { callback?.Invoke(false); return; }
            if (avatar != null) Destroy(avatar.gameObject);
            var go = crate.Prefab.Clone(transform);
            avatar = go.GetComponent<Avatar>(); AvatarCrate = crate;
            Host.Log($"avatar: {name} -> {crate.Title}");
            callback?.Invoke(true);
        }
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_head;
        public PhysTorso torso;
        public GameObject feet;
        public bool IsRagdoll { get; private set; }
        public void RagdollRig() { IsRagdoll = true; Host.Log($"ragdoll: {transform.root.name} on"); }
        public void UnRagdollRig() { IsRagdoll = false; Host.Log($"ragdoll: {transform.root.name} off"); }
    }

    public class PhysTorso : MonoBehaviour { public Rigidbody rbChest; }
    public class Avatar : MonoBehaviour { }

    /// <summary>Buttons 0 (A, or X on the left), 1 (B, or Y) and 2 (thumbstick click).</summary>
    public class BaseController : MonoBehaviour
    {
        private readonly bool[] _held = new bool[3], _down = new bool[3];
        internal void Hold(int button, bool held) { _down[button] = held && !_held[button]; _held[button] = held; }
        internal void EndFrame() => Array.Clear(_down, 0, 3);
        public bool GetAButtonDown() => _down[0];
        public bool GetAButton() => _held[0];
        public bool GetBButtonDown() => _down[1];
        public bool GetBButton() => _held[1];
        public bool GetThumbStickDown() => _down[2];
        public bool GetThumbStick() => _held[2];
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public string ID { get; }
        public Barcode(string id) { ID = id; }
    }

    public class Crate
    {
        public string Title { get; internal set; }
        public Barcode Barcode { get; internal set; }
    }

    public class AvatarCrate : Crate { internal GameObject Prefab; }
    public class SpawnableCrate : Crate { }

    public class SpawnableCrateReference
    {
        public Barcode Barcode { get; }
        public SpawnableCrateReference(string barcode) { Barcode = new Barcode(barcode); }
    }

    public class AssetWarehouse
    {
        internal readonly List<Crate> Crates = new List<Crate>();
        public static AssetWarehouse Instance { get; internal set; } = new AssetWarehouse();
        public List<T> GetCrates<T>(object filter = null) where T : Crate => Crates.OfType<T>().ToList();
        public bool TryGetCrate<T>(Barcode barcode, ref T crate) where T : Crate
        {
            crate = Crates.OfType<T>().FirstOrDefault(c => c.Barcode.ID == barcode?.ID);
            return crate != null;
        }
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class Spawnable { public SpawnableCrateReference crateRef; }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        /// <summary>
        /// Despawning here destroys the object, whereas Marrow's pool keeps it for reuse.
        /// </summary>
        public void Despawn() { Host.Log("despawn: " + name); Destroy(gameObject); }
    }
}

namespace Il2CppSLZ.Marrow.Audio { internal static class AudioNamespace { } }
namespace Il2CppSLZ.Marrow.VFX { internal static class VfxNamespace { } }

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T>
    {
        private readonly T[] _items;
        public Il2CppStructArray(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
    }
}

namespace Il2CppInterop.Runtime { internal static class RuntimeNamespace { } }
namespace Il2CppInterop.Runtime.Runtime { internal static class RuntimeRuntimeNamespace { } }
namespace Il2CppInterop.Runtime.Injection { internal static class InjectionNamespace { } }
