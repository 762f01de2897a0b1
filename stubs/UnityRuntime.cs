// Stand-in for the Unity engine's frame, input, immediate-mode GUI, assets and physics, which
// cannot be had here. Not a renderer: the host sets the frame's time, keys and GUI event, and GUI
// keeps a readable record of what was drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode { None = 0, J = 106, P = 112, F7 = 288 }

    public static class Time
    {
        /// <summary>Seconds since the start; the host advances it each frame.</summary>
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        /// <summary>Keys pressed down in the current frame; the host fills it.</summary>
        public static readonly HashSet<KeyCode> KeysDownThisFrame = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => KeysDownThisFrame.Contains(key);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        /// <summary>The event of the current OnGUI pass; the host sets it.</summary>
        public static Event current { get; set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public void Use() => type = EventType.Used;
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public Font font { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; font = other.font; alignment = other.alignment;
            wordWrap = other.wordWrap; clipping = other.clipping; normal.textColor = other.normal.textColor;
        }

        /// <summary>Size of the text at this font size: a fixed average glyph width, one line high.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2((content.text ?? "").Length * size * 0.55f + 4f, size * 1.25f);
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 13, wordWrap = true, normal = { textColor = Color.white } };
    }

    public static class GUI
    {
        /// <summary>One thing drawn: a label's text or a texture, where, in which colour.</summary>
        public class Drawn
        {
            public string Text;
            public Texture Texture;
            public Rect Rect;
            public Color Color;
            public override string ToString() => Text != null ? $"label \"{Text}\" at {Rect}" : $"texture {Texture?.name} at {Rect} colour {Color}";
        }

        /// <summary>What was drawn since the host last cleared it.</summary>
        public static readonly List<Drawn> Record = new List<Drawn>();
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) =>
            Record.Add(new Drawn { Text = text, Rect = position, Color = style.normal.textColor * color });

        public static void DrawTexture(Rect position, Texture image) =>
            Record.Add(new Drawn { Texture = image, Rect = position, Color = color });

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            Record.Add(new Drawn { Texture = image, Rect = position, Color = color });
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public static class Resources
    {
        /// <summary>Assets loaded in the game; the host adds them.</summary>
        public static readonly List<Object> Loaded = new List<Object>();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Loaded.OfType<T>().ToArray();
    }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component { }

    /// <summary>An axis-aligned box around its transform's position.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
    }

    public static class Physics
    {
        /// <summary>Nearest box collider of the active scene that the ray enters within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float best = float.MaxValue;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                Vector3 c = box.transform.position + box.center, h = box.size * 0.5f;
                // As in the engine, a ray that starts inside a collider does not hit it.
                if (Math.Abs(origin.x - c.x) <= h.x && Math.Abs(origin.y - c.y) <= h.y && Math.Abs(origin.z - c.z) <= h.z) continue;
                float near = 0f, far = maxDistance;
                if (!Slab(origin.x, direction.x, c.x - h.x, c.x + h.x, ref near, ref far)
                    || !Slab(origin.y, direction.y, c.y - h.y, c.y + h.y, ref near, ref far)
                    || !Slab(origin.z, direction.z, c.z - h.z, c.z + h.z, ref near, ref far)
                    || near >= best) continue;
                best = near;
                hitInfo = new RaycastHit { collider = box, distance = near, point = origin + direction * near };
            }
            return hitInfo.collider != null;
        }

        private static bool Slab(float o, float d, float min, float max, ref float near, ref float far)
        {
            if (Math.Abs(d) < 1e-8f) return o >= min && o <= max;
            float t1 = (min - o) / d, t2 = (max - o) / d;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            return near <= far;
        }
    }
}
