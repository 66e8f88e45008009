// Stand-in for BepInEx.Bootstrap.Chainloader: PluginInfos, and the host's way in: register other mods' GUIDs, then
// load a plugin DLL, which fills PluginInfos for every plugin in it before adding each to the manager GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject _manager;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object plugins live on; it survives scene loads.</summary>
        public static GameObject ManagerObject
        {
            get
            {
                if (_manager == null)
                {
                    _manager = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(_manager);
                    _manager.hideFlags = HideFlags.HideAndDontSave;
                }
                return _manager;
            }
        }

        internal static PluginInfo InfoOf(Type type, BepInPlugin meta) => new PluginInfo
        {
            Metadata = meta,
            Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList(),
        };

        /// <summary>Lists a mod that is present without loading any code of it (e.g. the ModMenu or InputUtils GUID).</summary>
        public static PluginInfo AddPluginInfo(string guid, string name, string version)
        {
            var info = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
            PluginInfos[guid] = info;
            return info;
        }

        /// <summary>
        /// Loads the plugin DLL at path: every BaseUnityPlugin type with BepInPlugin in it is entered in PluginInfos first,
        /// then each whose hard dependencies are present is added to the manager object (its Awake runs then).
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(string path)
        {
            Assembly asm = Assembly.LoadFrom(path);
            var found = new List<(Type type, BepInPlugin meta)>();
            foreach (Type t in asm.GetTypes())
            {
                if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                if (meta == null) continue;
                PluginInfos[meta.GUID] = InfoOf(t, meta);
                found.Add((t, meta));
            }
            var loaded = new List<BaseUnityPlugin>();
            foreach ((Type type, BepInPlugin meta) in found)
            {
                PluginInfo info = PluginInfos[meta.GUID];
                string missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null)
                {
                    string error = $"Could not load [{meta.Name} {meta.Version}] because it has a missing dependency: {missing}";
                    Logging.Logger.CreateLogSource("BepInEx").LogError(error);
                    PluginInfos.Remove(meta.GUID);
                    continue;
                }
                Logging.Logger.CreateLogSource("BepInEx").LogInfo($"Loading [{meta.Name} {meta.Version}]");
                loaded.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            }
            return loaded;
        }
    }
}
