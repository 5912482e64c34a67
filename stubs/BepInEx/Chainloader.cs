// Stand-in for the plug-in loader's chainloader: loads every assembly in a folder and starts each plug-in
// (after the plug-ins it depends on), so that the engine runs its Awake.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        public static void Start(string pluginsDir)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            var types = new List<Type>();
            foreach (string path in Directory.GetFiles(pluginsDir, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly assembly = Load(path);
                types.AddRange(assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetCustomAttribute<BepInPlugin>() != null));
            }

            // Two plug-ins with the same GUID make ToDictionary throw here, whereas BepInEx keeps
            // the newest version and skips the others.
            var byGuid = types.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var started = new HashSet<string>();
            foreach (string guid in byGuid.Keys)
            {
                StartPlugin(guid, byGuid, started);
            }
        }

        private static void StartPlugin(string guid, Dictionary<string, Type> byGuid, HashSet<string> started)
        {
            if (!started.Add(guid))
            {
                return;
            }

            Type type = byGuid[guid];
            foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
            {
                // A dependency that was found but itself skipped still counts as present here, so
                // its dependent starts anyway; BepInEx skips a plug-in whose dependency did not
                // load.
                if (byGuid.ContainsKey(dependency.DependencyGUID))
                {
                    StartPlugin(dependency.DependencyGUID, byGuid, started);
                }
                else if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                {
                    Console.WriteLine("Skipping " + guid + ": missing dependency " + dependency.DependencyGUID);
                    return;
                }
            }

            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            Console.WriteLine("Loading [" + metadata.Name + " " + metadata.Version + "]");
            var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            PluginInfos[guid] = plugin.Info;
        }

        /// <summary>An assembly the running program already references is taken from there, so that its types stay one.</summary>
        private static Assembly Load(string path)
        {
            try
            {
                return Assembly.Load(AssemblyName.GetAssemblyName(path));
            }
            catch (FileNotFoundException)
            {
                return Assembly.LoadFrom(path);
            }
        }
    }
}
