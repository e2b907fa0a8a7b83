// Stand-in for MelonLoader, the mod loader: the mod base class, the loader attribute, and preferences
// that are saved to UserData/MelonPreferences.cfg under the working folder and read back on creation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; Version = version; Author = author; }
    }

    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        internal static string FilePath => Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

        /// <summary>
        /// MelonLoader keeps display_name as the category's display name, but this stub ignores it.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            Categories.RemoveAll(c => c.Identifier == identifier);
            var cat = new MelonPreferences_Category(identifier);
            Categories.Add(cat);
            return cat;
        }

        internal static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, Categories.SelectMany(c => new[] { $"[{c.Identifier}]" }.Concat(c.Entries.Select(e => $"{e.Identifier} = {e.Text}")).Append("")));
        }

        /// <summary>The saved text of each entry of a category, read once when the category is created.</summary>
        internal static Dictionary<string, string> Saved(string category)
        {
            var saved = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return saved;
            string section = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[")) { section = line.Trim('[', ']'); continue; }
                int eq = line.IndexOf('=');
                if (section == category && eq > 0) saved[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return saved;
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();
        private readonly Dictionary<string, string> _saved;
        public string Identifier { get; }
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; _saved = MelonPreferences.Saved(identifier); }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            if (_saved.TryGetValue(identifier, out var saved)) try { entry.Parse(saved); } catch (FormatException) { }
            Entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// The printmsg argument is ignored here and nothing is logged, whereas MelonLoader logs
        /// the save when printmsg is true.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        internal abstract string Text { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal override string Text => Value is string s ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
            : Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);

        internal void Parse(string text)
        {
            if (typeof(T) == typeof(string))
                Value = (T)(object)text.Trim('"').Replace("\\\"", "\"").Replace("\\\\", "\\");
            else
                Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
