using UnityEngine;

/// <summary>
/// Hub bar silhouette that stands for one patient and always opens the PATIENTS menu. Hovering
/// shows the patient tooltip and plays a click sound limited by the cooldown. On the first sounded
/// hover it also plays an optional extra sound, and only once. When the header reports the PATIENTS
/// menu locked, a hover or click disables the silhouette instead. A click passes the header a
/// callback that selects this patient's index in the patients menu.
/// </summary>
public class HubBarInteractibleSilhouetteComponent : HubBarInteractiblePropComponent
{
    [SerializeField] private float _hoverSfxCooldown = 0.5f;

    private PatientsMenu _patientsMenu;
    private int _patientIndex;
    private PatientSilhouetteTooltip _patientTooltip;
    private SpriteRenderer _mindShaderSr;
    private string _hoverSfxId;
    private AudioManager _audioManager;
    private float _currentHoverSfxCooldown;
    /// <summary>
    /// The flag is private and only ever set to true, so the extra sound plays at most once for
    /// each instance.
    /// </summary>
    private bool _playedQualitySfx;

    void Update()
    {
        if (_currentHoverSfxCooldown > 0f)
        {
            _currentHoverSfxCooldown -= Time.deltaTime;
        }
    }

    protected override void CustomAwake()
    {
        // Looks up child objects by exact name, so renaming "Tooltip target" or "Mind shader" in
        // the prefab breaks these lookups.
        _tooltipTarget = transform.Find("Tooltip target");
        _mindShaderSr = transform.Find("Mind shader").GetComponent<SpriteRenderer>();
        _audioManager = FindObjectOfType<AudioManager>();
        _isEnabled = true;
    }

    protected override void CustomOnPointerEnter()
    {
        // The lock is checked when the pointer arrives, not at Awake, so a silhouette turns itself
        // off the first time it is touched while the menu is locked.
        if (_menuHeader.IsMenuLocked(MenuHeader.eMenu.PATIENTS))
        {
            DisableMenu();
            return;
        }
        _patientTooltip.Display(_patientIndex, _tooltipTarget.position);

        if (_currentHoverSfxCooldown <= 0f)
        {
            // The extra sound shares the click's cooldown gate, so it plays only on a hover that
            // also plays the click.
            if(!string.IsNullOrEmpty(_hoverSfxId) && !_playedQualitySfx)
            {
                _audioManager.PlaySound(AudioManager.SFXType.menuSFX, _hoverSfxId);
                _playedQualitySfx = true;
            }

            _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "UI click faint");
            _currentHoverSfxCooldown = _hoverSfxCooldown;
        }
    }

    protected override void CustomOnPointerExit()
    {
        _patientTooltip.Hide();
    }

    protected override void CustomOnClick()
    {
        if (_menuHeader.IsMenuLocked(MenuHeader.eMenu.PATIENTS))
        {
            DisableMenu();
            return;
        }
        // The header gets the menu, a callback that selects this patient, and the mind shader's
        // transform.
        _menuHeader.InteractibleClick(MenuHeader.eMenu.PATIENTS, () => { _patientsMenu.TogglePatientIndex(_patientIndex); }, _mindShaderSr.transform);
    }

    public void SetPatientIndexAndMenu(PatientsMenu patientsMenu, int index, PatientSilhouetteTooltip patientTooltip, UIGraphicsScriptableObject uiGraphicsSo)
    {

    }

    public void EnableMenu()
    {
        _isEnabled = true;
    }

    public void DisableMenu()
    {
        // Exit runs while the prop is still enabled so the tooltip and highlight are cleared;
        // after _isEnabled is false the base guard would skip them.
        OnPointerExit();
        _isEnabled = false;
    }
}
