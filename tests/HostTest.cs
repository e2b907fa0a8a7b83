/*
 * Base class for every test: each instance moves the process into its own temporary folder, loads
 * the mod into the test host, and tears it down afterwards. Tests drive the host with text
 * commands through Run, then inspect the host's log lines, the scene and the saved preferences
 * file through the helpers. Read and Hex convert relay lines to and from ShapeshiftEventData by
 * calling the same Serialize method with a reading or a writing NetSerializer. Parallel runs are
 * switched off because the working directory and the host are shared by the whole process.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Marrow;
using LabFusion.Network.Serialization;
using MonsterShapeshift;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonsterShapeshift.Tests
{
    /// <summary>Each test gets a fresh working folder, the host's level and lobby, and the mod loaded as the loader does.</summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// Captured by the field initializer, before the constructor body changes the directory, so
        /// Dispose can put it back.
        /// </summary>
        private readonly string _home = Environment.CurrentDirectory;
        protected readonly string Dir = Directory.CreateTempSubdirectory("shapeshift").FullName;

        /// <summary>
        /// The directory has to change before Start, so the mod's UserData folder is created inside
        /// Dir.
        /// </summary>
        protected HostTest() { Environment.CurrentDirectory = Dir; Start(); }

        public void Dispose()
        {
            // Unload runs while Dir is still the current directory; only then is the directory
            // restored and Dir deleted recursively.
            Host.Run("unload");
            Environment.CurrentDirectory = _home;
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// local picks the player index the host treats as this client. Calling Start again reloads
        /// the mod, which then reads the preferences saved so far.
        /// </summary>
        protected static void Start(int local = 0) => Host.Start(Assembly.Load("MonsterShapeshift"), local);
        protected static void Run(params string[] commands) { foreach (var c in commands) Host.Run(c); }
        /// <summary>
        /// Matches by prefix over every line the host has logged, so counts include earlier steps
        /// unless Lines is cleared.
        /// </summary>
        protected static string[] Said(string prefix) => Host.Lines.Where(l => l.StartsWith(prefix)).ToArray();
        protected static RigManager Local => BoneLib.Player.RigManager;
        protected static string[] Equipped => LabFusion.SDK.Points.PointItemManager.LoadedItems.Where(i => i.IsEquipped).Select(i => i.Barcode).ToArray();
        protected static int Count(string name) => Resources.FindObjectsOfTypeAll<Transform>().Count(t => t.name == name);
        protected string Prefs => File.ReadAllText(Path.Combine(Dir, "UserData", "MelonPreferences.cfg"));
        protected string AudioDir => Path.Combine(Dir, "UserData", "MonsterShapeshift", "Audio");

        protected static void Copy(string name) => Run("press Monster Shapeshift > Open / Refresh Player List", "press Copy: " + name);

        protected static ShapeshiftEventData Read(string relayLine)
        {
            var d = new ShapeshiftEventData();
            // The payload is the hex after the 'relay: ' prefix. Calling Serialize on a
            // NetSerializer built from those bytes fills d from them.
            d.Serialize(new NetSerializer(Convert.FromHexString(relayLine.Substring("relay: ".Length))));
            return d;
        }

        protected static string Hex(ShapeshiftEventData d)
        {
            var w = new NetSerializer();
            d.Serialize(w);
            return Convert.ToHexString(w.ToArray());
        }

        /// <summary>
        /// Takes the number between the first '(' and the next 's', so 'Became X (45s)' gives 45.
        /// The invariant culture keeps a value such as '12.5' parsing on any locale.
        /// </summary>
        protected static float Seconds(string toast) =>
            float.Parse(toast.Substring(toast.IndexOf('(') + 1).Split('s')[0], CultureInfo.InvariantCulture);
    }
}
