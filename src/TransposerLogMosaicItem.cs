/*
 * Draws one tile of the log mosaic: the entry's name, its icon and its research progress. When
 * clicked, a tile with an unlocked entry reports itself to the mosaic. A pool calls Initialize
 * once; SetDataAndUpdateLayout then binds an entry and subscribes to its new-info event, which
 * Release or destruction unsubscribes again. UpdateLayout rebuilds the whole look from the entry,
 * showing a placeholder name, a black icon and no input while the entry is locked. The research
 * gauge and level are only filled in for unlocked entity entries.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class TransposerLogMosaicItem : MonoBehaviour
{
    /*
     * CONSTANTS
     */
    private const string UNKNOWN = "entity_Unknown";
    
    /*
     * SERIALIZE FIELD
     */
    [SerializeField] private LocalizeStringEvent _entryNameLoc;
    [SerializeField] private Image _entryForegroundImage;
    
    /*
     * RESEARCH UI
     */
    [SerializeField] private GameObject _research;
    [SerializeField] private GameObject _newContentMark;
    [Header("Research")]
    [SerializeField] private TextMeshProUGUI _researchProgressionText;
    [SerializeField] private TextMeshProUGUI _researchProgressionCurrentLevelText;
    [SerializeField] private Image _researchGaugeImage;
    [SerializeField] private GameObject _researchBeamDecoration;
    
    /*
     * CODEX UI
     */
    [Header("Codex")]
    [SerializeField] private Image _backgroundGlowImage;
    
    /*
     * PUBLIC FIELDS
     */
    public TransposerLogEntry Entry { get; private set; }

    /*
     * VARIABLES
     */
    [SerializeField] private GameObject _selectionPanel;
    [SerializeField] private UIInputHandlerHoverOnly _uiInputHandler;
    private TransposerLogManager _transposerLogManager;
    private TransposerLogMosaic _transposerLogMosaic;
    private IconsScriptableObject _iconsSo;
    private PatientsScriptableObject _patientSo;
    private DialogueScriptableObject _dialogueSo;
    
    /// <summary>
    /// Icon size and position recorded at Initialize. They are used whenever an entry's icon data
    /// leaves size or offset at zero.
    /// </summary>
    private Vector2 _baseImageSize;
    private Vector2 _baseImageAnchorPos;

    /*
     * INIT
     */
    public void Initialize(TransposerLogManager transposerLogManager, TransposerLogMosaic mosaic, IconsScriptableObject iconsSo, PatientsScriptableObject patientSo, DialogueScriptableObject dialogueSo)
    {
        _transposerLogManager = transposerLogManager;
        _transposerLogMosaic = mosaic;
        _iconsSo = iconsSo;
        _patientSo = patientSo;
        _dialogueSo = dialogueSo;
        // Read before any entry has applied its own offset or size.
        _baseImageAnchorPos = _entryForegroundImage.rectTransform.anchoredPosition;
        _baseImageSize = _entryForegroundImage.rectTransform.sizeDelta;
    }

    public void Release()
    {
        if (Entry != null)
        {
            Entry.OnNewInfoAvailableChange -= OnNewInfoAvailableChanged;
        }
    }

    private void OnDestroy()
    {
        if (Entry != null)
        {
            Entry.OnNewInfoAvailableChange -= OnNewInfoAvailableChanged;
        }
    }

    public void SetDataAndUpdateLayout(TransposerLogEntry entry)
    {
        Entry = entry;
        // Every call adds one more subscription. Release must run before the tile gets another
        // entry, or the old entry keeps notifying this tile.
        Entry.OnNewInfoAvailableChange += OnNewInfoAvailableChanged;
        UpdateLayout();
    }

    public void SetSelected(bool isSelected)
    {
        if (_selectionPanel != null)
        {
            _selectionPanel.SetActive(isSelected);    
        }
    }

    public void UpdateLayout()
    {
        // ALIGNING TEXT
        Singleton<LocUtility>.Instance.UpdateLocKey(_entryNameLoc, Entry.Unlocked ? Entry.Data.titleName : UNKNOWN);

        // ALIGNING IMAGE
        if(Entry.Data.mosaicIcon != null)
        {
            switch (Entry.Data.mosaicIcon.type)
            {
                case TransposerLogData.SpriteType.ENTITY_PORTRAIT:
                    _entryForegroundImage.sprite = _iconsSo.GetEntityPortrait(Entry.Data.mosaicIcon.id);
                    break;
                case TransposerLogData.SpriteType.UNIQUE_PATIENT_PORTRAIT:
                    _entryForegroundImage.sprite = _patientSo.GetUniquePatientGraphics(Entry.Data.mosaicIcon.id).portrait;
                    break;
                case TransposerLogData.SpriteType.AREA:
                    _entryForegroundImage.sprite = _iconsSo.GetAreaIcon(Entry.Data.mosaicIcon.id);
                    break;
                case TransposerLogData.SpriteType.CHARACTER_SPRITE:
                    // The id is expected as speaker and sprite index joined by a single
                    // underscore. For example, "speaker_3" gives speaker "speaker" and index 3.
                    // Any other shape, or an index that is not a number, leaves the previous
                    // sprite in place.
                    string[] splitedIdWithId = Entry.Data.mosaicIcon.id.Split('_');
                    if (splitedIdWithId.Length == 2)
                    {
                        string character = splitedIdWithId[0];
                        if (int.TryParse(splitedIdWithId[1], out int index))
                        {
                            _entryForegroundImage.sprite = _dialogueSo.GetSpeakerSprite(character, index);
                        }
                    }

                    break;
                case TransposerLogData.SpriteType.NONE:
                    break;
            }

            // A zero value means unset for offset, size and scale. In that case the base position,
            // the base size or a scale of one is used.
            if (Entry.Data.mosaicIcon.offset == Vector2.zero)
            {
                _entryForegroundImage.rectTransform.anchoredPosition = _baseImageAnchorPos;
            }
            else
            {
                _entryForegroundImage.rectTransform.anchoredPosition = Entry.Data.mosaicIcon.offset;    
            }
            
            if (Entry.Data.mosaicIcon.size == Vector2.zero)
            {
                _entryForegroundImage.rectTransform.sizeDelta = _baseImageSize;
            }
            else
            {
                _entryForegroundImage.rectTransform.sizeDelta = Entry.Data.mosaicIcon.size;    
            }

            if (Entry.Data.mosaicIcon.scale == Vector2.zero)
            {
                _entryForegroundImage.rectTransform.localScale = Vector2.one;
            }
            else
            {
                _entryForegroundImage.rectTransform.localScale = Entry.Data.mosaicIcon.scale;    
            }

            _baseImageSize = _entryForegroundImage.rectTransform.sizeDelta;
        }

        if (Entry.Unlocked)
        {
            _entryForegroundImage.color = Color.white;
            _uiInputHandler.enabled = true;
        }
        else
        {
            // Locked entries show their icon as a black silhouette and ignore hover input.
            _entryForegroundImage.color = Color.black;
            _uiInputHandler.enabled = false;
        }
            
        // ALIGNING BACKGROUND GLOW
        _backgroundGlowImage?.gameObject?.SetActive(Entry.Unlocked);
        
        // ALIGNING RESEARCH DATA
        SetResearchState(Entry.Data.researchData != null && Entry.Unlocked);

        // Gauge example: 3 triggers done out of 10 needed gives fill 0.3 and text "3/10". When
        // CurrentResearchLevel equals the goal count, the gauge is full and reads "MAX". The level
        // label is CurrentResearchLevel plus one, so level 0 reads "1". An entity without research
        // data shows a full gauge, "MAX" and "-".
        if (Entry.Data.logType == TransposerLogData.LogType.ENTITY && Entry.Unlocked)
        {
            if (Entry.Data.researchData != null)
            {
                if (Entry.CurrentResearchLevel == Entry.Data.researchData.goals.Count)
                {
                    _researchGaugeImage.fillAmount = 1;
                    _researchProgressionText.text = "MAX";
                }
                else
                {
                    _researchGaugeImage.fillAmount = (float)Entry.NextResearchLevelTriggerCount / Entry.Data.researchData.goals[Entry.CurrentResearchLevel].trigger.triggeredTimeToComplete;
                    _researchProgressionText.text = Entry.NextResearchLevelTriggerCount + "/" + Entry.Data.researchData.goals[Entry.CurrentResearchLevel].trigger.triggeredTimeToComplete;
                }

                _researchProgressionCurrentLevelText.text = (Entry.CurrentResearchLevel + 1).ToString();
            }
            else
            {
                _researchGaugeImage.fillAmount = 1;
                _researchProgressionText.text = "MAX";
                _researchProgressionCurrentLevelText.text = "-";
            }
        }
        
        // Set from the entry here; after that, OnNewInfoAvailableChanged keeps the mark current.
        _newContentMark.gameObject.SetActive(Entry.NewInfoAvailable);
    }

    public void UpdateDataLayout()
    {
        if (Entry != null)
        {
            UpdateLayout();    
        }
    }
    
    public void OnNewInfoAvailableChanged(bool newInfoAvailable)
    {
        _newContentMark.gameObject.SetActive(newInfoAvailable);
    }

    public void OnItemClicked()
    {
        // Locked tiles ignore clicks here, on top of having their input handler disabled.
        if (Entry.Unlocked)
        {
            _transposerLogMosaic.OnMosaicItemClicked(this);    
        }
    }
    
    /// <summary>
    /// Tiles without a research panel return early, so the beam decoration is only touched when the
    /// panel is assigned.
    /// </summary>
    private void SetResearchState(bool isOn)
    {
        if (_research == null)
        {
            return;
        }
        
        _research.SetActive(isOn);
        _researchBeamDecoration.SetActive(isOn);
    }
}
