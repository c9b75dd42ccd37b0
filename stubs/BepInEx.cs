// Stand-in for the BepInEx mod loader: loading plug-ins, in-memory configuration, console log.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);

        public string GUID { get; }
        public string Name { get; }
    }

    // The host's part loads dependencies first.
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored in this stub. BepInEx reads this attribute to order loading,
        /// but here the order comes only from the types passed to LoadPlugins.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new(GetType().GetCustomAttribute<BepInPlugin>().Name);

        public ConfigFile Config { get; } = new();
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        // Host: adds each plug-in type, in the order given, to the one manager object.
        public static void LoadPlugins(params Type[] pluginTypes)
        {
            if (ManagerObject == null)
                ManagerObject = new("BepInEx_Manager");
            foreach (var type in pluginTypes)
            {
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = new() { Instance = plugin };
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue, maxValue;

        /// <summary>
        /// BepInEx throws when minValue is not below maxValue; this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) => (this.minValue, this.maxValue) = (minValue, maxValue);

        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public sealed class ConfigDescription
    {
        internal readonly AcceptableValueBase acceptableValues;

        /// <summary>
        /// The description text is dropped here, while BepInEx keeps it for the saved file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues) =>
            this.acceptableValues = acceptableValues;
    }

    public sealed class ConfigEntry<T>
    {
        internal AcceptableValueBase acceptableValues;
        private T value;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                var kept = acceptableValues == null ? value : (T)acceptableValues.Clamp(value);
                if (Equals(kept, this.value))
                    return;
                this.value = kept;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public sealed class ConfigFile
    {
        // Values live in memory only.
        private readonly Dictionary<(string, string), object> entries = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
            ConfigDescription configDescription = null)
        {
            if (!entries.TryGetValue((section, key), out var entry))
                entries[(section, key)] = entry = new ConfigEntry<T>
                    { Value = defaultValue, acceptableValues = configDescription?.acceptableValues };
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        /// <summary>
        /// Writes straight to the console, whereas BepInEx passes entries to its log listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info : {sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error : {sourceName}] {data}");
    }
}
