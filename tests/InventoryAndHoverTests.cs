/*
 * Checks the inventory grid's quality stars and durability bars, and the hover lines added for
 * chests, fermenters, cooking stations and plants. Grids are filled through an open InventoryGui
 * or through UpdateInventory. Hover text is read from the Hud after one frame with the target
 * under the player's hover.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class InventoryAndHoverTests
    {
        /// <summary>
        /// A durability of -1 turns durability off for the item; any value of 0 or more turns it
        /// on.
        /// </summary>
        private static ItemDrop.ItemData Item(int quality, int maxQuality, float durability = -1f) => new ItemDrop.ItemData
        {
            m_quality = quality,
            m_durability = durability,
            m_shared = new ItemDrop.SharedData { m_maxQuality = maxQuality, m_useDurability = durability >= 0f },
        };
        private static TextMeshProUGUI Quality(InventoryGrid grid, int slot) => grid.transform.GetChild(slot).Find("quality").GetComponent<TextMeshProUGUI>();
        private static GuiBar Durability(InventoryGrid grid, int slot) => grid.transform.GetChild(slot).Find("durability").GetComponent<GuiBar>();
        private static Color BarColor(InventoryGrid grid, int slot) => Durability(grid, slot).m_bar.GetComponent<Image>().color;

        [Fact]
        public void TheOpenInventoryShowsStarsAndDurabilityColours()
        {
            var s = new Session();
            Inventory inv = s.World.Local.GetInventory();
            inv.AddItem(Item(3, 4), 0, 0);
            inv.AddItem(Item(1, 1), 1, 0);
            inv.AddItem(Item(1, 1, 100f), 2, 0);
            inv.AddItem(Item(1, 1, 60f), 3, 0);
            inv.AddItem(Item(1, 1, 30f), 4, 0);
            inv.AddItem(Item(1, 1, 20f), 5, 0);
            inv.AddItem(Item(1, 1, 5f), 6, 0);
            s.World.InventoryGui.m_visible = true;
            s.Frame();
            InventoryGrid grid = s.World.PlayerGrid;
            // Quality 3 of a possible 4 gives three stars, while an item whose maximum quality is
            // 1 gets an empty label.
            Assert.Equal("★★★", Quality(grid, 0).text);
            Assert.True(Quality(grid, 0).enabled);
            Assert.Equal("", Quality(grid, 1).text);
            // At durability 100 the bar is hidden; at 60 it fills to 0.6.
            Assert.False(Durability(grid, 2).gameObject.activeSelf);
            Assert.Equal(0.6f, Durability(grid, 3).m_value, 3);
            // The colour steps from green at 60 to yellow at 30, orange at 20 and red at 5.
            Assert.Equal((0.11f, 0.73f), (BarColor(grid, 3).r, BarColor(grid, 3).g));
            Assert.Equal((0.85f, 0.73f), (BarColor(grid, 4).r, BarColor(grid, 4).g));
            Assert.Equal((0.73f, 0.35f), (BarColor(grid, 5).r, BarColor(grid, 5).g));
            Assert.Equal((0.73f, 0.11f), (BarColor(grid, 6).r, BarColor(grid, 6).g));
        }

        [Fact]
        public void TheHotbarGetsStarsOnlyWhenHotbarStarsAreOn()
        {
            var s = new Session();
            var inv = new Inventory(8, 1);
            inv.AddItem(Item(2, 4), 0, 0);
            InventoryGrid hotbar = new GameObject("HotbarGrid", typeof(RectTransform), typeof(InventoryGrid)).GetComponent<InventoryGrid>();
            s.Set("ItemLevelStars", "HotbarEnabled", false);
            hotbar.UpdateInventory(inv, s.World.Local, null);
            // With HotbarEnabled off this grid shows the quality as a number; with it on, it shows
            // one star per level.
            Assert.Equal("2", Quality(hotbar, 0).text);
            s.Set("ItemLevelStars", "HotbarEnabled", true);
            hotbar.UpdateInventory(inv, s.World.Local, null);
            Assert.Equal("★★", Quality(hotbar, 0).text);
        }

        private static string Hover(Session s, Component target)
        {
            s.World.Local.m_hovering = target.gameObject;
            // A 0.3 s frame lets the Hud rebuild its hover text for the new target.
            Example.Host.Frame(0.3f);
            return s.World.Hud.m_hoverName.text;
        }

        [Fact]
        public void AChestShowsItsFullnessInEachStyle()
        {
            var s = new Session();
            for (int i = 0; i < 14; i++) s.World.Chest.m_inventory.AddItem(Item(1, 1), i % 5, i / 5);
            // 14 items in a 5-wide layout fill rows 0 to 2. With 20 slots that leaves 6 free,
            // which the other styles show as 70% used or 14 / 20.
            Assert.Equal("Chest\n[E] Open\nFree slots: 6 / 20", Hover(s, s.World.Chest));
            s.Set("HoverText", "ContainerStyle", 1);
            Assert.EndsWith("\n70% used", Hover(s, s.World.Chest));
            s.Set("HoverText", "ContainerStyle", 2);
            Assert.EndsWith("\n14 / 20", Hover(s, s.World.Chest));
            s.Set("HoverText", "Enabled", false);
            // With HoverText off, only the chest's own lines remain.
            Assert.Equal("Chest\n[E] Open", Hover(s, s.World.Chest));
        }

        [Fact]
        public void FermenterCookingStationAndPlantShowTheirTimes()
        {
            var s = new Session();
            DateTime now = ZNet.instance.GetTime();
            s.World.Fermenter.m_startTime = now.AddSeconds(-2274);
            // Started 2274 s ago with 2:06 (126 s) left, the full time is 2400 s. 2274 / 2400 ≈
            // 94.75, which shows as 95% done.
            Assert.Equal("Fermenter (Fermenting)\n2:06 remaining", Hover(s, s.World.Fermenter));
            s.Set("HoverText", "FermenterStyle", 1);
            Assert.EndsWith("\n95% done", Hover(s, s.World.Fermenter));
            s.World.Fermenter.m_startTime = now.AddSeconds(-3000);
            Assert.EndsWith("\nFermentation done", Hover(s, s.World.Fermenter));

            s.World.CookingStation.m_slots[0] = new CookingStation.Slot { m_item = "RawMeat", m_cookedTime = 125.2f };
            // The cooking slot's remaining time uses the same m:ss form.
            Assert.Equal("Cooking station\n2:06 remaining", Hover(s, s.World.CookingStation));

            s.World.Plant.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().AddSeconds(-2246.2).Ticks);
            // Plant time is stored in the ZDO as ticks, and the remaining grow time is shown in
            // minutes and seconds. Moving net time on by 1000 s leaves only "Fully grown".
            Assert.Equal("Sapling (Healthy)\nFully grown in 12m 34s", Hover(s, s.World.Plant));
            ZNet.instance.m_netTime += 1000;
            Assert.EndsWith("\nFully grown", Hover(s, s.World.Plant));
        }
    }
}
