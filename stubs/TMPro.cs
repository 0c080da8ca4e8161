// Stand-in for TextMesh Pro (TMPro): a UI text with the members GearManners sets. Nothing is drawn.
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center, BottomLeft }

    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TextAlignmentOptions alignment = TextAlignmentOptions.Center;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
    }
}
