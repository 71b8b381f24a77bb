// Stand-in for BepInEx's chainloader: loads every DLL under BepInEx/plugins, finds the
// BaseUnityPlugin classes marked [BepInPlugin], orders them by [BepInDependency] (hard and soft),
// skips those missing a hard dependency, adds each to one manager GameObject and fills PluginInfos.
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
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        public static void Start()
        {
            PluginInfos.Clear();
            var found = new Dictionary<string, PluginInfo>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception e) { log.LogError("Couldn't load " + dll + ": " + e.Message); continue; }
                foreach (Type t in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    // A later DLL with the same GUID replaces the earlier one by path order;
                    // BepInEx keeps the highest version and skips the others with a warning.
                    found[meta.GUID] = new PluginInfo { Metadata = meta, Type = t, Location = dll };
                }
            }

            var order = new List<PluginInfo>();
            var seen = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g)) Visit(guid, found, seen, order);

            // BepInEx also marks its manager object DontDestroyOnLoad; this one is a plain scene
            // object.
            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (PluginInfo info in order)
            {
                var missing = info.Type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError("Could not load [" + info.Metadata.Name + "] because it is missing " + string.Join(", ", missing));
                    continue;
                }
                log.LogInfo("Loading [" + info.Metadata.Name + " " + info.Metadata.Version + "]");
                PluginInfos[info.Metadata.GUID] = info;
                try { ManagerObject.AddComponent(info.Type); }
                catch (Exception e) { log.LogError("Error loading [" + info.Metadata.Name + "]: " + e); PluginInfos.Remove(info.Metadata.GUID); }
            }
            log.LogInfo("Chainloader startup complete");
        }

        static void Visit(string guid, Dictionary<string, PluginInfo> found, HashSet<string> seen, List<PluginInfo> order)
        {
            if (!found.TryGetValue(guid, out PluginInfo info) || !seen.Add(guid)) return;
            foreach (var d in info.Type.GetCustomAttributes<BepInDependency>()) Visit(d.DependencyGUID, found, seen, order);
            order.Add(info);
        }
    }
}
