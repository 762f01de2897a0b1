// Test helper: a fresh stand-in world and a freshly loaded plugin per test, as a new game process
// would have them (the plugin's static state and its Harmony patches are reset first).
using System;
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

        public Session()
        {
            World = World.Create();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            GUIUtility.keyboardControl = 0;
            Load();
        }

        /// <summary>Loads the plugin again in the same folder, as on the next start of the game.</summary>
        public Plugin Load()
        {
            if (Plugin != null) UnityEngine.Object.Destroy(Plugin.gameObject);
            new Harmony("renrinex.betterbetterui.features").UnpatchAll("renrinex.betterbetterui.features");
            foreach (Type t in new[] { typeof(Plugin), typeof(Plugin).Assembly.GetType("BetterBetterUI.Features") })
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Fields back to their defaults; readonly caches and lists emptied (tables of constants, the arrays, kept).
                    if (f.IsLiteral) continue;
                    if (!f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                    else if (!f.FieldType.IsArray) f.FieldType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(f.GetValue(null), null);
                }
            return Plugin = Host.LoadPlugin(Root);
        }

        public void Frame(params KeyCode[] keys) => Host.Frame(keys: keys);

        /// <summary>A player's state as the plugin packs it for its party RPCs, standing at (0, 0, z).</summary>
        public static string Packed(long id, string name, float hp, bool dead = false, float z = 2f) =>
            $"{id}|{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name))}|{hp}|100|50|100||{(dead ? 1 : 0)}|0|0|{z}";

        /// <summary>Changes a setting as a settings manager would, through the plugin's config file.</summary>
        public void Set<T>(string section, string key, T value) => Plugin.Config.Bind(section, key, value, "").Value = value;
    }
}
