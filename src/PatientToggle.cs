/*
 * Drives one patient entry in a toggle group of the patients menu. The constructor caches the
 * entry's named children, hooks up the Toggle and pointer events, and starts the entry hidden.
 * SetNewPatient fills in the name, tier, portrait and quality styling, and it stores the patient
 * id so that a repeat call for the same patient does nothing. Switching the toggle on sends the
 * entry's index to the menu callback and raises the entry above its siblings, and switching it off
 * returns it to its index. Hovering swaps in highlight images and black text, and leaving restores
 * the stored quality color.
 */
using DG.Tweening;
using Spine;
using Spine.Unity;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Localization.Components;
using Animation = Spine.Animation;

public class PatientToggle
{
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private IconsScriptableObject _iconsSo;

    private RectTransform _toggledIndicator;
    private RectTransform _background;
    private Toggle _toggle;
    private int _index;
    private Action<int> _MenuToggleCallback;
    private RectTransform _parentRT;

    private TextMeshProUGUI _patientName;
    private TextMeshProUGUI _tierTm;
    private LocalizeStringEvent _tierTextLs;

    private Image _patientBackground;
    private Image _patientPortraitFrame;
    private Image _toggledBackgroundImg;
    private Image _toggledPortraitImg;
    private Image _uniquePatientGlow;
    private Image _qualityGlow;

    private Image _objectiveIcon; // displayed on patient with the selected run objective

    private string _currentPatientId;
    public Image patientPortrait;
    private float _initialXPos;
    private EventTrigger _eventTrigger;
    private Tween _tween;
    private Color _qualityColor;

    public void SetNewPatient(Patient patient, Sprite portraitSprite, ProceduralGenerationScriptableObject procGenSo, bool isObjective)
    {
        // The constructor sets the stored id to an empty string, so the first patient with a
        // non-empty id passes this check.
        if (_currentPatientId == patient.Id) return;
        _currentPatientId = patient.Id;

        _patientName.text = patient.IsUnique ? LocUtility.Instance.GetLocStringText(patient) : patient.Name;

        // The tier is derived from the map's average difficulty score and is written into the
        // localized tier label as its tier variable.
        Tier tier = procGenSo.GetTier(patient.MapData.averageDifficultyScore);
        LocUtility.Instance.UpdateLocVar(_tierTextLs, "tier", DescriptionParser.GetTierVarLabel(tier));

        patientPortrait.sprite = portraitSprite;

        // A unique patient gets charged-instant, quality 0 gets title white, and any other quality
        // gets its quality color. The color is kept so OnPointerExit can restore the text after
        // hovering.
        _qualityColor = patient.IsUnique ? _uiGraphicsSo.chargedInstant : patient.Quality == 0 ? _uiGraphicsSo.titleWhite : _uiGraphicsSo.GetQualityColor(patient.Quality);
        _tierTm.color = _qualityColor;
        _patientName.color = _qualityColor;

        // The graphics follow the same split, and a non-unique patient indexes the per-quality
        // array by its quality cast to int.
        PatientQualityGraphics patientQualityGraphics = patient.IsUnique ? _uiGraphicsSo.uniquePatientQualityGraphics : _uiGraphicsSo.patientToggleGraphicsPerQuality[(int)patient.Quality];

        _patientBackground.sprite = patientQualityGraphics.background;
        _patientPortraitFrame.sprite = patientQualityGraphics.portraitFrame;
        // The outline is clear only for a quality-0 patient that is not unique, so a unique
        // patient keeps the glow even at quality 0.
        _qualityGlow.color = patient.Quality == 0 && patient.IsUnique == false ? Color.clear : _qualityColor;
        _objectiveIcon.gameObject.SetActive(isObjective);

        _uniquePatientGlow.gameObject.SetActive(patient.IsUnique);

    }

    /// <summary>
    /// Enable and Disable switch the entry and its separate background together.
    /// </summary>
    public void Enable()
    {
        _parentRT.gameObject.SetActive(true);
        _background.gameObject.SetActive(true);
    }

    public void Disable()
    {
        _parentRT.gameObject.SetActive(false);
        _background.gameObject.SetActive(false);
    }

