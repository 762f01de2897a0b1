/*
 * Checks three plugin UI features, each on a fresh session: a stats line and a raised name on the
 * character select screen, a combined summary line in the armor tooltip built from equipped items,
 * and an XP bar with a level-up message driven by skill levels. Each test sets world state, runs
 * frames, then reads what the plugin drew or wrote.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ScreenTests
    {
        [Fact]
        public void CharacterSelectShowsTheProfileStatsUntilTheScreenCloses()
        {
            var s = new Session();
            Player.m_localPlayer = null;
            var profile = new PlayerProfile { m_playerName = "Alice" };
            // The stats go on the second profile, and 12.4 kills appears as "12" in the expected
            // text.
            profile.m_playerStats[0].m_stats[PlayerStatType.EnemyKills] = 12.4f;
            profile.m_playerStats[0].m_stats[PlayerStatType.Deaths] = 3f;
            profile.m_playerStats[0].m_stats[PlayerStatType.CraftsOrUpgrades] = 40f;
            profile.m_playerStats[0].m_stats[PlayerStatType.Builds] = 120f;
            FejdStartup startup = Example.World.CharacterSelect(new PlayerProfile(), profile);
            // Index 1 selects the profile that holds the stats, not the empty first one.
            startup.m_profileIndex = 1;
            ((RectTransform)startup.m_csName.transform).anchoredPosition = new Vector2(0f, 100f);
            s.Frame();
            Transform stats = startup.m_characterSelectScreen.transform.Find("BetterBetterUI_CharacterStats");
            Assert.Equal("Kills: 12   Deaths: 3   Crafts: 40   Builds: 120", stats.GetComponent<TextMeshProUGUI>().text);
            // While the screen is open the name sits 22 units higher, so 100 becomes 122.
            Assert.Equal(122f, ((RectTransform)startup.m_csName.transform).anchoredPosition.y);

            // Closing the screen must hide the stats line and put the name back at 100.
            startup.m_characterSelectScreen.SetActive(false);
            s.Frame();
            Assert.False(stats.gameObject.activeSelf);
            Assert.Equal(100f, ((RectTransform)startup.m_csName.transform).anchoredPosition.y);
        }

        [Fact]
        public void TheArmorTooltipGetsOneCombinedLine()
        {
            var s = new Session();
            Inventory inv = s.World.Local.GetInventory();
            inv.AddItem(new ItemDrop.ItemData { m_equipped = true, m_shared = { m_armor = 4f, m_movementModifier = -0.05f } }, 0, 0);
            inv.AddItem(new ItemDrop.ItemData { m_equipped = true, m_shared = { m_blockPower = 20f, m_movementModifier = -0.05f, m_damages = { m_slash = 25f } } }, 1, 0);
            // This item is not equipped, so its 50 armor is left out of the combined line.
            inv.AddItem(new ItemDrop.ItemData { m_shared = { m_armor = 50f } }, 2, 0);
            s.World.InventoryGui.m_visible = true;
            s.Frame();
            Example.Host.Frame(0.6f);
            // Movement adds both equipped items, -0.05 + -0.05 = -10%, and armor 4 comes only from
            // the first item.
            Assert.Equal("Armor\n<color=#ffd75e>Combined: Damage 25  |  Block 20  |  Armor 4  |  Movement -10%</color>",
                s.World.InventoryGui.m_armorText.GetComponentInParent<UITooltip>().m_text);
        }

        [Fact]
        public void TheXpBarFillsBySkillSumAndALevelUpIsAnnounced()
        {
            var s = new Session();
            var swords = new Skills.Skill { m_type = Skills.SkillType.Swords, m_level = 15f, m_progress = 0.4f };
            s.World.Local.GetSkills().GetSkillList().Add(swords);
            s.World.Local.GetSkills().GetSkillList().Add(new Skills.Skill { m_type = Skills.SkillType.Run, m_level = 4f });
            s.Frame();
            // The fill is the last textured rectangle drawn at y 1076, and its width is checked to
            // one decimal place.
            GUI.Drawn fill = GUI.Record.Last(d => d.Texture != null && d.Rect.y == 1076f);
            Assert.Equal(1920f * 0.94f, fill.Rect.width, 1);
            Assert.Equal((1f, 0.85f, 0.2f), (fill.Color.r, fill.Color.g, fill.Color.b));

            // Raising Swords from 15 to 17 must bring the announcement after a later frame.
            swords.m_level = 17f;
            Example.Host.Frame(0.3f);
            Assert.Equal("Character level 2 reached!", s.World.Messages.m_shown.Last());
        }
    }
}
