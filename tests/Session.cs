// Test helper: a fresh stand-in world and a freshly loaded plugin per test, as a new game process
// would have them (the plugin's static state and its Harmony patches are reset first).
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BetterBetterUI;
using Example;
using HarmonyLib;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class Session
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "betterbetterui-tests-" + Guid.NewGuid().ToString("N"));
        public World World;
        public Plugin Plugin;
        public string ConfigFile => Path.Combine(Root, "config", "renrinex.betterbetterui.cfg");

        public Session(bool load = true)
        {
            World = World.Create();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            GUIUtility.keyboardControl = 0;
            if (load) Load();
        }

        /// <summary>Loads the plugin again in the same folder, as on the next start of the game.</summary>
        public Plugin Load()
        {
            if (Plugin != null) UnityEngine.Object.Destroy(Plugin.gameObject);
            new Harmony("renrinex.betterbetterui.features").UnpatchAll("renrinex.betterbetterui.features");
            foreach (Type t in new[] { typeof(Plugin), typeof(Plugin).Assembly.GetType("BetterBetterUI.Features") })
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsLiteral) continue;
                    if (f.IsInitOnly) (f.GetValue(null) as IDictionary)?.Clear();
                    if (f.IsInitOnly && !f.FieldType.IsArray) (f.GetValue(null) as IList)?.Clear();
                    if (f.IsInitOnly && f.GetValue(null) is System.Collections.Generic.HashSet<int> set) set.Clear();
                    if (!f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                }
            return Plugin = Host.LoadPlugin(Root);
        }

        public void Frame(params KeyCode[] keys) => Host.Frame(keys: keys);

        /// <summary>Changes a setting as a settings manager would, through the plugin's config file.</summary>
        public void Set<T>(string section, string key, T value) => Plugin.Config.Bind(section, key, value, "").Value = value;
    }
}
