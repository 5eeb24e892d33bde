/*
 * Shows one log entry: a title, a body assembled from localized strings, and a centre image.
 * Initialize must run before Display, because it records the image's starting sprite, position and
 * size. Display restores these when an entry has no usable picture or leaves a layout value at
 * zero. Display builds the body from the base text, the initial unlock reward and the reward of
 * each reached research level. It then picks a sprite through GetEntryIcon and clears the entry's
 * new-info flag.
 */
using UnityEngine;
using UnityEngine.Localization.Components;
using TMPro;
using UnityEngine.UI;
using Mitevel.Patterns;

public class TransposerLogBaseEntryDisplay : TransposerLogEntryDisplay
{
    [SerializeField] private LocalizeStringEvent _titleText;
    [SerializeField] private TextMeshProUGUI _descText;
    [SerializeField] private Image _centerImage;
    
    private IconsScriptableObject _iconsSo;
    private PatientsScriptableObject _patientsSo;
    private DialogueScriptableObject _dialogueSo;
    private Vector2 _baseImageSize;
    private Vector2 _baseImageAnchorPos;
    private Sprite _baseImageSprite;
    
    
    public void Initialize(IconsScriptableObject iconsSo, PatientsScriptableObject patientsSo, DialogueScriptableObject dialogueSo)
    {
        _iconsSo = iconsSo;
        _patientsSo = patientsSo;
        _dialogueSo = dialogueSo;
        _baseImageAnchorPos = _centerImage.rectTransform.anchoredPosition;
        _baseImageSize = _centerImage.rectTransform.sizeDelta;
        _baseImageSprite = _centerImage.sprite;
    }
    
    public override void Display(TransposerLogEntry entryToDisplay)
    {
        // base.Display runs first, and the lines after it read the entry through _displayedEntry.
        base.Display(entryToDisplay);
        LocUtility.Instance.UpdateLocKey(_titleText, _displayedEntry.Data.titleName, false);
        string totalTextLog = string.IsNullOrEmpty(_displayedEntry.Data.baseTextLog) ? "" : LocUtility.Instance.GetLocStringText(_displayedEntry.Data.baseTextLog);
        // Each part is appended only when its reward content is non-empty. A blank line separates
        // it from earlier text, so no leading gap appears when the base text is empty.
        if (entryToDisplay.Data.initialUnlock?.mainReward != null && !string.IsNullOrEmpty(entryToDisplay.Data.initialUnlock.mainReward.rewardContent))
        {
            if (!string.IsNullOrEmpty(totalTextLog))
            {
                totalTextLog += "\n\n";
            }
            totalTextLog += LocUtility.Instance.GetLocStringText(entryToDisplay.Data.initialUnlock.mainReward.rewardContent);
        }
        if (entryToDisplay.Data.researchData?.goals != null)
        {
            // Only goals below the current research level are shown; at level 2, goals[0] and
            // goals[1] are appended. goals must hold at least that many entries, since they are
            // indexed directly.
            for (int i = 0; i < entryToDisplay.CurrentResearchLevel; i++)
            {
                ResearchGoalData goalData = entryToDisplay.Data.researchData.goals[i];
                if (goalData.mainReward != null && !string.IsNullOrEmpty(goalData.mainReward.rewardContent))
                {
                    if (!string.IsNullOrEmpty(totalTextLog))
                    {
                        // Patient entries mark each reward with a cyan italic update header
                        // numbered from 1, so goals[0] is headed "#1". The header is skipped when
                        // the reward would be the first text in the body.
                        if (entryToDisplay.Data.parentLogId == "Patients")
                        {
                            totalTextLog += "\n\n<color=#00F2FF><i>" + LocUtility.Instance.GetLocStringText("log_patientUpdate") + " #" + (i+1) +"</i></color>\n\n";
                        }
                        else
                        {
                            totalTextLog += "\n\n";
                        }
                    }
                    totalTextLog += LocUtility.Instance.GetLocStringText(goalData.mainReward.rewardContent);
                }
            }
        }
        _descText.text = totalTextLog;
        Sprite sprite = GetEntryIcon(entryToDisplay);
        // A non-null sprite means backgroundSprite is non-null, since GetEntryIcon returns null
        // for a missing backgroundSprite; the reads below can't hit a null there.
        if (sprite != null)
        {
            _centerImage.sprite = sprite;
            // A zero vector in offset, size or scale means "not set", so the stored default is
            // used instead. An override whose value really is zero can't be expressed this way.
            if (entryToDisplay.Data.backgroundSprite.offset != Vector2.zero)
            {
                _centerImage.rectTransform.anchoredPosition = entryToDisplay.Data.backgroundSprite.offset;
            }
            else
            {
                _centerImage.rectTransform.anchoredPosition = _baseImageAnchorPos;
            }
            if (entryToDisplay.Data.backgroundSprite.size != Vector2.zero)
            {
                _centerImage.rectTransform.sizeDelta = entryToDisplay.Data.backgroundSprite.size;
            }
            else
            {
                _centerImage.rectTransform.sizeDelta = _baseImageSize;
            }
            if (entryToDisplay.Data.backgroundSprite.scale != Vector2.zero)
            {
                _centerImage.rectTransform.localScale = entryToDisplay.Data.backgroundSprite.scale;
            }
            else
            {
                _centerImage.rectTransform.localScale = Vector2.one;
            }
            _centerImage.enabled = true;
        }
        else
        {
            // Without a sprite, the image goes back to the sprite and geometry captured in
            // Initialize, with scale reset to one.
            _centerImage.rectTransform.anchoredPosition = _baseImageAnchorPos;
            _centerImage.rectTransform.sizeDelta = _baseImageSize;
            _centerImage.rectTransform.localScale = Vector2.one;
            _centerImage.sprite = _baseImageSprite;
        }
        
        // Showing the entry clears its new-info flag.
        _displayedEntry.SetNewInfoAvailable(false);
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Maps the entry's sprite type to a lookup in the matching asset set; a missing
    /// backgroundSprite or an unknown type returns null.
    /// </summary>
    private Sprite GetEntryIcon(TransposerLogEntry entry)
    {
        if (entry.Data.backgroundSprite == null)
        {
            return null;
        }
        switch (entry.Data.backgroundSprite.type)
        {
            case TransposerLogData.SpriteType.ENTITY_PORTRAIT:
                return _iconsSo.GetEntityPortrait(entry.Data.backgroundSprite.id);
            case TransposerLogData.SpriteType.UNIQUE_PATIENT_PORTRAIT:
                return _patientsSo.GetUniquePatientGraphics(entry.Data.backgroundSprite.id).portrait;
            case TransposerLogData.SpriteType.AREA:
                return _iconsSo.GetAreaIcon(entry.Data.backgroundSprite.id);
            case TransposerLogData.SpriteType.CHARACTER_SPRITE:
                // Character ids take the form speaker_index; "guide_3" gives speaker "guide" and
                // sprite 3. Ids with no underscore, more than one underscore, or a non-integer
                // index return null.
                string[] strings = entry.Data.backgroundSprite.id.Split('_');
                if (strings.Length != 2)
                {
                    return null;
                }

                string speakerName = strings[0];
                if (!int.TryParse(strings[1], out int spriteIndex))
                {
                    return null;
                }

                return _dialogueSo.GetSpeakerSprite(speakerName, spriteIndex);
            default:
                return null;
        }
    }
}