    private void OnPointerEnter()
    {
        _toggledBackgroundImg.gameObject.SetActive(true);
        _toggledPortraitImg.gameObject.SetActive(true);
        _patientName.color = Color.black;
        _tierTm.color = Color.black;
    }
    public void OnPointerExit()
    {
        if (_currentPatientId == null) return;
        _toggledBackgroundImg.gameObject.SetActive(false);
        _toggledPortraitImg.gameObject.SetActive(false);
        _patientName.color = _qualityColor;
        _tierTm.color = _qualityColor;
    }

    /// <summary>
    /// Runs on the Toggle's value-changed event. This includes changes made through Toggle and
    /// Retoggle, and the group switching this entry off when another entry goes on.
    /// </summary>
    private void OnToggle(bool isOn)
    {
        _toggledIndicator.gameObject.SetActive(isOn);

        if (isOn)
        {
            _MenuToggleCallback.Invoke(_index);
            // The last sibling draws over its neighbours. Going back to sibling index _index
            // restores the order only when each entry sits at the position equal to its index.
            _parentRT.SetAsLastSibling();
        }
        else
        {
            _parentRT.SetSiblingIndex(_index);
        }
    }

    public void Toggle(bool on)
    {
        _toggle.isOn = on;
    }

    /// <summary>
    /// Passing through off before on lets the value change even if the toggle was already on, so
    /// OnToggle can run again and re-send this index.
    /// </summary>
    public void Retoggle()
    {
        _toggle.isOn = false;
        _toggle.isOn = true;
    }

    public PatientToggle(RectTransform parentRT, ToggleGroup toggleGroup, Action<int> MenuToggleCallback, int index, UIGraphicsScriptableObject uiGraphicsSo, IconsScriptableObject iconsSo, RectTransform background)
    {
        _background = background;
        _uiGraphicsSo = uiGraphicsSo;
        _iconsSo = iconsSo;

        _parentRT = parentRT;
        _initialXPos = parentRT.anchoredPosition.x;
        _toggle = parentRT.GetComponentInChildren<Toggle>();
        _toggle.onValueChanged.AddListener(OnToggle);
        // Because the entry is in the group, switching it on switches the other entries off.
        _toggle.group = toggleGroup;
        _MenuToggleCallback = MenuToggleCallback;

        _patientBackground = _parentRT.Find("Background").GetComponent<Image>();
        _patientPortraitFrame = _parentRT.Find("Portrait frame").Find("Frame").GetComponent<Image>();
        patientPortrait = _parentRT.Find("Portrait frame").transform.Find("Mask").Find("Portrait").GetComponent<Image>();
        _patientName = _parentRT.Find("Patient name").GetComponent<TextMeshProUGUI>();
        _toggledBackgroundImg = _parentRT.Find("Toggled background").GetComponent<Image>();
        // The toggled frame is looked up next to the portrait frame image, under the same parent.
        _toggledPortraitImg = _patientPortraitFrame.transform.parent.Find("Toggled frame").GetComponent<Image>();
        _objectiveIcon = _parentRT.Find("IMG_PatientToggle_Objective").GetComponent<Image>();
        _uniquePatientGlow = _parentRT.Find("Unique patient glow").GetComponent<Image>();
        _toggledIndicator = _parentRT.Find("Toggled indicator").GetComponent<RectTransform>();
        _tierTm = _parentRT.Find("Tier").Find("Tier value").GetComponent<TextMeshProUGUI>();
        _qualityGlow = _parentRT.Find("Quality outline").GetComponent<Image>();

        _toggle.isOn = false;
        _tierTextLs = _parentRT.Find("Tier").GetComponentInChildren<LocalizeStringEvent>();

        _eventTrigger = parentRT.GetComponent<EventTrigger>();
        EventTrigger.Entry entry2 = new EventTrigger.Entry
        {
            eventID = EventTriggerType.PointerEnter
        };

        // These entries are appended to the EventTrigger's existing list, so triggers already set
        // on the prefab stay in place.
        entry2.callback.AddListener((eventData) => { OnPointerEnter(); });
        _eventTrigger.triggers.Add(entry2);

        EventTrigger.Entry entry = new EventTrigger.Entry
        {
            eventID = EventTriggerType.PointerExit
        };

        entry.callback.AddListener((eventData) => { OnPointerExit(); });
        _eventTrigger.triggers.Add(entry);

        _currentPatientId = "";

        _index = index;

        // Each entry starts hidden until Enable is called.
        Disable();
    }
}
