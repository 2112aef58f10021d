// Stand-in for the mod loader's chainloader, written from the mod's calls; not the loader's code. LoadPlugins
// finds the plug-in classes in the given assemblies, orders them so dependencies come first, skips those whose
// hard dependencies are missing, records each in PluginInfos and puts it on its own GameObject (so Awake runs).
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
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void LoadPlugins(params Assembly[] assemblies)
        {
            var found = new Dictionary<string, (Type Type, PluginInfo Info)>();
            var order = new List<string>();
            foreach (Assembly assembly in assemblies.Where(a => a != null))
            {
                foreach (Type type in TypesOf(assembly))
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    PluginInfo info = PluginInfo.For(type);
                    if (info.Metadata == null) continue;
                    string guid = info.Metadata.GUID;
                    if (PluginInfos.ContainsKey(guid) || found.ContainsKey(guid))
                    {
                        Log.LogWarning("Skipping [" + info + "] because a plugin with the GUID " + guid + " is already loaded.");
                        continue;
                    }
                    found[guid] = (type, info);
                    order.Add(guid);
                }
            }

            foreach (string guid in Sorted(order, found))
            {
                (Type type, PluginInfo info) = found[guid];
                string[] missing = info.Dependencies
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                PluginInfos[guid] = info;
                try
                {
                    // Each plug-in gets a GameObject of its own here, named after it, whereas
                    // BepInEx adds every plug-in as a component of one shared manager object.
                    var host = new GameObject(info.Metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    info.Instance = (BaseUnityPlugin)host.AddComponent(type);
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError("Error loading [" + info + "]: " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex));
                }
            }
        }

        static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        // Dependencies (hard or soft) that are among the found plug-ins come before their dependants; otherwise the
        // order found is kept. A plug-in in a dependency cycle is not loaded.
        static IEnumerable<string> Sorted(List<string> order, Dictionary<string, (Type Type, PluginInfo Info)> found)
        {
            var result = new List<string>();
            var state = new Dictionary<string, int>();
            var cyclic = new HashSet<string>();

            void Visit(string guid, Stack<string> path)
            {
                state.TryGetValue(guid, out int s);
                if (s == 2) return;
                if (s == 1)
                {
                    foreach (string g in path.TakeWhile(g => g != guid)) cyclic.Add(g);
                    cyclic.Add(guid);
                    return;
                }
                state[guid] = 1;
                path.Push(guid);
                foreach (BepInDependency dependency in found[guid].Info.Dependencies)
                    if (found.ContainsKey(dependency.DependencyGUID)) Visit(dependency.DependencyGUID, path);
                path.Pop();
                state[guid] = 2;
                result.Add(guid);
            }

            foreach (string guid in order) Visit(guid, new Stack<string>());
            foreach (string guid in cyclic)
                Log.LogError("Could not load [" + found[guid].Info + "] because its dependencies form a cycle.");
            return result.Where(g => !cyclic.Contains(g)).ToList();
        }
    }
}
