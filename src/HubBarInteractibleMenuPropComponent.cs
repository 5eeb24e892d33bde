/*
 * Hub bar prop that opens one menu from the header. On hover it enlarges its child light, starts
 * the flicker, plays a rate-limited click sound and shows the menu tooltip. On exit it undoes all
 * of these. The base class's pointer guards run first, so these hooks fire only when input is
 * unlocked, the prop is enabled and no menu is open. During Awake it registers itself and its zoom
 * target with MenuHeader. A prop left at NONE starts dimmed and disabled.
 */
using Mitevel.Patterns;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;

[RequireComponent(typeof(Collider2D))]
[RequireComponent(typeof(SpriteRenderer))]
public class HubBarInteractibleMenuPropComponent : HubBarInteractiblePropComponent
{
    [Header("Private")]
    [SerializeField] private MenuHeader.eMenu _menu;
    [SerializeField] private Transform _zoomTarget;
    [SerializeField] private Transform _markTarget;
    [SerializeField] private float _onHoverLightScale;
    /// <summary>
    /// Minimum number of seconds between two hover click sounds.
    /// </summary>
    [SerializeField] private float _hoverSfxCooldown = 0.5f;

    private AudioManager _audioManager;
    private Light2D _interactibleLight;
    private LightFlicker _lightFlicker;
    /// <summary>
    /// Seconds left before the next hover sound may play; Update counts it down, and it can end
    /// slightly below zero.
    /// </summary>
    private float _currentHoverSfxCooldown;
    private static readonly Color DISABLED_ROOM_COLOR = new Color(.1f, .1f, .1f);

    void Update()
    {
        if (_currentHoverSfxCooldown > 0f)
        {
            _currentHoverSfxCooldown -= Time.deltaTime;
        }
    }

    protected override void CustomAwake()
    {
        // Runs before the NONE check, and TryInitializeHeader itself skips NONE, so only props
        // with a real menu register with the header.
        TryInitializeHeader();
        _audioManager = FindObjectOfType<AudioManager>();
        _interactibleLight = GetComponentInChildren<Light2D>();
        _lightFlicker = GetComponentInChildren<LightFlicker>();
        // The flicker starts off and is switched on only while hovered.
        _lightFlicker ?.Toggle(false);

        if (_menu == MenuHeader.eMenu.NONE)
        {
            DisableMenu();
        }
        else
        {
            _isEnabled = true;
        }
    }

    protected override void CustomOnPointerEnter()
    {
        if (_interactibleLight != null)
        {
            _interactibleLight.transform.localScale = new Vector3(_onHoverLightScale, _onHoverLightScale, _onHoverLightScale);
        }

        _lightFlicker?.Toggle(true);

        // Entering again within the cooldown still highlights the prop but stays silent; with 0.5
        // s, a second hover after 0.2 s plays no sound.
        if (_currentHoverSfxCooldown <= 0f)
        {
            _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "UI click faint");
            _currentHoverSfxCooldown = _hoverSfxCooldown;
        }

        _menuHeader.ShowTooltip(_tooltipTarget.position, _menu);
    }

    protected override void CustomOnPointerExit()
    {
        if (_interactibleLight != null)
        {
            _interactibleLight.transform.localScale = Vector3.one;
        }

        _lightFlicker?.Toggle(false);

        _menuHeader.HideTooltip();
    }

    protected override void CustomOnClick()
    {
        _menuHeader.InteractibleClick(_menu);
    }

    private void TryInitializeHeader()
    {
        // The flag keeps the prop from registering with the header a second time.
        if (_menu != MenuHeader.eMenu.NONE && !_isZoomTargetInitialized)
        {
            _menuHeader.SetMenuObjectProp(_menu, this, _zoomTarget);
            _isZoomTargetInitialized = true;
        }
    }

    public Transform GetMarkTarget()
    {
        return _markTarget;
    }

    public void EnableMenu()
    {
        _sr.color = Color.white;
        _isEnabled = true;
    }

    public void DisableMenu()
    {
        // Exit runs before _isEnabled is cleared because the base guard ignores exits on a
        // disabled prop; the other order would leave the highlight, light and tooltip showing.
        OnPointerExit();
        // The dark tint marks the room as unavailable, and EnableMenu puts back plain white.
        _sr.color = DISABLED_ROOM_COLOR;
        _isEnabled = false;
    }
}
