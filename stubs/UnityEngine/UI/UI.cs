// Stand-in for UnityEngine.Canvas and UnityEngine.UI's Graphic and Image: nothing is drawn; they
// hold what is set.
namespace UnityEngine
{
    /// <summary>
    /// Unity's RenderMode also has ScreenSpaceCamera (1), which this stub leaves out.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }

    public partial class Canvas : Behaviour
    {
        [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
    }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = new Color(1f, 1f, 1f, 1f);
        [SerializeField] private bool m_RaycastTarget = true;

        public Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
    }

    public partial class Image : Graphic
    {
        [SerializeField] private Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
    }
}
