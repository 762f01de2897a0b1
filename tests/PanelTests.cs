/*
 * Checks the party panel by reading GUI.Record for labels, the bars filled in green, orange and
 * red, the guardian power icon, and the marks for dead, distant or stale members.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PanelTests
    {
        /// <summary>
        /// Bar fills are matched against these colours to within 1e-4 in Filled.
        /// </summary>
        private static readonly Color Green = new Color(0.11f, 0.73f, 0.05f), Orange = new Color(0.73f, 0.35f, 0.05f), Red = new Color(0.73f, 0.11f, 0.05f);

        /// <summary>
        /// Distinct drops repeated texts and keeps the order in which they first appear.
        /// </summary>
        private static string[] Labels() => GUI.Record.Where(d => d.Text != null).Select(d => d.Text).Distinct().ToArray();
        private static bool Filled(Color c) => GUI.Record.Any(d => d.Texture != null && Math.Abs(d.Color.r - c.r) < 1e-4f && Math.Abs(d.Color.g - c.g) < 1e-4f && Math.Abs(d.Color.b - c.b) < 1e-4f);

        [Fact]
        public void DrawsSelfThenMembersWithHpTextBarsAndPowerIcon()
        {
            var s = new Session();
            var atlas = new Texture2D(128, 128);
            s.World.Local.m_guardianPower = "GP_Eikthyr";
            ObjectDB.instance.m_StatusEffects.Add(new StatusEffect { name = "GP_Eikthyr", m_icon = new Sprite { texture = atlas, textureRect = new Rect(0f, 0f, 64f, 64f) } });
            s.Frame(KeyCode.J);
            s.World.Teammate.m_health = 30f;
            var carol = new ZRoutedRpc(3003L);
            carol.InvokeRoutedRPC(1001L, "IcyBetterBetterUI_Add", Session.Packed(3, "Carol", 20f));
            s.Frame();
            // Self comes first, then members in the order they joined. Each gets an HP line of
            // current / max followed by the percentage.
            Assert.Equal(new[] { "Alice", "100 / 100  100%", "Bob", "30 / 100  30%", "Carol", "20 / 100  20%" }, Labels());
            Assert.True(Filled(Green) && Filled(Orange) && Filled(Red));
            // The power icon's sprite texture must itself be drawn.
            Assert.Contains(GUI.Record, d => d.Texture == atlas);
            Rect hp = GUI.Record.Last(d => d.Text == "100 / 100  100%").Rect;
            Assert.Equal((20f, 204f), (hp.x, hp.y));

            carol.InvokeRoutedRPC(1001L, "IcyBetterBetterUI_Sync", Session.Packed(3, "Carol", 0f, dead: true));
            s.World.Teammate.transform.position = new Vector3(0f, 0f, 90f);
            s.Set("Party", "ShowHpBar", false);
            s.Set("Party", "ShowStaminaBar", false);
            s.Frame();
            // A dead Sync marks Carol with ☠, and Bob, moved 90 units away, gets an arrow.
            Assert.Contains("Carol  ☠", Labels());
            Assert.Contains("Bob  →", Labels());
            // With both bars off, no texture except the icon is drawn in the top 500 pixels.
            Assert.DoesNotContain(GUI.Record, d => d.Texture != null && d.Texture != atlas && d.Rect.y < 500f);
        }

        [Fact]
        public void AStaleMemberIsHiddenUnlessOfflineMembersAreShown()
        {
            var s = new Session();
            s.Frame();
            new ZRoutedRpc(3003L).InvokeRoutedRPC(1001L, "IcyBetterBetterUI_Add", Session.Packed(3, "Carol", 80f));
            // After 31 s without a Sync, Carol is hidden. With ShowOfflineMembers on she comes
            // back with the arrow mark.
            Example.Host.Frame(31f);
            Assert.DoesNotContain("Carol", Labels());
            s.Set("Party", "ShowOfflineMembers", true);
            s.Frame();
            Assert.Contains("Carol  →", Labels());
        }

        [Fact]
        public void TheToggleKeyHidesAndShowsThePanelAndDisablingDrawsNothing()
        {
            var s = new Session();
            s.Set("Party", "TogglePanelKey", new BepInEx.Configuration.KeyboardShortcut(KeyCode.P));
            s.Frame(KeyCode.J);
            Assert.Contains("Bob", Labels());
            s.Frame(KeyCode.P);
            Assert.Empty(Labels());
            s.Frame(KeyCode.P);
            Assert.Contains("Bob", Labels());
            s.Set("Party", "Enabled", false);
            s.Frame();
            Assert.Empty(Labels());
        }
    }
}
