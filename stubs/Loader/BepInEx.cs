// Stand-in for the BepInEx loader: BaseUnityPlugin, the plug-in attributes, Paths and the log sources.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static partial class Paths
    {
        private static string _configPath;

        // Follows the working folder unless set.
        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => _configPath = value;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;

        /// <summary>
        /// A plugin class without a BepInPlugin attribute falls back to its type name here.
        /// BepInEx's BaseUnityPlugin throws when constructed without one.
        /// </summary>
        private BepInPlugin Metadata => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));

        // <guid>.cfg under Paths.ConfigPath, made on first use.
        public ConfigFile Config =>
            _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Metadata?.GUID ?? GetType().Name) + ".cfg"), false, Metadata);

        public ManualLogSource Logger => _logger ??= BepInEx.Logging.Logger.CreateLogSource(Metadata?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// The levels here are plain sequential values. In BepInEx, LogLevel is a flags enum (Fatal 1,
    /// Error 2, Warning 4, Message 8, Info 16, Debug 32, plus None and All), so levels can't be
    /// combined in this stub.
    /// </summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Message,
        Info,
        Debug
    }

    public partial class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        // Printed to standard output as the loader's console shows it: "[Info   :Hati] text".
        public void Log(LogLevel level, object data)
        {
            System.Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    public static partial class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
