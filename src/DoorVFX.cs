using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;

public class DoorVFX : MonoBehaviour
{
    #region REFERENCES

    [Header("References")]

    [SerializeField] private Transform _vfxTransform;
    [SerializeField] private Transform _portalTransform;
    [SerializeField] private ParticleSystem _vfxParticles;
    [SerializeField] private Light2D _light;
    [SerializeField] private MeshRenderer _mr;
    #endregion

    [Header("Values")]
    [SerializeField] private Vector3 _transformPosition;
    [SerializeField] private Vector3 _reverseTransformPosition;
    [SerializeField] private float _portalZOffset;
    private readonly Vector3 REVERSE_SCALE = new Vector3(-1, 1, 1); // X is inverted because of how vfx need to mirrored
    [SerializeField] private float[] _vfxRotationValues; // North, East, South, West rotation values for transform

    /* Description :
     * @bool on : wether or not to display or not the vfx object
     * @int direction : (North, East, South, West) -> (0,1,2,3)
     * @int roomDepth : depth of the room to which the door leads
     * @int currentRoomDepth : The atual depth of the room we're currently at
     */
    public void ToggleVFX(bool on, int direction, int roomDepth, int currentRoomDepth, UIGraphicsScriptableObject uiGraphicsSo, GameState gameState)
    {
        Color color;

        // With no progression state the unlocked depth counts as 3, so only depths above 3 are
        // tinted unreachable. This test comes before the depth-0 check, so a locked depth never
        // gets the instant-exit colour.
        if((gameState.progressionState?.unlockedTranspositionDepth ?? 3) < roomDepth) { color = uiGraphicsSo.unreachableDepth; }
        else if (roomDepth == 0){ color = uiGraphicsSo.chargedInstant; } // Instant exit
        else if (roomDepth == currentRoomDepth) { color = uiGraphicsSo.depth1; } // Same depth as us
        else { color = uiGraphicsSo.depth3; } // Greater than the current depth, by default only dept 1 > 3
        
        // Apply color first
        _light.color = color;
        // Colour is set before the on/off check, so even a hidden door's light and portal sprite
        // carry the colour of its target depth.
        _portalTransform.GetComponent<SpriteRenderer>().color = color;

        // Disable the particles and turn off
        if (!on)
        {
            _vfxTransform.gameObject.SetActive(false);
            return;
        }

        _vfxTransform.gameObject.SetActive(true); // activates the parent
        
        // The same lock test as the colour choice. A locked door still shows its parent object,
        // tinted unreachable, but gets no tendril particles and keeps its last position and
        // rotation.
        if ((gameState.progressionState?.unlockedTranspositionDepth ?? 3) < roomDepth) // Depth locked
        {
            _vfxParticles.gameObject.SetActive(false); // disables only tendrils if not unlocked
            return;
        }
        _vfxParticles.gameObject.SetActive(true);
        

        // North and East share the forward placement, while South and West use the reversed
        // position and a negated portal Z offset. A direction outside 0..3 changes neither
        // transform.
        if (direction == (int)Direction.NORTH)
        {
            _vfxTransform.localPosition = _transformPosition;
            _portalTransform.localPosition = new Vector3(0, 0, _portalZOffset);
        }
        else if (direction == (int)Direction.EAST)
        {
            _vfxTransform.localPosition = _transformPosition;
            _portalTransform.localPosition = new Vector3(0, 0, _portalZOffset);
        }
        else if (direction == (int)Direction.SOUTH)
        {
            _vfxTransform.localPosition = _reverseTransformPosition;
            _portalTransform.localPosition = new Vector3(0, 0, -_portalZOffset);
        }
        else if (direction == (int)Direction.WEST)
        {
            _vfxTransform.localPosition = _reverseTransformPosition;
            _portalTransform.localPosition = new Vector3(0, 0, -_portalZOffset);
        }


        // Identifying which type of color array we should use - current depth (blue), lower depth (purple), or higher depth (orange)
        int depthIndex = 0;
        // Depth 0 (instant exit) and any depth below the current one both keep index 0.
        // roomTendrilColorPerDepth must therefore hold at least four entries, and index 2 is never
        // picked here.
        if (roomDepth > 0 && roomDepth == currentRoomDepth) { depthIndex = 1; } // current depth
        else if (roomDepth > 0 && roomDepth > currentRoomDepth) { depthIndex = 3; } // higher depth
        // 0 if lower depth

        // Color Over Lifetime code
        var main = _vfxParticles.main;
        var col = _vfxParticles.colorOverLifetime;
        col.color = new ParticleSystem.MinMaxGradient(uiGraphicsSo.roomTendrilColorPerDepth[depthIndex]);
        main.startRotationMultiplier = 1;
        // direction indexes _vfxRotationValues directly, so the array needs four entries in North,
        // East, South, West order. Values are stored in degrees and converted because
        // startRotation takes radians, so 90 becomes about 1.571.
        ParticleSystem.MinMaxCurve vals = new ParticleSystem.MinMaxCurve(_vfxRotationValues[direction] * Mathf.Deg2Rad);
        main.startRotation = vals;

    }
}
