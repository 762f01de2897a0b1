/*
 * Drives the F7 HUD editor with mouse events and checks both the moved RectTransforms and the
 * offsets and scales written to the config file. F7 frees the cursor and blocks player input; F7
 * again locks the HUD and gives both back. Drags and scrolls run as their own Example.Host frames
 * between Session frames.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HudEditTests
    {
        /// <summary>
        /// One 0.02 s frame carries press, drag and release together. Positions are GUI
        /// coordinates, with y growing downward.
        /// </summary>
        private static void Drag(float fromX, float fromY, float toX, float toY) => Example.Host.Frame(0.02f, null,
            Example.Host.Mouse(EventType.MouseDown, fromX, fromY), Example.Host.Mouse(EventType.MouseDrag, toX, toY), Example.Host.Mouse(EventType.MouseUp, toX, toY));
        private static void Scroll(float x, float y, float delta) => Example.Host.Frame(0.02f, null, Example.Host.Mouse(EventType.ScrollWheel, x, y, delta));

        [Fact]
        public void F7DragAndF7AgainMovesAnElementAndSavesIt()
        {
            var s = new Session();
            s.World.Canvas.scaleFactor = 2f;
            s.Set("HudEditor", "DumpHudHierarchyOnEdit", true);
            var log = new StringWriter();
            TextWriter console = System.Console.Out;
            System.Console.SetOut(log);
            // Console output is captured only for the F7 frame, where the hierarchy dump is
            // written. The finally block restores the console even if the frame throws.
            try { s.Frame(KeyCode.F7); } finally { System.Console.SetOut(console); }
            Assert.Contains("HUD element: HealthBar", log.ToString());
            Assert.StartsWith("HUD edit:", s.World.Messages.m_shown.Last());
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            Assert.False(s.World.Local.TakeInput());

            Drag(200f, 1000f, 300f, 960f);
            s.Frame();
            // The drag moved 100 right and 40 up. With a canvas scale factor of 2 that is (50,
            // 20), so the bar goes from (160, 40) to (210, 60).
            Assert.Equal(new Vector2(210f, 60f), s.World.Hud.m_healthBarRoot.anchoredPosition);
            s.Frame(KeyCode.F7);
            Assert.Equal("HUD locked", s.World.Messages.m_shown.Last());
            Assert.True(s.World.Local.TakeInput());
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
            string saved = File.ReadAllText(s.ConfigFile);
            Assert.Contains("HealthBar.OffsetX = 50", saved);
            Assert.Contains("HealthBar.OffsetY = 20", saved);

            s.Set("HudEditor", "HealthBar.Enabled", false);
            s.Frame();
            // Disabling the element puts it back at its unedited position (160, 40).
            Assert.Equal(new Vector2(160f, 40f), s.World.Hud.m_healthBarRoot.anchoredPosition);
        }

        [Fact]
        public void ScrollScalesWithinItsRangeAndExcludedNamesAreNotPicked()
        {
            var s = new Session();
            s.Set("HudEditor", "AutoDetectExcludedNames", "Minimap");
            s.Frame(KeyCode.F7);
            Scroll(100f, 1040f, -100f);
            s.Frame();
            // A scroll of -100 grows the scale and +100 shrinks it. Both stop at the range ends,
            // 2.5 and 0.5.
            Assert.Equal(2.5f, s.World.Hud.m_healthBarRoot.localScale.x);
            Scroll(100f, 1040f, 100f);
            s.Frame();
            Assert.Equal(0.5f, s.World.Hud.m_healthBarRoot.localScale.x);

            Drag(1800f, 130f, 1700f, 130f);
            // Minimap is excluded from picking, so a drag over it leaves its offset at 0.
            Assert.Contains("Minimap.OffsetX = 0", File.ReadAllText(s.ConfigFile));
            Drag(1800f, 30f, 1700f, 30f);
            // At y 30 the drag hits StatusEffects instead, and its offset takes the 100-pixel move
            // to the left.
            Assert.Contains("StatusEffects.OffsetX = -100", File.ReadAllText(s.ConfigFile));
        }

        [Fact]
        public void ThePartyPanelAndTheXpBarAreDraggedAndScaled()
        {
            var s = new Session();
            s.Frame(KeyCode.F7);
            Drag(40f, 210f, 140f, 260f);
            s.Frame();
            Rect hp = GUI.Record.Last(d => d.Text == "100 / 100  100%").Rect;
            // The drag's (100, 50) moves the panel's HP label from (20, 204) to (120, 254).
            Assert.Equal((120f, 254f), (hp.x, hp.y));
            string saved = File.ReadAllText(s.ConfigFile);
            Assert.Contains("PartyFrame.OffsetX = 120", saved);
            Assert.Contains("PartyFrame.OffsetY = -250", saved);

            Drag(1000f, 1078f, 1000f, 1068f);
            Scroll(1000f, 1066f, -10f);
            saved = File.ReadAllText(s.ConfigFile);
            // A drag 10 pixels up at the bottom edge gives OffsetY 10, and the scroll of -10 gives
            // scale 1.5.
            Assert.Contains("XPBar.OffsetY = 10", saved);
            Assert.Contains("XPBar.Scale = 1.5", saved);
        }

        [Fact]
        public void ARebuiltElementKeepsItsOffsetAndScaleOneRestoresItsSize()
        {
            var s = new Session();
            s.Set("HudEditor", "HealthBar.OffsetX", 50f);
            s.Set("HudEditor", "HealthBar.Scale", 1.5f);
            s.Frame();
            Transform root = s.World.Hud.m_healthBarRoot.parent;
            UnityEngine.Object.Destroy(s.World.Hud.m_healthBarRoot.gameObject);
            // Replaces the destroyed bar with a new element at the unedited (160, 40), as happens
            // when the HUD is rebuilt.
            s.World.Hud.m_healthBarRoot = Example.World.Element("HealthBar", root, Vector2.zero, new Vector2(160f, 40f), new Vector2(240f, 30f));
            Example.Host.Frame(2.5f);
            // After 2.5 s the saved offset is on the new element: 160 + 50 = 210.
            Assert.Equal(new Vector2(210f, 40f), s.World.Hud.m_healthBarRoot.anchoredPosition);

            s.Set("HudEditor", "HealthBar.OffsetX", 0f);
            s.Frame();
            s.Set("HudEditor", "HealthBar.Scale", 1f);
            s.Frame();
            Assert.Equal((new Vector2(160f, 40f), 1f), (s.World.Hud.m_healthBarRoot.anchoredPosition, s.World.Hud.m_healthBarRoot.localScale.x));
        }
    }
}
