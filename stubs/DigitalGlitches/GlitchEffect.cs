// Stand-in for the Digital Glitches image effect (DigitalGlitches): GlitchEffect, a component turned on and off; nothing is drawn.
using UnityEngine;

namespace DigitalGlitches
{
    public class GlitchEffect : MonoBehaviour
    {
    }
}
