// Stand-in for UnityEngine.Rendering.ShadowCastingMode and HDRP's HDAdditionalLightData, which,
// as in HDRP, reads and writes range, intensity and shadows through the Light beside it.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public partial class HDAdditionalLightData : MonoBehaviour
    {
        // Used only when there is no Light on the object.
        [SerializeField] private float m_Range = 10f;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private bool m_Shadows;

        private Light Legacy => GetComponent<Light>();

        public float range
        {
            get { Light l = Legacy; return l != null ? l.range : m_Range; }
            set { Light l = Legacy; if (l != null) l.range = value; else m_Range = value; }
        }

        public float intensity
        {
            get { Light l = Legacy; return l != null ? l.intensity : m_Intensity; }
            set { Light l = Legacy; if (l != null) l.intensity = value; else m_Intensity = value; }
        }


        public void EnableShadows(bool enabled)
        {
            Light l = Legacy;
            if (l != null) l.shadows = enabled ? LightShadows.Soft : LightShadows.None;
            else m_Shadows = enabled;
        }
    }
}
