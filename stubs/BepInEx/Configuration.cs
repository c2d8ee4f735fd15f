// Stand-in for BepInEx's configuration: ConfigFile, ConfigEntry, ConfigDescription, AcceptableValueRange and KeyboardShortcut.
/*
 * The file is read once when it is opened. Each Bind takes the value saved under its section and
 * key, holds it inside the entry's range and saves the file again, every bound entry under its
 * [section] with its description as a comment. Values are written in the invariant culture; a
 * shortcut is written as its key name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file, keyed by "section/key".</summary>
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            if (File.Exists(path))
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && equals > 0)
                        saved[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// BepInEx's Bind returns the existing entry for a section and key that is already bound;
        /// this stub adds a second entry each time. A saved value that fails to parse throws here,
        /// where BepInEx logs a warning and keeps the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries.Add(entry);
            // Setting a saved value saves the file too.
            if (saved.TryGetValue(section + "/" + key, out string text)) entry.SetSerializedValue(text);
            else Save();
            return entry;
        }

        /// <summary>
        /// This writes only bound entries, so a saved key that is not yet bound is dropped from the
        /// file. BepInEx keeps such orphaned entries and also writes a header, setting-type lines
        /// and default-value lines.
        /// </summary>
        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                sb.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    sb.AppendLine("## " + entry.Description.Description);
                    if (entry.Description.AcceptableValues != null)
                        sb.AppendLine("# Acceptable value range: " + entry.Description.AcceptableValues);
                    sb.AppendLine(entry.Key + " = " + entry.GetSerializedValue()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();

        public abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            value = defaultValue;
        }

        /// <summary>A set is held inside the range and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                ConfigFile.Save();
            }
        }

        public override string GetSerializedValue()
        {
            if (value is float number) return number.ToString(CultureInfo.InvariantCulture);
            if (value is bool flag) return flag ? "true" : "false";
            return value.ToString();
        }

        public override void SetSerializedValue(string text)
        {
            object parsed;
            // Only float, bool and KeyboardShortcut values are parsed; any other type is read as a
            // key name, unlike BepInEx's type converters.
            if (typeof(T) == typeof(float)) parsed = float.Parse(text, CultureInfo.InvariantCulture);
            else if (typeof(T) == typeof(bool)) parsed = bool.Parse(text);
            else parsed = new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text));
            Value = (T)parsed;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "From {0} to {1}", MinValue, MaxValue);
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        public KeyCode MainKey { get; }

        /// <summary>True in the frame the key is pressed.</summary>
        public bool IsDown() => Input.GetKeyDown(MainKey);

        public override string ToString() => MainKey.ToString();
    }
}
