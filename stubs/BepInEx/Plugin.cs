// Plain stand-in for the plug-in loader: the plug-in attribute and base class, its paths, and
// the chain loader that puts each plug-in of an assembly into the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; private set; }

        public static void SetGameFolder(string gameRoot) => ConfigPath = Path.Combine(gameRoot, "BepInEx", "config");
    }

    // Host part: finds each plug-in class of an assembly and puts it on a game object of its
    // own, where its Awake runs.
    public static class Chainloader
    {
        public static List<BaseUnityPlugin> Load(Assembly assembly, string gameRoot)
        {
            Paths.SetGameFolder(gameRoot);
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null)
                    continue;
                var host = new GameObject(type.FullName);
                plugins.Add((BaseUnityPlugin)host.AddComponent(type));
            }
            return plugins;
        }
    }
}
