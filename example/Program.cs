// The example: loads the plugin into the stand-in world, presses J at the teammate on one frame
// and prints what the plugin logged, the messages it showed and the text it drew.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            World world = World.Create();
            Host.LoadPlugin(Path.Combine(Path.GetTempPath(), "betterbetterui-example-" + Guid.NewGuid().ToString("N")));
            world.TeammatePeer.Register<string>("IcyBetterBetterUI_Add", (sender, data) => System.Console.WriteLine($"[teammate] Add from peer {sender}"));
            Host.Frame();
            Host.Frame(keys: new[] { KeyCode.J });
            Host.Frame();
            foreach (string message in world.Messages.m_shown) System.Console.WriteLine("[message] " + message);
            foreach (GUI.Drawn d in GUI.Record.Where(d => d.Text != null)) System.Console.WriteLine("[drawn] " + d.Text);
        }
    }
}
