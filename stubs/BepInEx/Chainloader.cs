// Stand-in for BepInEx.Bootstrap.Chainloader: loads the plugin DLLs of BepInEx/plugins into one manager GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx"), unityLog = new ManualLogSource("Unity Log");
        private static bool started;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Host side: copies Unity's log into the BepInEx log, loads every DLL in Paths.PluginPath, refuses incompatible
        /// and duplicate plugins, then adds the others in GUID order to the "BepInEx_Manager" object (Awake runs then).</summary>
        public static void Start()
        {
            if (started) return;
            started = true;
            Debug.Logged += (level, text) => unityLog.Log(level, text);
            var found = new List<(PluginInfo Info, Type Type)>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    Type[] types;
                    try { types = Assembly.LoadFrom(dll).GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
                    {
                        var metadata = type.GetCustomAttribute<BepInPlugin>();
                        if (metadata != null) found.Add((new PluginInfo { Metadata = metadata, Location = dll }, type));
                    }
                }
                catch (Exception e) { log.LogError("Could not load " + Path.GetFileName(dll) + ": " + e.Message); }
            }
            log.LogInfo(found.Count + " plugin(s) to load");
            var guids = new HashSet<string>(found.Select(p => p.Info.Metadata.GUID).Concat(PluginInfos.Keys));
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Plugins load in ordinal GUID order only; BepInEx orders them by their
            // BepInDependency attributes and refuses plugins whose dependencies are missing.
            foreach (var (info, type) in found.OrderBy(p => p.Info.Metadata.GUID, StringComparer.Ordinal))
            {
                var metadata = info.Metadata;
                // Of duplicate GUIDs, the first in ordinal file path order wins whatever its
                // version; BepInEx keeps the newest version.
                if (PluginInfos.ContainsKey(metadata.GUID)) { log.LogWarning("Skipping duplicate " + metadata.GUID + " at " + info.Location); continue; }
                string[] incompatible = type.GetCustomAttributes<BepInIncompatibility>().Select(a => a.IncompatibilityGUID).Where(guids.Contains).ToArray();
                if (incompatible.Length > 0) { log.LogError("Could not load [" + info + "] because it is incompatible with: " + string.Join(", ", incompatible)); continue; }
                log.LogInfo("Loading [" + info + "]");
                PluginInfos[metadata.GUID] = info;
                try { info.Instance = (BaseUnityPlugin)manager.AddComponent(type); }
                catch (Exception e) { PluginInfos.Remove(metadata.GUID); log.LogError("Error loading [" + info + "]: " + (e.InnerException ?? e)); }
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}
