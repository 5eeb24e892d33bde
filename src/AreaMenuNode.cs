/*
 * One clickable node on the area map menu. Initialize caches its child widgets by name and sends
 * pointer enter, click and exit events to AreaMapMenu with this node's areaId. It then starts the
 * node locked and with travel off. ToggleUnlocked and ToggleTravel change the look and the
 * outgoing links only when the state actually changes. The other methods set the hover scale
 * tween, the selection highlight, the objective and event icons, the patient count badge and the
 * reputation fill.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.UI;
using Mitevel.Patterns;
using Mitevel.Utility;

[Serializable]
public class AreaMenuNode : MonoBehaviour
{
    /// <summary>
    /// The hover scale, the greyed-out tint, the tween length in seconds and the smallest visible
    /// reputation fill, so a level just reached still shows a sliver.
    /// </summary>
    private readonly Vector3 HOVERED_SCALE = new Vector3(1.06f, 1.06f, 1.06f);
    private readonly Color DISABLED_COLOR = new Color(0.3f, 0.3f, 0.3f, 0.6f);
    private readonly float SCALE_DURATION = 0.3f;
    private readonly float MIN_REPUTATION_LEVEL_FILL = 0.04f;

    [Serializable]
    public class StringAreaLinkDict : SerializableDictionary<string, AreaMenuLink> { }
    
    public string areaId;

    public RectTransform correspondingMarker;
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    public StringAreaLinkDict outgoingLinks;
    public StringAreaLinkDict incomingLinks;
    public RectTransform rt;
    
    private EventTrigger _eventTrigger;
    private Image _image;
    private TextMeshProUGUI _tm;
    private Light2D _light;
    private GameObject _nameObj;
    private GameObject _highlight;
    private Image _objectiveIcon;
    private Image _eventIcon;
    private TextMeshProUGUI _uniquePatientsCount;
    private Image _reputationFillImg;

    private bool _unlocked = false;
    private bool _travelUnlocked = false;

    private Tween _scaleTween;


    /// <summary>
    /// Adds all the required Event Trigger components for this area menu node.
    /// </summary>
    public void Initialize(AreaMapMenu areaMapMenu)
    {
        // Each named child must exist. Transform.Find returns null for a missing path, so the
        // .gameObject or GetComponent call after it then throws.
        _eventTrigger = GetComponent<EventTrigger>();
        _image = GetComponent<Image>();
        _tm = GetComponentInChildren<TextMeshProUGUI>();
        _highlight = transform.Find("Highlight").gameObject;
        _objectiveIcon = transform.Find("Objective icon").GetComponent<Image>();
        _eventIcon = transform.Find("Event icon").GetComponent<Image>();
        _nameObj = transform.Find("Area name").gameObject;
        _uniquePatientsCount = transform.Find("New patients icon/Patient count").GetComponent<TextMeshProUGUI>();
        _reputationFillImg = transform.Find("Reputation fill mask/Reputation fill").GetComponent<Image>();
        _light = GetComponentInChildren<Light2D>();

        // Each entry passes only areaId to the menu, so the menu tells nodes apart by id and not
        // by reference.
        var pointerEnter = new EventTrigger.Entry() { eventID = EventTriggerType.PointerEnter };
        pointerEnter.callback.AddListener((EventData) => { areaMapMenu.OnNodePointerEnter(areaId); });
        _eventTrigger.triggers.Add(pointerEnter);

        var pointerClick = new EventTrigger.Entry() { eventID = EventTriggerType.PointerClick };
        pointerClick.callback.AddListener((EventData) => { areaMapMenu.OnNodeClick(areaId); });
        _eventTrigger.triggers.Add(pointerClick);

        var pointerExit = new EventTrigger.Entry() { eventID = EventTriggerType.PointerExit };
        pointerExit.callback.AddListener((EventData) => { areaMapMenu.OnNodePointerExit(areaId); });
        _eventTrigger.triggers.Add(pointerExit);

        // Both flags are set true first so the toggles below pass their "already in this state"
        // early return and really apply the locked look and hide the links.
        _unlocked = true;
        _travelUnlocked = true;
        ToggleUnlocked(false);
        ToggleTravel(false);
        _unlocked = false;
        _travelUnlocked = false;
        _reputationFillImg.transform.parent.gameObject.SetActive(false);
        _uniquePatientsCount.transform.parent.gameObject.SetActive(false);
    }
    
    public void ToggleTravel(bool isOn)
    {
        // Repeated calls with the same value do nothing, so the links are toggled only on a real
        // change.
        if(isOn == _travelUnlocked) { return; }
        // Only outgoing links are shown or hidden here. Incoming links belong to the other node's
        // outgoing set.
        foreach(AreaMenuLink link in outgoingLinks.Values)
        { link.Toggle(isOn); }
        _travelUnlocked = isOn;
    }
    
    public void ToggleUnlocked(bool isOn)
    {
        if(isOn == _unlocked)
        { return; }
        // Disabling the EventTrigger stops hover and click callbacks while the node is locked.
        _eventTrigger.enabled = isOn;
        _image.color = isOn ? Color.white : DISABLED_COLOR;
        _nameObj.SetActive(isOn);
        _light.gameObject.SetActive(isOn);
        correspondingMarker.gameObject.SetActive(isOn);

        // Locking also clears the objective and event icons, but unlocking does not bring them
        // back. The caller must set them again through ToggleObjectiveMarker and
        // ToggleEventMarker.
        if(!isOn)
        {
            _objectiveIcon.gameObject.SetActive(false);
            _eventIcon.gameObject.SetActive(false);
        }

        _unlocked = isOn;
    }
    
    public void OnNodePointerEnter()
    {
        // Any running scale tween is killed first, so a quick enter then exit doesn't leave two
        // tweens fighting over the scale.
        Utility.TryKillTween(_scaleTween);
        _scaleTween = transform.DOScale(HOVERED_SCALE, SCALE_DURATION);
    }
    
    public void Select()
    {
        _highlight.SetActive(true);
        _tm.color = _uiGraphicsSo.chargedInstant;
    }
    
    public void Deselect()
    {
        _highlight.SetActive(false);
        _tm.color = Color.white;
    }
    
    public void OnNodePointerExit()
    {
        Utility.TryKillTween(_scaleTween);
        _scaleTween = transform.DOScale(Vector3.one, SCALE_DURATION);
    }
    
    public void ToggleIsCurrent(bool isOn)
    { }
    
    public void ToggleObjectiveMarker(bool state)
    { _objectiveIcon.gameObject.SetActive(state); }

    public void ToggleEventMarker(bool state)
    { _eventIcon.gameObject.SetActive(state); }

    public void SetUniquePatientCount(int count)
    {
        // A count of zero hides the whole badge and leaves the old text in place.
        if (count == 0)
        {
            _uniquePatientsCount.transform.parent.gameObject.SetActive(false);
            return;
        }
        _uniquePatientsCount.transform.parent.gameObject.SetActive(true);
        _uniquePatientsCount.text = count.ToString();
    }

    public void UpdateReputation(ReputationLevel level, int currentReputation, int minThreshold, int maxThreshold)
    {
        _reputationFillImg.transform.parent.gameObject.SetActive(true);
        _reputationFillImg.color = _uiGraphicsSo.GetReputationColor(level);
        // The fill is the progress within the current level's threshold range. For example, min
        // 100, max 200 and current 150 gives 0.5. Current 100 gives 0, which is clamped up to
        // 0.04, and values past max are clamped to 1.
        _reputationFillImg.fillAmount = Mathf.Clamp((currentReputation - minThreshold) / (float)(maxThreshold - minThreshold), MIN_REPUTATION_LEVEL_FILL, 1f);
    }
    
    public void ToggleUnlit(bool state)
    {
        _reputationFillImg.transform.parent.gameObject.SetActive(state);
        // The badge stays visible only if state is true and it was already active in the
        // hierarchy, so turning this on never reveals a badge that SetUniquePatientCount had
        // hidden.
        _uniquePatientsCount.transform.parent.gameObject.SetActive(state && _uniquePatientsCount.transform.parent.gameObject.activeInHierarchy);
    }

    public void SetLightIntensity(float value)
    { _light.intensity = value; }
}
