// Stand-in for Unity's standard image effects, written from the fields that Icecream sets; not their
// code. The components hold their settings; nothing is rendered.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public sealed class VignetteAndChromaticAberration : MonoBehaviour
    {
        public float intensity;
        public float blur;
        public float chromaticAberration;
    }

    public sealed class Twirl : MonoBehaviour
    {
        public float angle;
    }
}
