// Stand-in for the BepInEx mod loader and its Harmony flavour: only the members that the plug-in and the example call.
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub, while BepInEx's attribute parses and keeps
        /// it.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        /// <summary>
        /// This stub writes straight to the console, while BepInEx's LogInfo goes through its log
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info: {_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads `[Section]` headers and `Key = Value` lines; `#` starts a comment line.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fileValues = new();
        public readonly List<ConfigEntryBase> Entries = new();
        public event EventHandler SettingChanged;

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && eq > 0) _fileValues[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, key, defaultValue, configDescription.AcceptableValues);
            if (_fileValues.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            Entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// This stub raises the event with the entry as sender and empty arguments, while BepInEx
        /// sends the ConfigFile as sender and the entry inside SettingChangedEventArgs.
        /// </summary>
        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(entry, EventArgs.Empty);
    }

    public abstract class ConfigEntryBase
    {
        public string Key { get; protected init; }
        public abstract void SetSerializedValue(string value);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly AcceptableValueBase _acceptable;
        private T _value;

        internal ConfigEntry(ConfigFile file, string key, T defaultValue, AcceptableValueBase acceptable)
        {
            _file = file;
            Key = key;
            _acceptable = acceptable;
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (_acceptable != null) value = (T)_acceptable.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                _file.OnSettingChanged(this);
            }
        }

        /// <summary>
        /// Text that does not convert throws in this stub, while BepInEx's SetSerializedValue
        /// catches the failure and logs a warning.
        /// </summary>
        public override void SetSerializedValue(string value) =>
            Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        public override object Clamp(object value) => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>The loader's Harmony removes only this instance's patches; handed on to UnpatchAll with its own Id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
