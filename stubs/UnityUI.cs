// Stand-in for Unity's UI graphics (UnityEngine.UI) and the TextMeshPro text component, which
// cannot be had here: plain components holding what the plugin sets and reads.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}

namespace TMPro
{
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3 }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514, Left = 513 }

    /// <summary>A UI text label.</summary>
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 24f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Ellipsis;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
    }
}
