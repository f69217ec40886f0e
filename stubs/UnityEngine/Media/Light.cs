// Stand-in for UnityEngine.Light: no lighting, it holds its settings.
namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public partial class Light : Behaviour
    {
        [SerializeField] private LightType m_Type = LightType.Point;
        [SerializeField] private float m_SpotAngle = 30f;
        [SerializeField] private float m_Range = 10f;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private Color m_Color = new Color(1f, 1f, 1f, 1f);
        [SerializeField] private LightShadows m_Shadows = LightShadows.None;

        public LightType type { get => m_Type; set => m_Type = value; }
        public float spotAngle { get => m_SpotAngle; set => m_SpotAngle = value; }
        public float range { get => m_Range; set => m_Range = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
    }
}
