// Stand-in for the TextMeshPro package: text components with a deterministic size estimate (no font rendering):
// every character is half the font size wide, a line is 1.2 times the font size high; rich-text tags are not counted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1
    }

    // Low bits: horizontal (1 left, 2 center, 4 right, 8 justified); high bits: vertical (256 top, 512 middle, 1024 bottom, 4096 midline).
    public enum TextAlignmentOptions
    {
        TopLeft = 257, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, BottomRight = 1028, MidlineLeft = 4097, MidlineRight = 4100
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2 }
    public enum TextOverflowModes { Overflow = 0 }

    public abstract class TMP_Text : MaskableGraphic
    {
        const float CharEm = 0.5f, LineEm = 1.2f;
        static readonly Regex Tags = new("<[^>]*>");
        string txt = "";

        public string text { get => txt; set { txt = value ?? ""; SetVerticesDirty(); } }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(StringBuilder sourceText) => text = sourceText?.ToString();
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        /// <summary>
        /// Auto sizing has no effect in this stub: Layout always measures at fontSize, whereas
        /// TextMeshPro with this flag on picks a size between fontSizeMin and fontSizeMax that fits
        /// the rect.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public Vector4 margin { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }

        bool Wraps => textWrappingMode is TextWrappingModes.Normal or TextWrappingModes.PreserveWhitespace;
        float MarginX => margin.x + margin.z;
        float MarginY => margin.y + margin.w;

        public float preferredWidth => GetPreferredValues(txt, float.PositiveInfinity, float.PositiveInfinity).x;
        public float preferredHeight => GetPreferredValues(txt, rectTransform.rect.width, float.PositiveInfinity).y;
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var lines = Layout(text, width - MarginX);
            return new Vector2(lines.DefaultIfEmpty(0f).Max() + MarginX, lines.Count * fontSize * LineEm + MarginY);
        }

        public float renderedWidth => textBounds.size.x;

        // Local-space box of the laid-out text inside the rect (minus margins), placed by the alignment.
        public Bounds textBounds
        {
            get
            {
                Rect r = rectTransform.rect;
                float left = r.xMin + margin.x, right = r.xMax - margin.z, top = r.yMax - margin.y, bottom = r.yMin + margin.w;
                var lines = Layout(txt, right - left);
                if (lines.Count == 0) return default;
                float w = lines.Max(), h = lines.Count * fontSize * LineEm;
                int a = (int)alignment;
                float x = (a & 4) != 0 ? right - w / 2f : (a & 2) != 0 ? (left + right) / 2f : left + w / 2f;
                float y = (a & 1024) != 0 ? bottom + h / 2f : (a & (512 | 4096)) != 0 ? (top + bottom) / 2f : top - h / 2f;
                return new Bounds(new Vector3(x, y), new Vector3(w, h));
            }
        }

        // Widths of the lines the text breaks into; words wrap at maxWidth when wrapping is on.
        List<float> Layout(string s, float maxWidth)
        {
            var widths = new List<float>();
            if (string.IsNullOrEmpty(s)) return widths;
            s = Tags.Replace(s, "");
            float em = fontSize * CharEm;
            foreach (var line in s.Split('\n'))
            {
                if (!Wraps || float.IsInfinity(maxWidth)) { widths.Add(line.Length * em); continue; }
                float cur = 0f;
                foreach (var word in line.Split(' '))
                {
                    float ww = word.Length * em;
                    if (cur > 0f && cur + em + ww > maxWidth) { widths.Add(cur); cur = ww; }
                    else cur += (cur > 0f ? em : 0f) + ww;
                }
                widths.Add(cur);
            }
            return widths;
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // forceTextReparsing is ignored here, and Rebuild only refills the four rect-corner
            // vertices; TextMeshPro regenerates the glyph mesh and text info.
            if (ignoreActiveState || isActiveAndEnabled) Rebuild();
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable { }
}
