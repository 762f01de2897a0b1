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
            foreach (GUI.Drawn d in GUI.Record.Where(d => d.Text != null)) System.Console.WriteLine("[drawn] " + d.Text);

            // The inventory with a quality-3 sword and a worn axe, then a chest under the crosshair.
            world.Local.GetInventory().AddItem(new ItemDrop.ItemData { m_quality = 3, m_shared = { m_maxQuality = 4 } }, 0, 0);
            world.Local.GetInventory().AddItem(new ItemDrop.ItemData { m_durability = 20f, m_shared = { m_useDurability = true } }, 1, 0);
            world.InventoryGui.m_visible = true;
            Host.Frame();
            world.InventoryGui.m_visible = false;
            Transform slots = world.PlayerGrid.transform;
            System.Console.WriteLine("[inventory] slot 1 quality: " + slots.GetChild(0).Find("quality").GetComponent<TMPro.TextMeshProUGUI>().text);
            System.Console.WriteLine("[inventory] slot 2 durability colour: " + slots.GetChild(1).Find("durability").GetComponent<GuiBar>().m_bar.GetComponent<UnityEngine.UI.Image>().color);
            world.Chest.m_inventory.AddItem(new ItemDrop.ItemData(), 0, 0);
            world.Local.m_hovering = world.Chest.gameObject;
            Host.Frame();
            System.Console.WriteLine("[hover] " + world.Hud.m_hoverName.text.Replace("\n", " / "));

            // An alerted level-3 enemy 20 m ahead, being tamed.
            var enemyObject = new GameObject("Greydwarf", typeof(BaseAI), typeof(Tameable));
            enemyObject.GetComponent<BaseAI>().m_alerted = true;
            enemyObject.GetComponent<Tameable>().m_tameness = 40f;
            Character enemy = enemyObject.AddComponent<Character>();
            enemy.m_name = "Greydwarf";
            enemy.m_level = 3;
            enemy.m_health = 60f;
            enemy.transform.position = new Vector3(3f, 0f, 20f);
            Host.Frame();
            foreach (TMPro.TextMeshProUGUI text in EnemyHud.instance.GetComponentsInChildren<TMPro.TextMeshProUGUI>())
                System.Console.WriteLine($"[enemy hud] {text.name}: {text.text} {text.color}");
            foreach (string message in world.Messages.m_shown) System.Console.WriteLine("[message] " + message);
        }
    }
}
