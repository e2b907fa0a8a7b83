// Stand-in for the game itself: a small level and lobby built in code, the loader's calls into the mod,
// a frame loop on a simulated clock (60 frames a simulated second) and typed commands that press menu
// elements, keys and controller buttons or hand in messages from lobby players. Each thing the mod does
// that a player would see or hear is told as one line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.SDK.Points;
using MelonLoader;
using TMPro;
using UnityEngine;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MonsterShapeshift.Tests")]

namespace StandIn
{
    public static class Host
    {
        public const float Step = 1f / 60f;
        public static readonly string[] Names = { "Mara", "Jonas", "Priya", "Theo" };
        public static readonly string[] Avatars = { "Flesh Horror", "Ford", "Heavy", "Light" };
        public static readonly string[] Items = { "Lobby.Cosmetic.Horns", "Lobby.Cosmetic.TopHat", "Lobby.Cosmetic.Scarf", "Lobby.Cosmetic.Halo" };
        private static readonly Vector3[] Spots = { new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 10f), new Vector3(6f, 0f, 4f), new Vector3(-6f, 0f, 4f) };
        private static readonly Vector3[] Facing = { Vector3.forward, -Vector3.forward, -Vector3.right, Vector3.right };

        public static readonly List<string> Lines = new List<string>();
        public static Action<string> Echo;
        public static MelonMod Mod { get; private set; }
        public static BaseController Left { get; private set; }
        public static BaseController Right { get; private set; }

        internal static void Log(string line) { Lines.Add(line); Echo?.Invoke(line); }

        private static string Barcode(string title) => "Lobby." + title.Replace(" ", "");

        /// <summary>Builds the level and lobby with the given player as the local one, then loads the mod.</summary>
        public static void Start(Assembly modAssembly, int local = 0)
        {
            Build(local);
            Load(modAssembly);
        }

        /// <summary>Does what the loader does: finds the mod through its MelonInfo attribute, creates it and initializes it.</summary>
        public static void Load(Assembly modAssembly)
        {
            var info = modAssembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException("no MelonInfo attribute in " + modAssembly.GetName().Name);
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Log($"loaded: {info.Name} {info.Version} by {info.Author}");
            // Only OnInitializeMelon is called here, while MelonLoader also calls
            // OnLateInitializeMelon and scene callbacks such as OnSceneWasLoaded, which this host
            // never calls.
            Mod.OnInitializeMelon();
        }

