// Stand-in for UnityEngine.Rendering.ShadowCastingMode and HDRP's HDAdditionalLightData, which,
// as in HDRP, reads and writes range, intensity and shadows through the Light beside it.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public partial class HDAdditionalLightData : MonoBehaviour
    {
        private Light Legacy => GetComponent<Light>();

        public float range { get => Legacy.range; set => Legacy.range = value; }
        public float intensity { get => Legacy.intensity; set => Legacy.intensity = value; }
        public void EnableShadows(bool enabled) => Legacy.shadows = enabled ? LightShadows.Soft : LightShadows.None;
    }
}
