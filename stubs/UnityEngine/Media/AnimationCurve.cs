// Stand-in for UnityEngine.AnimationCurve: the mod only hands one audio source's rolloff curve to
// another, so the curve is an object that is passed along and never evaluated.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial class AnimationCurve
    {
    }
}
