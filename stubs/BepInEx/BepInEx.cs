// Stand-in for the BepInEx mod loader (IL2CPP edition; the loader is the host, not rebuilt here): plug-in base
// class and attributes, a plain ini config file, folder paths under a root the host example chooses, a logger
// writing to LogOutput.log and the console, and the chainloader's Finished event.
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public string MinimumVersion { get; } = "";
        public DependencyFlags Flags { get; } = DependencyFlags.HardDependency;

        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = MinimumDependencyVersion;
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; } = null!;
        public object? Instance { get; set; }
        public string Location { get; set; } = "";
        public IEnumerable<BepInDependency> Dependencies { get; set; } = Array.Empty<BepInDependency>();
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    // The loader's folders, all under one root the host example sets with SetRoot (the game's folder).
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        /// <summary>
        /// The process name is fixed in this stub, unlike BepInEx, which takes it from the file
        /// name of the running executable.
        /// </summary>
        public static string ProcessName => "GTFO";

        public static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(CachePath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    // Writes "[Level: Source] message" lines to <BepInExRootPath>/LogOutput.log and to the console.
    public class ManualLogSource
    {
        private static readonly object FileLock = new();

        public string SourceName { get; }
        public event Action<LogLevel, object>? LogEvent;

        // Every line written, for the host example to show or check.
        public static readonly List<string> Lines = new();
        public static bool ToConsole { get; set; } = true;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Every call here appends to LogOutput.log, writes to the console and adds to Lines by
        /// itself, unlike BepInEx, whose ManualLogSource only raises LogEvent and leaves the disk
        /// log and the console to the loader's log listeners.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = $"[{Name(level),-7}:{SourceName,10}] {data}";
            lock (FileLock)
            {
                Lines.Add(line);
                try
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            if (ToConsole) Console.WriteLine(line);
            LogEvent?.Invoke(level, data);
        }

        private static string Name(LogLevel level) => level switch
        {
            LogLevel.Fatal => "Fatal",
            LogLevel.Error => "Error",
            LogLevel.Warning => "Warning",
            LogLevel.Message => "Message",
            LogLevel.Info => "Info",
            LogLevel.Debug => "Debug",
            _ => level.ToString(),
        };

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        /// <summary>
        /// The new source is only constructed here and is kept in no list, unlike BepInEx, whose
        /// Logger.CreateLogSource also adds every source it makes to Logger.Sources so that
        /// listeners receive its messages.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description; }
        public static ConfigDescription Empty { get; } = new("");
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);

        public void SetSerializedValue(string text)
        {
            if (ConfigFile.TryRead(text, SettingType, out var value)) BoxedValue = value!;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue!, description)
        {
            _value = defaultValue;
        }

        public event EventHandler? SettingChanged;
        public override Type SettingType => typeof(T);

        // Setting the value saves the config file.
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => _value!;
            set => Value = (T)value;
        }

        internal void Load(T value) => _value = value;
    }

    // A plain "[Section]" / "Key = Value" file: read when made, values of bound settings kept from it, saved
    // when a setting is bound or set.
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();
        // Values in the file that no bound setting has claimed yet, kept so a save does not drop them.
        private readonly Dictionary<(string, string), string> _orphans = new();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigEntryBase> Entries => _entries.Values;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            // The file is read and then, with saveOnInit, written back even when it already
            // exists, unlike BepInEx, which reloads an existing file and saves on init only when
            // no file is there yet.
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            // Binding a key that is already bound with another type fails here with an
            // InvalidCastException from this cast, unlike BepInEx, which throws an
            // ArgumentException saying the setting already exists with a different type.
            if (_entries.TryGetValue((section, key), out var existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? ConfigDescription.Empty);
            if (_orphans.Remove((section, key), out var text) && TryRead(text, typeof(T), out var value))
                entry.Load((T)value!);
            _entries[(section, key)] = entry;
            // Binding always saves the file in this stub, unlike BepInEx, which saves after a bind
            // only while SaveOnConfigSet is true.
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription? configDescription = null)
            => Bind(definition.Section, definition.Key, defaultValue, configDescription);

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue((section, key), out var e) ? e as ConfigEntry<T> ?? null! : null!;
            return entry != null;
        }

        public void Reload()
        {
            _orphans.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line[..eq].Trim(), text = line[(eq + 1)..].Trim();
                if (_entries.TryGetValue((section, key), out var entry)) entry.SetSerializedValue(text);
                else _orphans[(section, key)] = text;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = _entries.Keys.Select(k => k.Item1).Concat(_orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append(']').AppendLine();
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine();
                    if (entry.Description.Description.Length > 0)
                        foreach (var d in entry.Description.Description.Split('\n')) sb.Append("## ").Append(d.TrimEnd('\r')).AppendLine();
                    sb.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
                    sb.Append("# Default value: ").Append(Write(entry.DefaultValue)).AppendLine();
                    sb.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).AppendLine();
                }
                foreach (var ((s, key), text) in _orphans.Where(o => o.Key.Item1 == section))
                    sb.AppendLine().Append(key).Append(" = ").Append(text).AppendLine();
                sb.AppendLine();
            }
            string? dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object? value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };

        internal static bool TryRead(string text, Type type, out object? value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, ignoreCase: true);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException)
            {
                return false;
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        // The loader names the log and config file after the plug-in's BepInPlugin attribute.
        protected BasePlugin()
        {
            var meta = (BepInPlugin?)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().FullName) + ".cfg"), false);
        }

        public abstract void Load();

        public virtual bool Unload() => false;

        /// <summary>
        /// Each call here makes a new GameObject named after T to hold the component, unlike
        /// BepInEx, which puts every such component on the one object that the loader keeps.
        /// </summary>
        public T AddComponent<T>() where T : UnityEngine.Component => new UnityEngine.GameObject(typeof(T).Name).AddComponent<T>();
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        public event Action? Finished;

        // The host example raises this once every plug-in has loaded.
        public void RaiseFinished() => Finished?.Invoke();
    }
}

namespace BepInEx.Unity.IL2CPP.Hook
{
    public interface INativeDetour : IDisposable
    {
        nint OriginalMethodPtr { get; }
        nint DetourMethodPtr { get; }
        nint TrampolinePtr { get; }
        bool IsValid { get; }
        bool IsApplied { get; }
        void Apply();
        void Undo();
    }
}
