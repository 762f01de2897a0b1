/*
 * Checks the enemy nameplate built under EnemyHud. Each test opens a Session, spawns a Character
 * whose GameObject also carries a BaseAI, runs frames, and then finds the plate's children by
 * name. A setting changed with Session.Set shows on the next Frame.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class EnemyHudTests
    {
        /// <summary>
        /// The enemy stands on the z axis, so z is its distance. Its health is left unset, and the
        /// first test reads that as 100 / 100.
        /// </summary>
        private static Character Enemy(string name, int level, float z)
        {
            var go = new GameObject(name, typeof(BaseAI));
            Character c = go.AddComponent<Character>();
            c.m_name = name;
            c.m_level = level;
            c.transform.position = new Vector3(0f, 0f, z);
            return c;
        }

        /// <summary>
        /// Single throws unless there is exactly one plate, so every lookup also checks that only
        /// one enemy plate was made.
        /// </summary>
        private static Transform Plate() => EnemyHud.instance.transform.Cast<Transform>().Single(t => t.name == "EnemyHudBase(Clone)");
        private static Transform Line(string name) => Plate().Find("Health").Find(name);
        private static string Text(Transform t) => t.GetComponent<TextMeshProUGUI>().text;

        [Fact]
        public void AnAlertedLevelThreeEnemyGetsStarsRedNameScaledBarAndHpText()
        {
            var s = new Session();
            Character enemy = Enemy("Greydwarf", 3, 20f);
            enemy.GetComponent<BaseAI>().m_alerted = true;
            s.Frame();
            TextMeshProUGUI name = Plate().Find("Name").GetComponent<TextMeshProUGUI>();
            // Level 3 gives two stars, one for each level above the first, inside a gold colour
            // tag before the name. The vanilla level_3 icon is hidden instead.
            Assert.Equal("<color=#ffd75e>★★</color> Greydwarf", name.text);
            Assert.Equal((1f, 0.25f, 0.2f), (name.color.r, name.color.g, name.color.b));
            Assert.Equal(18f, ((RectTransform)name.transform).anchoredPosition.y);
            Assert.False(Plate().Find("level_3").gameObject.activeSelf);
            var health = (RectTransform)Plate().Find("Health");
            Assert.True(health.sizeDelta == new Vector2(110f, 9.9f));
            Assert.False(health.Find("Background").gameObject.activeSelf);
            Assert.Equal("100 / 100", Text(Line("BetterBetterUI_EnemyHp")));
            Assert.Equal(11f, Line("BetterBetterUI_EnemyHp").GetComponent<TextMeshProUGUI>().fontSize);

            enemy.m_health = 40f;
            s.Frame();
            Assert.Equal("40 / 100", Text(Line("BetterBetterUI_EnemyHp")));
            // The fast bar's width follows health: 110 × 40 / 100 = 44, compared to three
            // decimals.
            Assert.Equal(44f, health.Find("health_fast").GetComponent<GuiBar>().m_bar.sizeDelta.x, 3);
            // A redraw after damage must leave the star prefix exactly as it was.
            Assert.Equal("<color=#ffd75e>★★</color> Greydwarf", name.text);
        }

        [Fact]
        public void TheTamingLineShowsWhileTamingAndGoesOnceTamed()
        {
            var s = new Session();
            Character boar = Enemy("Boar", 1, 5f);
            boar.gameObject.AddComponent<Tameable>().m_tameness = 42.7f;
            s.Frame();
            Assert.Equal("Boar", Plate().Find("Name").GetComponent<TextMeshProUGUI>().text);
            // Tameness 42.7 shows as 42%, so the percentage is cut down, not rounded.
            Assert.Equal("Taming: 42%", Text(Line("BetterBetterUI_TamePercent")));
            boar.m_tamed = true;
            s.Frame();
            // Once tamed, the line is deactivated but still exists, so Line still finds it.
            Assert.False(Line("BetterBetterUI_TamePercent").gameObject.activeSelf);
        }

        [Fact]
        public void HpTextOffHidesItAndStyleZeroKeepsTheVanillaIcons()
        {
            var s = new Session();
            Enemy("Troll", 2, 5f);
            s.Frame();
            s.Set("EnemyLevelDisplay", "ShowHpText", false);
            s.Set("EnemyLevelDisplay", "AlwaysShowDistance", 0f);
            s.Frame();
            Assert.False(Line("BetterBetterUI_EnemyHp").gameObject.activeSelf);
            // An AlwaysShowDistance of 0 leaves EnemyHud's show distance at 10.
            Assert.Equal(10f, EnemyHud.instance.m_maxShowDistance);

            var t = new Session();
            t.Set("EnemyLevelDisplay", "Style", 0);
            Enemy("Troll", 2, 5f);
            t.Frame();
            Assert.Equal("Troll", Plate().Find("Name").GetComponent<TextMeshProUGUI>().text);
            // With Style 0 the name stays plain and the vanilla level_2 icon stays active.
            Assert.True(Plate().Find("level_2").gameObject.activeSelf);
        }
    }
}
