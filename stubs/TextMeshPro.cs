// Stand-in for TextMeshPro (TMPro): the text components the plug-in creates and reads. Nothing is
// drawn; the text and its style are only stored.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextAlignmentOptions { TopLeft, Left, MidlineLeft, Center }

    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
