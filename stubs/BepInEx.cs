// Stand-in for the BepInEx mod loader's plug-in API (BepInEx, BepInEx.Configuration,
// BepInEx.Logging): the plug-in base class and attributes, bound settings and the log source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A missing BepInPlugin attribute falls back to the type's name here, where BepInEx
            // refuses to create the plug-in.
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored, while BepInEx keeps them and uses them to order loading.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        internal override object Clamp(object value) =>
            AcceptableValues.Any(v => v.Equals((T)value)) ? value : AcceptableValues[0];
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, object acceptableValues) =>
            AcceptableValues = acceptableValues as AcceptableValueBase;
        public AcceptableValueBase AcceptableValues { get; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public KeyCode MainKey { get; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultValue { get; }

        /// <summary>Sets the value from its text form, as the loader reads the settings file.</summary>
        public void SetSerializedValue(string value)
        {
            Type t = BoxedValue.GetType();
            // Parse errors propagate here, while BepInEx logs a warning and keeps the old value.
            BoxedValue = t.IsEnum ? Enum.Parse(t, value, true) : Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description)
        {
            this.defaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        readonly T defaultValue;
        public override object DefaultValue => defaultValue;
        public event EventHandler SettingChanged;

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

        T Clamp(T value) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    /// <summary>The plug-in's settings, held in memory; one entry per section and key.</summary>
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public IReadOnlyList<ConfigEntryBase> Entries => entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Entries are matched by type as well, so binding the same section and key with
            // another type adds a second entry, where BepInEx fails on the cast.
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            entries.Add(entry);
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// The source name is never written here, unlike BepInEx, whose log lines carry it.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error] {data}");
    }
}