        private static void Build(int local)
        {
            foreach (var go in GameObject.All.ToList()) UnityEngine.Object.Destroy(go);
            Page.Root = new Page("Root", Color.white); Menu.CurrentPage = Page.Root;
            MelonPreferences.Categories.Clear(); ModuleManager.Modules.Clear(); ModuleMessageManager.Handlers.Clear();
            NetworkPlayer.Players.Clear(); NetworkInfo.HasServer = true; Input.down.Clear();
            AssetWarehouse.Instance = new AssetWarehouse();
            PointItemManager.LoadedItems.Clear();
            PointItemManager.LoadedItems.AddRange(Items.Select((b, i) => new PointItem(b, i == local)));

            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
            Box("Wall", new Vector3(0f, 2f, 18.25f), new Vector3(40f, 4f, 0.5f));

            var crates = AssetWarehouse.Instance.Crates;
            foreach (var title in Avatars) crates.Add(new AvatarCrate { Title = title, Barcode = new Barcode(Barcode(title)), Prefab = Humanoid(title) });
            // The first two of each kind are excluded by the mod's bans.
            foreach (var title in new[] { "Skull Key", "Skeleton Skull", "Gore Gun", "Blood Pack", "Beer Bottle", "Wooden Door", "Bone Pile" })
                crates.Add(new SpawnableCrate { Title = title, Barcode = new Barcode(Barcode(title)) });

            for (int i = 0; i < Names.Length; i++)
            {
                var rig = new GameObject("Rig " + Names[i]);
                rig.transform.position = Spots[i]; rig.transform.rotation = Quaternion.LookRotation(Facing[i]);
                var rm = rig.AddComponent<RigManager>();
                var phys = Child(rig, "PhysicsRig", Vector3.zero);
                rm.physicsRig = phys.AddComponent<PhysicsRig>();
                rm.physicsRig.m_head = Child(phys, "Head", new Vector3(0f, 1.6f, 0f)).transform;
                var chest = Child(phys, "Chest", new Vector3(0f, 1.2f, 0f));
                rm.physicsRig.torso = chest.AddComponent<PhysTorso>();
                rm.physicsRig.torso.rbChest = chest.AddComponent<Rigidbody>(); rm.physicsRig.torso.rbChest.isKinematic = true;
                rm.physicsRig.feet = Child(phys, "Feet", Vector3.zero);
                rm.SwapAvatarCrate(new Barcode(Barcode(Avatars[i])));

                var tag = Child(rig, "Nametag", new Vector3(0f, 2.1f, 0f));
                var text = Child(tag, "Text", Vector3.zero).AddComponent<TextMeshPro>();
                text.text = Names[i];
                if (i == 2) { text.color = new Color(1f, 0.5f, 0f); Child(tag, "HostCrown", new Vector3(0f, 0.2f, 0f)); }

                var entity = rig.AddComponent<NetworkEntity>(); entity.ID = (ushort)(i + 1); entity.IsOwner = i == local;
                var id = new PlayerID { SmallID = (byte)i };
                id.Metadata.Metadata.LocalDictionary["Nickname"] = Names[i];
                id.Metadata.Metadata.LocalDictionary["Username"] = Names[i].ToLowerInvariant();
                id.Metadata.Metadata.LocalDictionary["EquippedItems"] = Items[i];
                NetworkPlayer.Players.Add(new NetworkPlayer { PlayerID = id, RigRefs = new RigRefs { RigManager = rm }, NetworkEntity = entity, Nametag = tag });

                if (i == local)
                {
                    PlayerIDManager.LocalID = id;
                    BoneLib.Player.RigManager = rm; BoneLib.Player.Head = rm.physicsRig.m_head;
                    BoneLib.Player.LeftController = Left = Child(rig, "LeftController", new Vector3(-0.3f, 1.2f, 0.3f)).AddComponent<BaseController>();
                    BoneLib.Player.RightController = Right = Child(rig, "RightController", new Vector3(0.3f, 1.2f, 0.3f)).AddComponent<BaseController>();
                }
            }
            Lines.Clear();
        }

