// Stand-in for BepInEx 5's Chainloader: finds the [BepInPlugin] classes of the given assemblies,
// orders them as BepInEx 5 does (by GUID, dependencies first), skips a plug-in whose hard
// dependency is missing, and creates each on the manager GameObject just after it enters PluginInfos.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = Logging.Logger.CreateLogSource("BepInEx");
        static readonly ManualLogSource unityLog = Logging.Logger.CreateLogSource("Unity Log");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        static Chainloader()
        {
            // As BepInEx does, the engine's own log goes to the BepInEx log.
            Application.logMessageReceived += (text, stack, type) => unityLog.Log(
                type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, text);
        }

        // Loads the plug-ins of these assemblies; returns those that were created.
        public static List<PluginInfo> Start(IEnumerable<Assembly> assemblies)
        {
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            var found = new Dictionary<string, Type>();
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                // A repeated GUID keeps the last type found, silently; BepInEx 5 instead warns and
                // keeps the highest version.
                if (meta != null && typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract) found[meta.GUID] = type;
            }
            log.LogInfo($"{found.Count} plugins to load");

            var order = new List<string>();
            var seen = new HashSet<string>();
            void Visit(string guid)
            {
                if (!found.ContainsKey(guid) || !seen.Add(guid)) return;
                foreach (BepInDependency d in Dependencies(found[guid])) Visit(d.DependencyGUID);
                order.Add(guid);
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            var loaded = new List<PluginInfo>();
            foreach (string guid in order)
            {
                Type type = found[guid];
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Location = type.Assembly.Location };
                // Unlike BepInEx 5, this stub never checks [BepInIncompatibility] or
                // [BepInProcess], so neither attribute ever keeps a plug-in from loading.
                var missing = Dependencies(type)
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Where(d => !PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo dep) || (d.MinimumVersion != null && dep.Metadata.Version < d.MinimumVersion))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    loaded.Add(info);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    log.LogError($"Error loading [{info}] : {e}");
                }
            }
            log.LogMessage("Chainloader startup complete");
            return loaded;
        }

        static IEnumerable<BepInDependency> Dependencies(Type type) => type.GetCustomAttributes<BepInDependency>();
    }
}
