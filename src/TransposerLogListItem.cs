/*
 * Shows one log entry as a row, with indentation from its depth in the tree, a localized title or
 * a placeholder key while locked, an optional icon and a mark for new info. Clicks and dropdown
 * presses are sent to the owning list, which decides what to spawn or close and then calls back
 * into FoldItem, FoldoutItem and SetSelected. The row subscribes to its entry's new-info event
 * when it is given data and unsubscribes on Release or destruction.
 */
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Mitevel.Collections;
using Mitevel.Patterns;

public class TransposerLogListItem : MonoBehaviour
{
    /// <summary>
    /// Localization key shown instead of the entry's title while the entry is locked.
    /// </summary>
    private const string UNKNOWN = "entity_Unknown";
    
    [SerializeField] private LayoutElement _emptyElementLayout;
    [SerializeField] private LayoutElement _itemElementLayout;
    [SerializeField] private LocalizeStringEvent _itemTitleText;
    [SerializeField] private Image _highlightImage;
    [SerializeField] private Image _unknownFaderImage;
    [SerializeField] private Image _entryIcon;
    [SerializeField] private Transform _dropdownButtonTransform;
    [SerializeField] private UIInputHandlerHoverOnly _uiInputHandler;
    [SerializeField] private GameObject _newContentMark;
    
    public TransposerLogEntry Entry { get; private set; }
    private TransposerLogManager _transposerLogManager;
    private TransposerLogList _transposerLogList;
    private IconsScriptableObject _iconsSo;
    private PatientsScriptableObject _patientsSo;
    private DialogueScriptableObject _dialogueSo;

    /// <summary>
    /// Set by the list when this category's child rows are spawned, and cleared before they are
    /// released.
    /// </summary>
    public bool HasChildOpen;
    /// <summary>
    /// Visual fold state, changed only through FoldItem and FoldoutItem.
    /// </summary>
    public bool IsFoldedOut;

    public void Initialize(TransposerLogManager transposerLogManager, TransposerLogList list, IconsScriptableObject iconsSo, PatientsScriptableObject patientsSo, DialogueScriptableObject dialogueSo)
    {
        _transposerLogManager = transposerLogManager;
        _transposerLogList = list;
        _iconsSo = iconsSo;
        _patientsSo = patientsSo;
        _dialogueSo = dialogueSo;
    }

    public void SetDataAndUpdateLayout(TransposerLogEntry entry)
    {
        Entry = entry;
        // Each call adds a subscription, so a row must go through Release before it is given
        // another entry, or the handler would be attached twice.
        Entry.OnNewInfoAvailableChange += OnNewInfoAvailableChanged;
        
        // Indent grows 0.05 per level, from GetItemParentLogCount: depth 1 gives 0.05 and 0.95,
        // and depth 2 gives 0.10 and 0.90.
        float displacementLength = GetItemParentLogCount(Entry) * 0.05f;
        
        _emptyElementLayout.flexibleWidth = displacementLength;
        _itemElementLayout.flexibleWidth = 1f - displacementLength;

        Singleton<LocUtility>.Instance.UpdateLocKey(_itemTitleText,Entry.Unlocked ? entry.Data.titleName : UNKNOWN);

        if (_unknownFaderImage != null)
        {
            _unknownFaderImage.enabled = !Entry.Unlocked;
        }

        if (_entryIcon != null)
        {
            _entryIcon.sprite = GetEntryIcon(Entry);
            // The icon container shows only when the entry is unlocked and a sprite was found.
            _entryIcon.transform.parent.gameObject.SetActive(Entry.Unlocked && _entryIcon.sprite != null);
        }

        // Locked rows get no hover input.
        _uiInputHandler.enabled = Entry.Unlocked;
        
        _newContentMark.gameObject.SetActive(Entry.NewInfoAvailable);
    }
    /// <summary>
    /// Counts ancestors by walking ParentEntry: a root gives 0, its child 1 and a grandchild 2.
    /// </summary>
    private int GetItemParentLogCount(TransposerLogEntry entry, int recursiveSum = 0)
    {
        return entry.ParentEntry == null? recursiveSum : GetItemParentLogCount(entry.ParentEntry, recursiveSum + 1);
    }

    public void OnItemClicked()
    {
        if (!Entry.Unlocked)
        {
            return;
        }

        // The list is told first, so selection and display happen before the fold-out below spawns
        // any children.
        _transposerLogList.OnListItemClicked(this);
        
        // A click on a closed category also folds it out; a click on an open one leaves it open.
        if (!IsFoldedOut && !CollectionsUtility.NullOrEmpty(Entry.ChildEntries))
        {
            OnDropdownClicked();
        }
    }

    public void OnDropdownClicked()
    {
        // IsFoldedOut decides the direction; the list then calls FoldItem or FoldoutItem back,
        // which flips the flag.
        if (IsFoldedOut)
        {
            _transposerLogList.OnItemFold(this);
        }
        else
        {
            _transposerLogList.OnItemFoldout(this);
        }
    }

    public void FoldItem()
    {
        IsFoldedOut = false;
        _dropdownButtonTransform.rotation = Quaternion.Euler(0,0,0);
    }
    public void FoldoutItem()
    {
        IsFoldedOut = true;
        // The arrow is turned -90 degrees around Z when open and set back to 0 when folded.
        _dropdownButtonTransform.rotation = Quaternion.Euler(0,0,-90);
    }

    public void OnNewInfoAvailableChanged(bool newInfoAvailable)
    {
        _newContentMark.gameObject.SetActive(newInfoAvailable);
    }

    public void Release()
    {
        if (Entry != null)
        {
            Entry.OnNewInfoAvailableChange -= OnNewInfoAvailableChanged;
        }
    }

    private Sprite GetEntryIcon(TransposerLogEntry entry)
    {
        // Returns null when no icon is defined and for CHARACTER_SPRITE and NONE; the caller then
        // hides the icon.
        if (entry.Data.mosaicIcon == null)
        {
            return null;
        }

        switch (entry.Data.mosaicIcon.type)
        {
            case TransposerLogData.SpriteType.ENTITY_PORTRAIT:
                return _iconsSo.GetEntityPortrait(entry.Data.mosaicIcon.id);
            case TransposerLogData.SpriteType.UNIQUE_PATIENT_PORTRAIT:
                return _patientsSo.GetUniquePatientGraphics(entry.Data.mosaicIcon.id).portrait;
            case TransposerLogData.SpriteType.AREA:
                return _iconsSo.GetAreaIcon(entry.Data.mosaicIcon.id);
            case TransposerLogData.SpriteType.CHARACTER_SPRITE:
                return null;
            case TransposerLogData.SpriteType.NONE:
            default:
                return null;
        }
    }

    /// <summary>
    /// Unsubscribes so that the entry does not keep calling a destroyed row.
    /// </summary>
    private void OnDestroy()
    {
        if (Entry != null)
        {
            Entry.OnNewInfoAvailableChange -= OnNewInfoAvailableChanged;
        }
    }

    public void SetSelected(bool isSelected)
    {
        _highlightImage.enabled = isSelected;
    }
}
