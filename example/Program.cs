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
            BetterBetterUI.Plugin plugin = Host.LoadPlugin(Path.Combine(Path.GetTempPath(), "betterbetterui-example-" + Guid.NewGuid().ToString("N")));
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

            // Equipped armor with the inventory open, and skills that raise the character level.
            world.Local.GetInventory().AddItem(new ItemDrop.ItemData { m_equipped = true, m_shared = { m_armor = 6f, m_movementModifier = -0.05f } }, 2, 0);
            var swords = new Skills.Skill { m_type = Skills.SkillType.Swords, m_level = 18f, m_progress = 0.5f };
            world.Local.GetSkills().GetSkillList().Add(swords);
            world.InventoryGui.m_visible = true;
            Host.Frame(0.6f);
            world.InventoryGui.m_visible = false;
            System.Console.WriteLine("[tooltip] " + world.InventoryGui.m_armorText.GetComponentInParent<UITooltip>().m_text.Replace("\n", " / "));
            swords.m_level = 21f;
            Host.Frame(0.3f);
            GUI.Drawn xp = GUI.Record.Last(d => d.Texture != null && d.Rect.y >= Screen.height - 8f);
            System.Console.WriteLine($"[xp bar] filled {xp.Rect.width / Screen.width:P0}");
            foreach (string message in world.Messages.m_shown) System.Console.WriteLine("[message] " + message);

            // HUD edit mode: F7, drag the health bar 40 px right, scroll over it, F7 again.
            Host.Frame(keys: new[] { KeyCode.F7 });
            Host.Frame(0.02f, null, Host.Mouse(EventType.MouseDown, 100f, 1040f), Host.Mouse(EventType.MouseDrag, 140f, 1040f), Host.Mouse(EventType.MouseUp, 140f, 1040f), Host.Mouse(EventType.ScrollWheel, 140f, 1040f, -4f));
            Host.Frame(keys: new[] { KeyCode.F7 });
            System.Console.WriteLine($"[hud edit] health bar at {world.Hud.m_healthBarRoot.anchoredPosition}, scale {world.Hud.m_healthBarRoot.localScale.x}");
            System.Console.WriteLine("[hud edit] saved: " + string.Join(", ", File.ReadAllLines(plugin.Config.ConfigFilePath).Where(l => l.StartsWith("HealthBar."))));

            // The character select screen: no local player, the selected profile's stats under its name.
            Player.m_localPlayer = null;
            var profile = new PlayerProfile { m_playerName = "Alice" };
            profile.m_playerStats[0].m_stats[PlayerStatType.EnemyKills] = 42f;
            profile.m_playerStats[0].m_stats[PlayerStatType.Deaths] = 3f;
            FejdStartup startup = World.CharacterSelect(profile);
            Host.Frame();
            System.Console.WriteLine("[character select] " + startup.m_characterSelectScreen.transform.Find("BetterBetterUI_CharacterStats").GetComponent<TMPro.TextMeshProUGUI>().text);
        }
    }
}
