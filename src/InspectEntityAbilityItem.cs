/*
 * One ability row in the entity inspector. SetAbility fills in its icon and stats and marks the
 * row locked or unlocked, and a click asks the owning InspectEntityWidget to toggle the
 * description for this row.
 */
using UnityEngine.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class InspectEntityAbilityItem : MonoBehaviour
{

    [SerializeField]
    private Image _abilityIcon;
    [SerializeField]
    private TextMeshProUGUI _abilityAPText;
    [SerializeField]
    private TextMeshProUGUI _abilityCDText;
    [SerializeField]
    private TextMeshProUGUI _abilityDelayText;
    [SerializeField]
    private TextMeshProUGUI _abilityName;
    [SerializeField]
    private GameObject _unknownOverlay;
    [SerializeField]
    private Image _dropdownArrow;
    [SerializeField]
    private UIInputHandler _uiInputHandler;

    public bool Unlocked { get; private set; } = false;

    public void Initialize(InspectEntityWidget inspectEntityWidget)
    {
        // The sibling index is read at click time, so it follows the row's current position among
        // its siblings.
        GetComponent<Button>().onClick.AddListener(() =>
        {
            inspectEntityWidget.ToggleEntityAbilityDescription(transform.GetSiblingIndex());
        });
    }

    public void SetAbility(Sprite icon, int ap, int cd, int delay, string abilityName, bool unlocked)
    {
        _abilityIcon.sprite = icon;
        // Zero or negative AP shows "-", and a cooldown above 999 shows "?".
        _abilityAPText.text = ap <= 0 ? "-" : ap.ToString();
        _abilityCDText.text = cd > 999 ? "?" : cd.ToString();
        _abilityDelayText.text = delay.ToString();
        _abilityName.text = abilityName;
        _unknownOverlay.SetActive(!unlocked);
        // Locked rows get the unknown overlay and a disabled input handler.
        _uiInputHandler.enabled = unlocked;

        Unlocked = unlocked;
    }

    public void ToggleDropdown(bool state)
    {
        // When open, the arrow is rotated -90 degrees around z; when closed, its rotation is
        // reset.
        _dropdownArrow.transform.rotation = state ? Quaternion.Euler(0f, 0f, -90f) : Quaternion.identity;
    }
}
