// Stand-in for the engine's text-mesh UI text: text components, font assets and their options (not the real engine).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top }
    public enum TextWrappingModes { NoWrap, Normal }

    public partial class TMP_FontAsset : Object { }

    public partial class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36f;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
