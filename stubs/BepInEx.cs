// Stand-in for the BepInEx mod loader: plugin base class and attribute, config path, log sources
// and a chainloader that starts every plugin of an assembly on one persistent manager object.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }
    }

    public static class Paths
    {
        /// <summary>Set by the host before the plugins load.</summary>
        public static string ConfigPath { get; set; } = "BepInEx/config";
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            // Like BepInEx's default console settings, debug messages are not shown.
            if (level == LogLevel.Debug) return;
            Console.Out.WriteLine($"[{level}:{SourceName}] {data}");
            Console.Out.Flush();
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Adds every BaseUnityPlugin type with a BepInPlugin attribute in the assembly as a
        /// component of the manager object, so that its Awake runs.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                if (!type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) &&
                    type.GetCustomAttribute<BepInPlugin>() != null)
                    plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            }
            return plugins;
        }
    }
}
