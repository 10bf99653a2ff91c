// Stand-in for TextMeshPro (TMPro): text components holding their text and settings; the preferred size is a
// plain estimate from the visible character count and font size (no font rendering).
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;

        public Vector2 GetPreferredValues(string value)
        {
            string visible = richText ? Regex.Replace(value ?? string.Empty, "<[^>]*>", string.Empty) : value ?? string.Empty;
            return new Vector2(visible.Length * fontSize * 0.5f, fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
