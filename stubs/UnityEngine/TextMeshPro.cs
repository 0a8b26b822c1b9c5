// Stand-in for TextMeshPro: text components as plain data (text, colour, font, layout).
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, BottomLeft, Bottom, BottomRight }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : Behaviour
    {
        public virtual string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public TextAlignmentOptions alignment;
        public float fontSize = 36f;
        public bool enableWordWrapping;
        public bool raycastTarget = true;
        public bool richText = true, enableAutoSizing;
        public TextOverflowModes overflowMode;
        public Vector4 margin;

        public Canvas canvas => GetComponentInParent<Canvas>();

        /// <summary>
        /// Adds a RectTransform when none is found; in Unity, UI text always already has one.
        /// </summary>
        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Behaviour
    {
        public TMP_Text textComponent;
    }
}
