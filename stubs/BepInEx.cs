/*
 * Stand-in for the plug-in host (BepInEx): the plug-in attributes, the plug-in base class and its
 * config file. ConfigFile.Bind keeps one ConfigEntry per section and key; setting Value clamps it
 * to its acceptable range and raises SettingChanged only when the value changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// This stub ignores the flags argument, unlike BepInEx, which keeps it in the attribute's
        /// Flags property.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private Configuration.ConfigFile _config;
        public BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();
        /// <summary>
        /// The stub's config is made on first use and held only in memory. BepInEx instead reads
        /// and saves a file in its config folder.
        /// </summary>
        public Configuration.ConfigFile Config => _config ??= new Configuration.ConfigFile(Info?.GUID + ".cfg");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        /// Parses text the way the config file holds it.
        public void SetSerializedValue(string value)
        {
            // Text that fails to parse throws here. In BepInEx, SetSerializedValue catches the
            // failure, logs a warning and keeps the old value.
            BoxedValue = SettingType == typeof(string) ? value
                : SettingType == typeof(bool) ? bool.Parse(value)
                : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        public T DefaultValue { get; }
        public override Type SettingType => typeof(T);

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
            DefaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        private T Clamp(T value) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public ConfigFile(string path) { ConfigFilePath = path; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries[(section, key)] = entry;
            return entry;
        }

        public ConfigEntryBase this[string section, string key] => _entries[(section, key)];
        public bool ContainsKey(string section, string key) => _entries.ContainsKey((section, key));
        public IEnumerable<ConfigEntryBase> Entries => _entries.Values;
    }
}

/// The configuration manager's attributes, read from a config entry's tags.
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public bool? Browsable;
    public string DispName;
}
