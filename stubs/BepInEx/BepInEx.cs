// Stand-in for the BepInEx plugin host: the plugin base class, its attributes, a config file
// on a real .cfg file, the loaded-plugin table and console logging. Not the real BepInEx; the
// example host (example/) plays the part of its chainloader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// A version string that System.Version cannot parse throws here; BepInEx catches that case
        /// and leaves Version null.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = new BepInDependency[0];
        public override string ToString() { return Metadata.Name + " " + Metadata.Version; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string PluginPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
        public static string PatcherPluginPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "patchers");
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        public static string ManagedPath { get; set; } = AppContext.BaseDirectory;
        public static string GameRootPath { get; set; } = AppContext.BaseDirectory;

        /// <summary>Stand-in only: points every path at one game folder.</summary>
        public static void SetGameRoot(string root, string managed)
        {
            GameRootPath = root;
            BepInExRootPath = Path.Combine(root, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            ManagedPath = managed;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plugin class without BepInPlugin gives a null meta here, so the next line throws a
            // NullReferenceException; BepInEx throws an InvalidOperationException that names the
            // missing attribute instead.
            BepInPlugin meta = MetadataHelper.GetMetadata(GetType());
            // The fallback PluginInfo keeps an empty Dependencies list, while BepInEx fills it
            // from the class's BepInDependency attributes.
            Info = Bootstrap.Chainloader.PluginInfos.Values.FirstOrDefault(i => i.Metadata.GUID == meta.GUID && i.Instance == null)
                ?? new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            // With saveOnInit true, a missing .cfg file is written as soon as the plugin is built;
            // BepInEx passes false, so the file appears only on the first Bind or Save.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType) { return (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin)); }
        public static BepInPlugin GetMetadata(object plugin) { return GetMetadata(plugin.GetType()); }
        public static IEnumerable<BepInDependency> GetDependencies(Type pluginType) { return pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>(); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins => PluginInfos.Values.Select(i => i.Instance).Where(p => p != null).ToList();
        public static GameObject ManagerObject { get; set; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public override string ToString() { return "[" + Level.ToString().PadRight(7) + ":" + Source.SourceName.PadLeft(10) + "] " + Data; }
    }

    public class ManualLogSource : IDisposable
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public void Log(LogLevel level, object data)
        {
            LogEventArgs args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            // Output goes straight to Logger, so a source still prints after Dispose has removed
            // it from Sources; in BepInEx removing a source unhooks it and its lines stop.
            Logger.Write(args);
        }
        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
        public void Dispose() { Logger.Sources.Remove(this); }
    }

    public static class Logger
    {
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();
        /// <summary>Stand-in only: every line logged so far, as printed.</summary>
        public static List<LogEventArgs> History { get; } = new List<LogEventArgs>();
        /// <summary>Stand-in only: where the log is printed (the console by default).</summary>
        public static TextWriter Output { get; set; } = Console.Out;
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            ManualLogSource source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
        internal static void Write(LogEventArgs args)
        {
            lock (History) History.Add(args);
            Output?.WriteLine(args.ToString());
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minValue that is not below maxValue is accepted here; BepInEx throws an
        /// ArgumentException for that pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) { return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0; }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// A null or empty list is accepted here, although Clamp reads AcceptableValues[0]; BepInEx
        /// throws for both in the constructor.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) { return IsValid(value) ? value : AcceptableValues[0]; }
        public override bool IsValid(object value) { return value is T v && AcceptableValues.Any(a => a.Equals(v)); }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }
        public void SetSerializedValue(string value)
        {
            // Text that cannot be converted leaves the old value in place with no message; BepInEx
            // also keeps the old value but logs a warning naming the setting.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { }
        }
        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription) { _typedValue = ClampValue(defaultValue); }
        public event EventHandler SettingChanged;
        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>A settings file in BepInEx's .cfg form: [Section] headers and Key = Value lines.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public int Count => entries.Count;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) { return entries.ContainsKey(key); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description)); }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) { return Bind(new ConfigDefinition(section, key), defaultValue, configDescription); }
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphans.TryGetValue(configDefinition, out string saved)) { entry.SetSerializedValue(saved); orphans.Remove(configDefinition); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(configDefinition, out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else orphans[def] = value;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            StringBuilder text = new StringBuilder();
            if (OwnerMetadata != null) text.AppendLine("## Settings file was created by plugin " + OwnerMetadata.Name + " v" + OwnerMetadata.Version + "\n## Plugin GUID: " + OwnerMetadata.GUID).AppendLine();
            var all = entries.Select(e => new { e.Key, Value = e.Value.GetSerializedValue(), Entry = e.Value })
                .Concat(orphans.Select(o => new { o.Key, o.Value, Entry = (ConfigEntryBase)null }));
            foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var e in group)
                {
                    if (e.Entry != null)
                    {
                        // Unlike BepInEx, no "# Acceptable values" or "# Acceptable value range"
                        // line is written for settings with AcceptableValues or an enum type, so
                        // the saved file shows only description, type and default.
                        if (e.Entry.Description.Description.Length > 0) text.AppendLine("## " + e.Entry.Description.Description.Replace("\n", "\n## "));
                        text.AppendLine("# Setting type: " + e.Entry.SettingType.Name);
                        text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(e.Entry.DefaultValue, e.Entry.SettingType));
                    }
                    text.AppendLine(e.Key.Key + " = " + e.Value).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }
    }

    /// <summary>Converts setting values to and from their text in the .cfg file.</summary>
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            return type.IsEnum || type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(KeyboardShortcut)
                || type == typeof(Color) || type == typeof(Vector2) || type == typeof(Vector3);
        }

        public static string ConvertToString(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type == typeof(Color)) { Color c = (Color)value; return ColorUtility.ToHtmlStringRGBA(c); }
            if (type == typeof(Vector2)) { Vector2 v = (Vector2)value; return FormattableString.Invariant($"{{ \"x\":{v.x}, \"y\":{v.y} }}"); }
            if (type == typeof(Vector3)) { Vector3 v = (Vector3)value; return FormattableString.Invariant($"{{ \"x\":{v.x}, \"y\":{v.y}, \"z\":{v.z} }}"); }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(string)) return value.Replace("\\n", "\n").Replace("\\\\", "\\");
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (type == typeof(Color)) { ColorUtility.TryParseHtmlString("#" + value.Trim('#'), out Color c); return c; }
            if (type == typeof(Vector2) || type == typeof(Vector3))
            {
                float[] n = value.Trim('{', '}', ' ').Split(',').Select(p => float.Parse(p.Substring(p.IndexOf(':') + 1).Trim(), CultureInfo.InvariantCulture)).ToArray();
                return type == typeof(Vector2) ? (object)new Vector2(n[0], n[1]) : new Vector3(n[0], n[1], n[2]);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A main key with optional modifier keys, read from the engine's input each frame.</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray(); }
        public KeyCode MainKey => keys == null || keys.Length == 0 ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);
        /// <summary>
        /// Only the listed modifiers are checked here; BepInEx also requires that no other key is
        /// held, so in this stub Ctrl+Shift+F still triggers a shortcut set to F with Shift, which
        /// BepInEx would not.
        /// </summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey); }
        public bool IsPressed() { return MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey); }
        public bool IsUp() { return MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && Modifiers.All(Input.GetKey); }
        public string Serialize() { return keys == null ? "None" : string.Join(" + ", keys.Select(k => k.ToString())); }
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parsed = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s)).ToArray();
                return parsed.Length == 0 ? Empty : new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
            }
            catch (Exception) { return Empty; }
        }
        public override string ToString() { return MainKey == KeyCode.None ? "Not set" : string.Join(" + ", keys.Reverse()); }
    }
}