        private static GameObject Box(string name, Vector3 center, Vector3 size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name; go.transform.position = center; go.transform.localScale = size;
            return go;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false); go.transform.localPosition = localPosition;
            return go;
        }

        /// <summary>An avatar prefab: an animator over a humanoid bone chain and a skinned mesh.</summary>
        private static GameObject Humanoid(string title)
        {
            var root = new GameObject(title);
            root.AddComponent<Animator>(); root.AddComponent<Il2CppSLZ.Marrow.Avatar>();
            var hips = Child(root, "Hips", new Vector3(0f, 1f, 0f));
            var upper = Child(Child(Child(hips, "Spine", new Vector3(0f, 0.1f, 0f)), "Chest", new Vector3(0f, 0.15f, 0f)), "UpperChest", new Vector3(0f, 0.15f, 0f));
            Child(Child(upper, "Neck", new Vector3(0f, 0.15f, 0f)), "Head", new Vector3(0f, 0.1f, 0f));
            Child(Child(upper, "LeftUpperArm", new Vector3(-0.2f, 0.1f, 0f)), "LeftLowerArm", new Vector3(-0.3f, 0f, 0f));
            Child(Child(upper, "RightUpperArm", new Vector3(0.2f, 0.1f, 0f)), "RightLowerArm", new Vector3(0.3f, 0f, 0f));
            Child(root, "Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            return root;
        }

        public static NetworkPlayer Player(int smallId) { NetworkPlayerManager.TryGetPlayer((byte)smallId, out var p); return p; }

        /// <summary>One frame: the mod's update, then its late update, then the delayed destroys that are due.</summary>
        public static void Frame()
        {
            // Every frame advances by the same fixed step, and OnFixedUpdate is never called,
            // whereas in the game the frame time varies and MelonLoader also calls the mod's
            // OnFixedUpdate.
            Time.deltaTime = Step; Time.unscaledTime += Step;
            Mod.OnUpdate();
            Mod.OnLateUpdate();
            UnityEngine.Object.RunDue();
            Input.down.Clear(); Left.EndFrame(); Right.EndFrame();
        }

        public static void Wait(float seconds)
        {
            for (int i = 0, n = (int)Math.Round(seconds / Step); i < n; i++) Frame();
        }

        /// <summary>A menu element by path, looked up from the open page, then from the root.</summary>
        public static Element Find(string path) => Find(path, out _);

        private static Element Find(string path, out Page holder)
        {
            foreach (var start in new[] { Menu.CurrentPage, Page.Root })
            {
                Element found = null; holder = start;
                foreach (var part in path.Split(" > "))
                {
                    if (found != null) holder = found.SubPage;
                    found = holder?.Elements.FirstOrDefault(e => e.Name == part) ?? holder?.Elements.FirstOrDefault(e => e.Name.StartsWith(part));
                    if (found == null) break;
                }
                if (found != null) return found;
            }
            holder = null; return null;
        }

        /// <summary>Goes to the page that holds the element, as a player would, before it is used.</summary>
        private static Element Reach(string path)
        {
            var e = Find(path, out var holder);
            if (e != null && holder != Menu.CurrentPage) Menu.OpenPage(holder);
            return e;
        }

        /// <summary>Runs one typed command; false on quit.</summary>
        public static bool Run(string line)
        {
            int hash = line.IndexOf('#');
            line = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
            if (line.Length == 0) return true;
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (verb)
                {
                    case "press":
                        var e = Reach(rest);
                        if (e == null) Log("no such element: " + rest); else e.Press();
                        break;
                    case "set":
                        for (int i = rest.LastIndexOf(' '); ; i = rest.LastIndexOf(' ', i - 1))
                        {
                            if (i <= 0) { Log("no such element: " + rest); break; }
                            var el = Reach(rest.Substring(0, i));
                            if (el != null) { el.Set(rest.Substring(i + 1)); break; }
                        }
                        break;
                    case "key":
                        Input.down.Add(Enum.Parse<KeyCode>(rest, true)); Frame();
                        break;
                    case "vr":
                        (args[0] == "left" ? Left : Right).Hold(args[1] == "stick" ? 2 : args[1] == "b" || args[1] == "y" ? 1 : 0, args[2] == "down"); Frame();
                        break;
                    case "wait": Wait(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                    case "recv": ModuleMessageManager.Receive(byte.Parse(args[0]), Convert.FromHexString(args[1])); break;
                    // This calls only OnSceneWasUnloaded, with build index 0 and the name "Level";
                    // no other scene is loaded afterwards, and the level from Build stays in
                    // place.
                    case "unload": Mod.OnSceneWasUnloaded(0, "Level"); break;
                    case "look": Look(); break;
                    case "quit": return false;
                    default: Log("unknown command: " + verb); break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException) { Log("bad command: " + line); }
            return true;
        }

        private static void Look()
        {
            var rm = BoneLib.Player.RigManager;
            Log($"local: {rm.AvatarCrate?.Title} | {LocalPlayer.Metadata.Nickname.GetValue()} | {rm.transform.position} | ragdoll {(rm.physicsRig.IsRagdoll ? "on" : "off")}"
                + " | items " + string.Join(",", PointItemManager.LoadedItems.Where(p => p.IsEquipped).Select(p => p.Barcode)));
            foreach (var p in NetworkPlayer.Players)
            {
                var crown = p.Nametag.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.Contains("Crown"));
                Log($"player {p.PlayerID.SmallID} {p.PlayerID.Metadata.Nickname.GetValue()}: {p.RigRefs.RigManager.AvatarCrate?.Title} | crown {(crown == null ? "none" : crown.gameObject.activeSelf ? "shown" : "hidden")}");
            }
            Log("objects: " + string.Join(", ", GameObject.All.Where(g => g.transform.parent == null).GroupBy(g => g.name).OrderBy(g => g.Key).Select(g => $"{g.Key} x{g.Count()}")));
        }
    }
}
