// Stand-in for TextMeshPro's text components (TMP_Text, TextMeshProUGUI, TMP_FontAsset and the
// option enums): the text and its settings; nothing is rendered; written for this project.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
    }

    /// <summary>Horizontal flag (Left 1, Center 2, Right 4) plus vertical flag (Top 256, Middle 512).</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        Right = 516,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
    }

    /// <summary>A font for TextMeshPro; no glyphs here, only the asset's identity and name.</summary>
    public class TMP_FontAsset : Object
    {
    }

    /// <summary>Base of TextMeshPro's text components; a graphic, so color comes from Graphic.</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_text = "";
        private TMP_FontAsset m_fontAsset;
        private float m_fontSize = 36f;
        private float m_fontSizeMin = 18f;
        private float m_fontSizeMax = 72f;
        private bool m_enableAutoSizing;
        private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        private FontStyles m_fontStyle = FontStyles.Normal;
        private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }

        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            set { m_fontAsset = value; }
        }

        public float fontSize
        {
            get { return m_fontSize; }
            set { m_fontSize = value; }
        }

        public float fontSizeMin
        {
            get { return m_fontSizeMin; }
            set { m_fontSizeMin = value; }
        }

        public float fontSizeMax
        {
            get { return m_fontSizeMax; }
            set { m_fontSizeMax = value; }
        }

        public bool enableAutoSizing
        {
            get { return m_enableAutoSizing; }
            set { m_enableAutoSizing = value; }
        }

        public TextAlignmentOptions alignment
        {
            get { return m_textAlignment; }
            set { m_textAlignment = value; }
        }

        public FontStyles fontStyle
        {
            get { return m_fontStyle; }
            set { m_fontStyle = value; }
        }

        public TextOverflowModes overflowMode
        {
            get { return m_overflowMode; }
            set { m_overflowMode = value; }
        }

        public TextWrappingModes textWrappingMode
        {
            get { return m_TextWrappingMode; }
            set { m_TextWrappingMode = value; }
        }
    }

    /// <summary>TextMeshPro text on a uGUI canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
