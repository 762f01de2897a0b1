// Stand-in host: does the part of the BepInEx loader and of the Unity engine's frame loop that the
// plugin needs, over the stand-ins in stubs/. It is not the game.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BetterBetterUI;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        /// <summary>Loads the plugin as BepInEx does: a manager object with the Plugin component, whose Awake runs.</summary>
        public static Plugin LoadPlugin(string bepInExRoot)
        {
            Paths.BepInExRootPath = bepInExRoot;
            Directory.CreateDirectory(Paths.ConfigPath);
            return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>
        /// One engine frame: time advances, the keys are down, every active object gets Update and
        /// LateUpdate, then OnGUI runs for Layout, each given event and Repaint.
        /// </summary>
        public static void Frame(float deltaTime = 0.02f, IEnumerable<KeyCode> keys = null, params Event[] events)
        {
            Time.realtimeSinceStartup += deltaTime;
            if (ZNet.instance != null) ZNet.instance.m_netTime += deltaTime;
            Input.KeysDownThisFrame.Clear();
            if (keys != null) Input.KeysDownThisFrame.UnionWith(keys);
            Send("Update");
            Send("LateUpdate");
            GUI.Record.Clear();
            var passes = new List<Event> { new Event { type = EventType.Layout } };
            passes.AddRange(events);
            passes.Add(new Event { type = EventType.Repaint });
            foreach (Event e in passes)
            {
                Event.current = e;
                Send("OnGUI");
            }
            Input.KeysDownThisFrame.Clear();
        }

        /// <summary>A mouse event at a GUI position (y down), with a scroll delta for ScrollWheel.</summary>
        public static Event Mouse(EventType type, float x, float y, float scroll = 0f) =>
            new Event { type = type, button = 0, mousePosition = new Vector2(x, y), delta = new Vector2(0f, scroll) };

        private static void Send(string message)
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
                if (go.activeInHierarchy) go.SendMessage(message);
        }
    }
}
