// Stand-in for UnityEngine, the game engine that hosts the mod. Plain C#: the maths is computed for real,
// objects live in one simple scene, physics is axis-aligned boxes from position and scale, and sounds,
// particles and textures only keep what they are given so that it can be observed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StandIn;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() { this = normalized; }
        internal float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z); var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static Quaternion AngleAxis(float deg, Vector3 axis)
        {
            axis = axis.normalized; float h = deg * Mathf.Deg2Rad * 0.5f, s = Mathf.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(h));
        }
        // Unity's order: z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized; if (f.sqrMagnitude < 1e-6f) return identity;
            Vector3 r = Vector3.Cross(up, f).normalized; if (r.sqrMagnitude < 1e-6f) r = Vector3.right;
            Vector3 u = Vector3.Cross(f, r);
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z, tr = m00 + m11 + m22, s;
            if (tr > 0f) { s = Mathf.Sqrt(tr + 1f) * 2f; return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            if (m00 > m11 && m00 > m22) { s = Mathf.Sqrt(1f + m00 - m11 - m22) * 2f; return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            if (m11 > m22) { s = Mathf.Sqrt(1f + m11 - m00 - m22) * 2f; return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            s = Mathf.Sqrt(1f + m22 - m00 - m11) * 2f; return new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Exp(float v) => (float)Math.Exp(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Pow(float v, float p) => (float)Math.Pow(v, p);
        public static float Round(float v) => (float)Math.Round(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
    }

    public static class Random
    {
        private static readonly System.Random _r = new System.Random();
        public static float value => (float)_r.NextDouble();
        public static float Range(float min, float max) => min + (float)_r.NextDouble() * (max - min);
        public static int Range(int min, int max) => max > min ? _r.Next(min, max) : min;
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector3 onUnitSphere { get { Vector3 v; do v = insideUnitSphere; while (v.sqrMagnitude < 1e-4f); return v.normalized; } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) => $"{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}";
        private static int B(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
    }

    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum KeyCode { F7 = 288, F8 = 289, F9 = 290, F10 = 291 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum HumanBodyBones { Hips, Spine, Chest, UpperChest, Neck, Head, LeftUpperArm, LeftLowerArm, RightUpperArm, RightLowerArm }

    /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
    public class Object
    {
        private string _name = "";
        internal bool destroyed;
        private static readonly List<(float at, Object obj)> _due = new List<(float, Object)>();
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null) return;
            // A zero delay destroys the object at once in this stub, so it compares equal to null
            // right after the call. Unity defers even that destruction to the end of the current
            // frame.
            if (t <= 0f) obj.Kill(); else _due.Add((Time.unscaledTime + t, obj));
        }
        /// <summary>Applies the delayed destroys that are due; the host's frame loop calls it.</summary>
        internal static void RunDue()
        {
            var now = _due.Where(d => d.at <= Time.unscaledTime).ToList();
            _due.RemoveAll(now.Contains);
            foreach (var d in now) d.obj.Kill();
        }
        internal virtual void Kill() { destroyed = true; }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only a GameObject can be cloned here, and passing a component throws
            // InvalidCastException. Unity clones the component's whole GameObject and returns the
            // matching component.
            var go = ((GameObject)(Object)original).Clone(null);
            go.name = original.name + "(Clone)"; go.transform.position = position; go.transform.rotation = rotation;
            return (T)(Object)go;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> comps = new List<Component>();
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = new Transform { gameObject = this }; comps.Add(transform); All.Add(this); }
        public void SetActive(bool value) { activeSelf = value; }
        public T AddComponent<T>() where T : Component, new() { var c = new T { gameObject = this }; comps.Add(c); c.Added(); return c; }
        public T GetComponent<T>() where T : Component => comps.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(list, includeInactive);
            return list.ToArray();
        }
        private void Collect<T>(List<T> list, bool includeInactive) where T : Component
        {
            list.AddRange(comps.OfType<T>());
            foreach (var c in transform.children) if (includeInactive || c.gameObject.activeSelf) c.gameObject.Collect(list, includeInactive);
        }
        public T GetComponentInParent<T>() where T : Component
        {
            // Inactive objects are searched here too. Unity's GetComponentInParent without
            // includeInactive returns components on active GameObjects only.
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unity gives a primitive a MeshFilter and a shape-specific collider such as
            // BoxCollider or SphereCollider. This stub adds a plain Collider, which Physics below
            // treats as a box for every shape.
            var go = new GameObject(type.ToString()); go.AddComponent<Collider>(); go.AddComponent<MeshRenderer>(); return go;
        }
        /// <summary>Deep copy of this hierarchy with copies of its components.</summary>
        internal GameObject Clone(Transform parent)
        {
            var go = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            go.transform.localPosition = transform.localPosition; go.transform.localRotation = transform.localRotation; go.transform.localScale = transform.localScale;
            go.transform.SetParent(parent, false);
            foreach (var c in comps) if (!(c is Transform)) go.comps.Add(c.CopyFor(go));
            foreach (var ch in transform.children.ToList()) ch.gameObject.Clone(go.transform);
            return go;
        }
        internal override void Kill()
        {
            if (destroyed) return;
            base.Kill();
            foreach (var ch in transform.children.ToList()) ch.gameObject.Kill();
            foreach (var c in comps) c.destroyed = true;
            transform.SetParent(null, false); All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
        internal virtual void Added() { }
        internal Component CopyFor(GameObject go) { var c = (Component)MemberwiseClone(); c.gameObject = go; return c; }
        internal override void Kill() { base.Kill(); gameObject?.comps.Remove(this); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform root => parent == null ? this : parent.root;
        public int childCount => children.Count;
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
        }
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = localRotation * Quaternion.Euler(x, y, z);
            else rotation = Quaternion.Euler(x, y, z) * rotation;
        }
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parent?.children.Remove(this); parent = p; p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }

    /// <summary>An axis-aligned box from its transform's position and scale.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position => transform.position;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    /// <summary>Human when its hierarchy holds a hips bone; bones are found by name, so clones keep working.</summary>
    public class Animator : Behaviour
    {
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;
        /// <summary>
        /// Unity looks bones up through the humanoid avatar and returns null when the Animator is
        /// not human. This stub matches transform names against the enum name, inactive transforms
        /// included.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) =>
            GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone.ToString());
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody;
    }

    public static class LayerMask
    {
        private static readonly string[] _names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Player", null, "Dynamic" };
        /// <summary>
        /// Only the fixed table in _names is known, and any other name gives -1. Unity reads the
        /// layer names set in the project.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(_names, layerName);
    }

    public static class Physics
    {
        /// <summary>
        /// UseGlobal hits triggers here just as Collide does. Unity follows
        /// Physics.queriesHitTriggers for UseGlobal, which is true by default.
        /// </summary>
        private static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q) =>
            GameObject.All.Where(g => g.activeInHierarchy && ((mask >> g.layer) & 1) != 0).SelectMany(g => g.comps.OfType<Collider>())
                .Where(c => c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)).ToList();

        private static void Box(Collider c, float grow, out Vector3 min, out Vector3 max)
        {
            // The box ignores the transform's rotation, so a rotated object keeps an axis-aligned
            // box, while a Unity collider turns with its transform. Negative scale is made
            // positive, so a mirrored object keeps the same box.
            Vector3 s = c.transform.lossyScale, h = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)) * 0.5f + Vector3.one * grow;
            min = c.transform.position - h; max = c.transform.position + h;
        }

        /// <summary>Slab test; a ray that starts inside the box does not hit it.</summary>
        private static bool Ray(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float dist, out Vector3 n)
        {
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity; dist = 0f; n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                var axis = i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float a = (min[i] - o[i]) / d[i], b = (max[i] - o[i]) / d[i], sign = -1f;
                if (a > b) { (a, b) = (b, a); sign = 1f; }
                if (a > t0) { t0 = a; n = axis * sign; }
                t1 = Math.Min(t1, b);
            }
            if (t0 > t1 || t0 < 0f) return false;
            dist = t0; return true;
        }

        private static RaycastHit Hit(Collider c, Vector3 point, Vector3 normal, float dist) =>
            new RaycastHit { point = point, normal = normal, distance = dist, collider = c, rigidbody = c.GetComponentInParent<Rigidbody>() };

        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>(); Vector3 d = direction.normalized;
            foreach (var c in Live(layerMask, q))
            {
                Box(c, 0f, out var min, out var max);
                if (Ray(origin, d, min, max, out float t, out var n) && t <= maxDistance) hits.Add(Hit(c, origin + d * t, n, t));
            }
            return new Il2CppStructArray<RaycastHit>(hits.ToArray());
        }

        /// <summary>The sphere is swept as a ray against each box grown by the radius.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default(RaycastHit); bool any = false; Vector3 d = direction.normalized;
            foreach (var c in Live(layerMask, q))
            {
                Box(c, radius, out var min, out var max);
                if (Ray(origin, d, min, max, out float t, out var n) && t <= maxDistance && (!any || t < hitInfo.distance))
                { hitInfo = Hit(c, origin + d * t - n * radius, n, t); any = true; }
            }
            return any;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q)
        {
            foreach (var c in Live(layerMask, q))
            {
                Box(c, 0f, out var min, out var max);
                // The capsule is tested only at 17 points along its axis. A thin box lying between
                // two samples, farther than radius from both, is missed, whereas Unity tests the
                // whole capsule. For a capsule 3.2 long, the samples are 0.2 apart.
                for (int i = 0; i <= 16; i++)
                {
                    Vector3 p = start + (end - start) * (i / 16f);
                    var near = new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
                    if ((p - near).sqrMagnitude <= radius * radius) return true;
                }
            }
            return false;
        }
    }

    /// <summary>The simulated clock; the host's frame loop moves it.</summary>
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Resources
    {
        /// <summary>
        /// Only components of live GameObjects are returned, so asking for GameObject, Material,
        /// Texture or AudioClip yields an empty array. Unity returns every loaded object of the
        /// requested type, including these.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => GameObject.All.SelectMany(g => g.comps).OfType<T>().ToArray();
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _px;
        private readonly int _w, _h;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { _w = width; _h = height; _px = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < _w && y < _h) _px[y * _w + x] = c; }
        /// <summary>
        /// Unity uploads the pixels to the GPU in Apply, but this stub only keeps them in _px.
        /// </summary>
        public void Apply() { }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, string[]> _known = new Dictionary<string, string[]>
        {
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseMap", "_BaseColor", "_Smoothness" },
        };
        internal string[] props;
        /// <summary>
        /// Only the two names in _known are found. Any other shader name gives null here, even
        /// where the engine would find that shader.
        /// </summary>
        public static Shader Find(string name) => _known.TryGetValue(name, out var p) ? new Shader { name = name, props = p } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public bool HasProperty(string n) => Array.IndexOf(shader.props, n) >= 0;
        public void SetFloat(string n, float v) { _floats[n] = v; }
    }

    /// <summary>Emits nothing visible; it counts what it was asked to emit.</summary>
    public class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public CollisionModule collision { get; } = new CollisionModule();
        public int particleCount { get; private set; }
        /// <summary>
        /// Here particleCount only ever grows, because emitted particles never age or die, whatever
        /// lifetime the modules set. In Unity the count falls as particles expire.
        /// </summary>
        public void Emit(int count) { particleCount += count; }
        internal override void Added() { gameObject.AddComponent<ParticleSystemRenderer>(); }

        public class MainModule
        {
            public bool loop = true; public float duration = 5f; public int maxParticles = 1000;
            public MinMaxCurve startLifetime, startSpeed, startSize, gravityModifier;
            public ParticleSystemSimulationSpace simulationSpace; public MinMaxGradient startColor;
        }
        public class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime; }
        public class ShapeModule { public ParticleSystemShapeType shapeType; public float radius = 1f; }
        public class CollisionModule { public bool enabled; public ParticleSystemCollisionType type; public float dampen, bounce, radiusScale = 1f; public int collidesWith = -1; }
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }
    }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels)); return true; }
        public bool GetData(float[] data, int offsetSamples) { Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels)); return true; }
    }

    /// <summary>Plays nothing; each Play is told to the host with clip, length, volume and place.</summary>
    public class AudioSource : Behaviour
    {
        private float _volume = 1f;
        public AudioClip clip { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public void Play() => Host.Log(string.Format(CultureInfo.InvariantCulture, "sound: {0} {1:0.00}s vol {2:0.00} at {3}", clip?.name, clip?.length ?? 0f, volume, transform.position));
    }
}

namespace UnityEngine.Rendering { internal static class RenderingNamespace { } }

namespace TMPro
{
    /// <summary>The text of a player's nametag.</summary>
    public class TextMeshPro : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
        public string text { get; set; }
    }
}
