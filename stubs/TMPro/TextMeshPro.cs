// Stand-in for TextMeshPro's TextMeshProUGUI, TMP_FontAsset and text enums: no layout or drawing;
// the text component holds its text and settings.
using UnityEngine;

namespace TMPro
{
    // Values as in TextMeshPro: horizontal flags in the low byte, vertical flags above.
    public enum VerticalAlignmentOptions { Top = 0x100 }

    public enum TextAlignmentOptions { TopLeft = 0x101, Center = 0x202, Right = 0x204 }

    public enum TextOverflowModes { Overflow = 0 }

    public partial class TMP_FontAsset : ScriptableObject
    {
        public Material material;   // the font's default material
    }

    public partial class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private Material m_sharedMaterial;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private bool m_enableWordWrapping = true;
        [SerializeField] private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] private bool m_isRichText = true;

        public string text { get => m_text; set => m_text = value ?? ""; }

        // Setting the font also takes the font's default material, as TextMeshPro does.
        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                if (m_fontAsset == value) return;
                m_fontAsset = value;
                m_sharedMaterial = value != null ? value.material : null;
            }
        }

        public Material fontSharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public bool enableWordWrapping { get => m_enableWordWrapping; set => m_enableWordWrapping = value; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public bool richText { get => m_isRichText; set => m_isRichText = value; }
    }
}
