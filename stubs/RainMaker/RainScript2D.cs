// Stand-in for Digital Ruby's Rain Maker (DigitalRuby.RainMaker): RainScript2D, a 2D rain component referenced by the game; it rains nothing.
using UnityEngine;

namespace DigitalRuby.RainMaker
{
    public class BaseRainScript : MonoBehaviour
    {
    }

    public class RainScript2D : BaseRainScript
    {
    }
}
