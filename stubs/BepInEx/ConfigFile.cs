// Stands in for BepInEx.Configuration: a ConfigFile that reads and writes its .cfg ([Section], "## " descriptions,
// "# Setting type/Default value", "Key = Value"), binds typed entries, saves on set and keeps unbound lines as orphans.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        private static void Check(string value, string what)
        {
            if (value == null) throw new ArgumentNullException(what);
            if (value.Trim() != value) throw new ArgumentException("Cannot start or end with whitespace.", what);
            if (value.IndexOfAny(new[] { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException(@"Cannot contain any of = \n \r \t \ "" ' [ ]", what);
        }

        public bool Equals(ConfigDefinition other) => other is object && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>
    /// This stub's description holds only text. BepInEx's ConfigDescription also takes acceptable
    /// values and tags; acceptable values clamp or restrict a setting and are written into the file
    /// by Save.
    /// </summary>
    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public ConfigDescription(string description) => Description = description ?? "";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => ValueText.ToText(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = ValueText.FromText(value, SettingType); }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        internal void WriteDescription(TextWriter writer)
        {
            if (Description.Description.Length > 0) writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + ValueText.ToText(DefaultValue, SettingType));
            if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }

        /// <summary>
        /// This only saves, and only when SaveOnConfigSet is on. BepInEx also raises the entry's
        /// SettingChanged event and the file's SettingChanged event at this point, and this stub
        /// has neither event.
        /// </summary>
        protected void OnSettingChanged()
        {
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// This stub lacks BepInEx's GenerateSettingDescriptions switch, so Save always writes each
    /// bound entry's description comments. It also lacks the file's SettingChanged and
    /// ConfigReloaded events.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin ownerMetadata;

        // Lines read from the file that no Bind has claimed (yet), kept so Save writes them back.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ValueText.Supports(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out var existing))
                {
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                        $"{configDefinition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}.");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                Claim(entry);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    ConfigDefinition definition;
                    try { definition = new ConfigDefinition(section, line.Substring(0, eq).Trim()); }
                    catch (ArgumentException) { continue; }
                    OrphanedEntries[definition] = line.Substring(eq + 1).Trim();
                }
                foreach (var entry in entries.Values) Claim(entry);
            }
        }

        // A bound entry takes the value of its line read from the file, without saving; lines nobody
        // bound stay orphans.
        private void Claim(ConfigEntryBase entry)
        {
            if (!OrphanedEntries.Remove(entry.Definition, out string text)) return;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { entry.SetSerializedValue(text); }
            finally { SaveOnConfigSet = save; }
        }

        public void Save()
        {
            lock (ioLock)
            {
                string folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                var text = new StringWriter { NewLine = "\n" };
                if (ownerMetadata != null)
                {
                    text.WriteLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                    text.WriteLine($"## Plugin GUID: {ownerMetadata.GUID}");
                    text.WriteLine();
                }
                var all = entries.Select(e => (def: e.Key, entry: e.Value, value: e.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
                foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.WriteLine($"[{section.Key}]");
                    foreach (var item in section)
                    {
                        text.WriteLine();
                        item.entry?.WriteDescription(text);
                        text.WriteLine($"{item.def.Key} = {item.value}");
                    }
                    text.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }
    }

    // How values are written in the file: invariant culture, strings escaped, bools lower case, enums by name.
    internal static class ValueText
    {
        /// <summary>
        /// Only strings, bools, enums, primitives other than IntPtr and UIntPtr, and decimal pass
        /// this check. BepInEx's converter also handles Unity types such as Vector3 and Color, and
        /// this stub's Bind rejects those with an ArgumentException.
        /// </summary>
        public static bool Supports(Type t) =>
            t == typeof(string) || t == typeof(bool) || t.IsEnum || (t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr)) || t == typeof(decimal);

        public static string ToText(object value, Type t)
        {
            if (t == typeof(string)) return Escape((string)value ?? "");
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t.IsEnum) return value.ToString();
            return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
        }

        public static object FromText(string text, Type t)
        {
            if (t == typeof(string)) return Unescape(text);
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
