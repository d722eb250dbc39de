// Stand-in for TextMesh Pro (namespace TMPro): 3D text components that hold their text, colour,
// size and layout settings as set. Nothing is drawn. The font asset has no glyph table, so it
// reports every character as present.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        Center
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    public class TMP_FontAsset : Object
    {
        public bool HasCharacter(char character) => true;
    }

    public class TMP_Text : MonoBehaviour
    {
        private static readonly TMP_FontAsset _defaultFont = new TMP_FontAsset { name = "Default Font" };

        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public bool enableAutoSizing { get; set; }
        public bool raycastTarget { get; set; } = true;
        public TMP_FontAsset font { get; set; } = _defaultFont;
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
