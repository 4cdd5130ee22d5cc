// Stand-in for BepInEx.Configuration: settings bound to a .cfg file (read when the file is opened,
// written whenever a setting is bound or changed), and keyboard shortcuts read from Input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path))
            {
                return;
            }

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call makes a new entry, even for a section and key already bound, and both
            // entries are saved. BepInEx instead returns the entry already bound for that key.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_stored.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.SetWithoutNotify((T)ConfigEntryBase.Parse(text, typeof(T)));
                }
                catch (Exception)
                {
                    // A value that doesn't read keeps the default.
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so a value read from the file but never bound is lost at
        /// the first save. BepInEx keeps such unbound values in the file.
        /// </summary>
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {_owner?.Name} v{_owner?.Version}");
            sb.AppendLine($"## Plugin GUID: {_owner?.GUID}");
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                sb.AppendLine().AppendLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    sb.AppendLine().AppendLine("## " + entry.Description);
                    sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                    sb.AppendLine("# Default value: " + ConfigEntryBase.Write(entry.DefaultValue));
                    sb.AppendLine(entry.Key + " = " + ConfigEntryBase.Write(entry.BoxedValue));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal static string Write(object value)
        {
            // A bool is written as True or False, where BepInEx writes true or false.
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T _default;
        private T _value;

        public event EventHandler SettingChanged;

        public ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            _default = defaultValue;
            _value = defaultValue;
        }

        public override Type SettingType => typeof(T);
        public override object DefaultValue => _default;
        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value))
                {
                    return;
                }
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void SetWithoutNotify(T value)
        {
            _value = value;
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        // The main key went down this frame while every modifier is held.
        public bool IsDown()
        {
            // Only checks that the modifiers are held. BepInEx also requires that no other
            // modifier key outside the shortcut is held.
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.Trim())
                .Where(k => k != "Not set")
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true))
                .ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && other.MainKey == MainKey && other.Modifiers.SequenceEqual(Modifiers);
        }

        public override int GetHashCode()
        {
            return MainKey.GetHashCode();
        }
    }
}
