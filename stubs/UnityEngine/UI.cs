// Stand-in for Unity's UI and TextMeshPro types (the engine is not available here); written from CraftFrom's callers.
// They keep their state only; nothing is rendered.
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public static partial class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour
    {
        public bool raycastTarget = true;
        public virtual Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform));
    }

    public partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public partial class GridLayoutGroup : MonoBehaviour
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Corner startCorner;
        public Axis startAxis;
        public Constraint constraint;
        public int constraintCount = 2;
        public Vector2 cellSize = new(100f, 100f), spacing;
        public TextAnchor childAlignment;
    }
}

namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public partial class TMP_TextInfo { public int characterCount; }

    public partial class TMP_Text : MaskableGraphic
    {
        private string content = "";
        private Color textColor = Color.white;
        public string text { get => content; set { content = value ?? ""; havePropertiesChanged = true; } }
        public override Color color { get => textColor; set { textColor = value; havePropertiesChanged = true; } }
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing;
        public int maxVisibleLines = 99999;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle;
        public bool havePropertiesChanged;
        public TMP_TextInfo textInfo { get; private set; } = new();
        public Bounds textBounds { get; private set; }

        /// <summary>
        /// Formats with string.Format and the invariant culture, unlike TextMeshPro's SetText,
        /// which parses the format itself and reads {0:2} as two decimal places; here such a
        /// specifier is a .NET custom numeric format.
        /// </summary>
        public void SetText(string format, float arg0, float arg1) =>
            text = string.Format(CultureInfo.InvariantCulture, format, arg0, arg1);

        /// Counts the characters; the bounds are the rect's, since nothing is laid out.
        public void ForceMeshUpdate()
        {
            // characterCount is the raw string length, so rich-text tags count as characters,
            // unlike TextMeshPro, which parses tags out and counts only the characters it lays
            // out.
            textInfo = new TMP_TextInfo { characterCount = content.Length };
            Rect r = rectTransform.rect;
            textBounds = new Bounds(new Vector3(r.center.x, r.center.y), new Vector3(r.width, r.height));
            havePropertiesChanged = false;
        }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
