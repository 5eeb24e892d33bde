/*
 * Builds a grid of icon tiles for a set of log entries. Initialize hands shared data assets to
 * five pools, one per icon kind. Display clears the grid, walks the given entries down to their
 * leaves and takes one tile per leaf from the pool matching that leaf's icon type. Each shown
 * entry is mapped to its tile, and a pool removes that pair again through TryRemoveFromEnabledList
 * when it releases the tile. When sorting is enabled, unlocked entries still under research move
 * to the front, closest to their next level first. Initialize must run before Display, because the
 * pools create tiles from the references it stores.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TransposerLogMosaic : MonoBehaviour
{
    /*
     * LOG MOSAIC ITEM PREFABS
     */
    [SerializeField] private TransposerLogMosaicItem _logMosaicItemPrefab;
    
    /*
     * LOG MOSAIC RT
     */
    [SerializeField] private RectTransform _mosaicContentRt;

    /*
     * LOG MOSAIC ITEMS POOLS
     */
    [Header("Mosaic item pools")]
    [SerializeField] private TransposerLogMosaicEntryPool _mosaicItemEntityPool;
    [SerializeField] private TransposerLogMosaicEntryPool _mosaicItemPatientPool;
    [SerializeField] private TransposerLogMosaicEntryPool _mosaicItemAreaPool;
    [SerializeField] private TransposerLogMosaicEntryPool _mosaicItemCharacterPool;
    [SerializeField] private TransposerLogMosaicEntryPool _mosaicItemInformationPool;
    
    /*
     * VARIABLES
     */
    private TransposerLogManager _transposerLogManager;
    private TransposerLogsMenu _transposerLogsMenu;
    private IconsScriptableObject _iconsSo;
    private PatientsScriptableObject _patientSo;
    private DialogueScriptableObject _dialogueSo;
    /// <summary>
    /// Maps each displayed leaf entry to its tile. GetMosaicItem looks tiles up here, UpdateDisplay
    /// refreshes every tile in it, and sorting reorders its keys. Adding the same entry twice
    /// between two Clears throws, because Dictionary.Add rejects duplicate keys.
    /// </summary>
    private Dictionary<TransposerLogEntry, TransposerLogMosaicItem> _enabledMosaicItem = new Dictionary<TransposerLogEntry, TransposerLogMosaicItem>();
    [SerializeField] private bool _sortByResearchAdvancement;
    /// <summary>
    /// When false, locked entries are skipped at every level of the walk, so a locked branch hides
    /// all of its descendants.
    /// </summary>
    public bool ShowLocked { get; set; } = true;
    
    /*
     * INIT
     */
    public void Initialize(TransposerLogManager transposerLogManager, TransposerLogsMenu transposerLogsMenu, IconsScriptableObject iconsSo, 
        PatientsScriptableObject patientSo, DialogueScriptableObject dialogueSo)
    {
        _transposerLogManager = transposerLogManager;
        _transposerLogsMenu = transposerLogsMenu;
        _iconsSo = iconsSo;
        _patientSo = patientSo;
        _dialogueSo = dialogueSo;
        
        _mosaicItemEntityPool.Initialize(transposerLogManager, this, _iconsSo, _patientSo, _dialogueSo);
        _mosaicItemPatientPool.Initialize(transposerLogManager, this, _iconsSo, _patientSo, _dialogueSo);
        _mosaicItemAreaPool.Initialize(transposerLogManager, this, _iconsSo, _patientSo, _dialogueSo);
        _mosaicItemCharacterPool.Initialize(transposerLogManager, this, _iconsSo, _patientSo, _dialogueSo);
        _mosaicItemInformationPool.Initialize(transposerLogManager, this, _iconsSo, _patientSo, _dialogueSo);
    }
    
    public void Clear()
    {
        // Each pool release also removes the tile's entry from the map through
        // TryRemoveFromEnabledList. Clearing the map afterwards leaves it empty either way.
        _mosaicItemEntityPool.ReleaseAllInstances();
        _mosaicItemPatientPool.ReleaseAllInstances();
        _mosaicItemAreaPool.ReleaseAllInstances();
        _mosaicItemCharacterPool.ReleaseAllInstances();
        _mosaicItemInformationPool.ReleaseAllInstances();
        _enabledMosaicItem.Clear();
    }

    /// <summary>
    /// Shows the children of one category. Each child that passes the lock filter is expanded to
    /// its leaves by AddEntryToMosaic.
    /// </summary>
    public void Display(TransposerLogEntry category)
    {
        Clear();
        for (int i = 0; i < category.ChildEntries.Count; i++)
        {
            if (ShowLocked || category.ChildEntries[i].Unlocked)
            {
                AddEntryToMosaic(category.ChildEntries[i]);
            }
        }
        if (_sortByResearchAdvancement)
        {
            SortByResearchAdvancement();
        }

        gameObject.SetActive(true);
    }

    /// <summary>
    /// Same walk as the category overload, but it starts from a caller-supplied list.
    /// </summary>
    public void Display(List<TransposerLogEntry> entriesToDisplay)
    {
        Clear();
        for (int i = 0; i < entriesToDisplay.Count; i++)
        {
            if (ShowLocked || entriesToDisplay[i].Unlocked)
            {
                AddEntryToMosaic(entriesToDisplay[i]);
            }
        }
        if (_sortByResearchAdvancement)
        {
            SortByResearchAdvancement();
        }

        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Sort key example: a goal needing 10 triggers with 7 done gives 3, which sorts ahead of a
    /// goal needing 12 with 2 done, which gives 10. An entry without goals gets 99. Locked entries
    /// and entries whose CurrentResearchLevel equals their goal count are left out, and their tiles
    /// keep their place after the sorted ones.
    /// </summary>
    private void SortByResearchAdvancement()
    {
        List<TransposerLogEntry> entries = _enabledMosaicItem.Keys.Where(entry => entry.Unlocked && entry.CurrentResearchLevel != (entry.Data.researchData?.goals?.Count ?? 0)).OrderBy(entry =>
        {
            if (entry.Data?.researchData?.goals == null)
            {
                return 99;
            }

            return entry.Data.researchData.goals[entry.CurrentResearchLevel].trigger.triggeredTimeToComplete - entry.NextResearchLevelTriggerCount;
        }).ToList();
        
        // Walking backwards and moving each tile to first sibling leaves the lowest key at index
        // 0, with the others following in ascending order.
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            _enabledMosaicItem[entries[i]].transform.SetAsFirstSibling();
        }
    }

    /// <summary>
    /// Only leaves get tiles. A branch contributes its filtered descendants and gets no tile of its
    /// own.
    /// </summary>
    private void AddEntryToMosaic(TransposerLogEntry entry)
    {
        //If the entry contains children, we recursively try to add the children to the mosaic
        if (entry.ChildEntries.Count > 0)
        {
            for (int i = 0; i < entry.ChildEntries.Count; i++)
            {
                if (ShowLocked || entry.ChildEntries[i].Unlocked)
                {
                    AddEntryToMosaic(entry.ChildEntries[i]);
                }
            }

            return;
        }

        //If the entry is has no children, we add it to the mosaic
        TransposerLogMosaicItem mosaicItem = GetMosaicItemFromPool(entry);
        // SetDataAndUpdateLayout also subscribes the tile to the entry's new-info event. The
        // pool's release path removes that subscription again.
        mosaicItem.SetDataAndUpdateLayout(entry);

        mosaicItem.transform.SetParent(_mosaicContentRt);
        // A pooled tile may still carry selection from an earlier use, so selection is reset here.
        mosaicItem.SetSelected(false);
        mosaicItem.gameObject.SetActive(true);
        _enabledMosaicItem.Add(entry, mosaicItem);
    }

    /// <summary>
    /// Redraws every tile from its entry's current data, then sorts again, because research
    /// progress can change the order.
    /// </summary>
    public void UpdateDisplay()
    {
        foreach (TransposerLogMosaicItem mosaicItem in _enabledMosaicItem.Values)
        {
            mosaicItem.UpdateDataLayout();
        }

        if (_sortByResearchAdvancement)
        {
            SortByResearchAdvancement();
        }
    }
    
    public void OnMosaicItemClicked(TransposerLogMosaicItem item)
    {
        // Tiles call this only while their entry is unlocked.
        _transposerLogsMenu.DisplayInfo(item.Entry, true);
    }
    
    public void TryRemoveFromEnabledList(TransposerLogEntry entry)
    {
        if (_enabledMosaicItem.ContainsKey(entry))
        {
            _enabledMosaicItem.Remove(entry);    
        }
    }
    
    /// <summary>
    /// Picks the pool by icon type, so each pool only holds tiles of one kind. A missing icon, NONE
    /// or any unlisted type falls back to the information pool.
    /// </summary>
    private TransposerLogMosaicItem GetMosaicItemFromPool(TransposerLogEntry entry)
    {
        if (entry.Data.mosaicIcon != null)
        {
            switch (entry.Data.mosaicIcon.type)
            {
                case TransposerLogData.SpriteType.ENTITY_PORTRAIT:
                    return _mosaicItemEntityPool.Get();
                case TransposerLogData.SpriteType.UNIQUE_PATIENT_PORTRAIT:
                    return _mosaicItemPatientPool.Get();
                case TransposerLogData.SpriteType.AREA:
                    return _mosaicItemAreaPool.Get();
                case TransposerLogData.SpriteType.CHARACTER_SPRITE:
                    return _mosaicItemCharacterPool.Get();
                case TransposerLogData.SpriteType.NONE:
                    return _mosaicItemInformationPool.Get();
                default:
                    return _mosaicItemInformationPool.Get();
            }
        }
        
        return _mosaicItemInformationPool.Get();
    }

    public TransposerLogMosaicItem GetMosaicItem(TransposerLogEntry entry)
    {
        if (entry == null)
        {
            return null;
        }
        
        if (_enabledMosaicItem.ContainsKey(entry))
        {
            return _enabledMosaicItem[entry];
        }
        
        return null;
    }

    /// <summary>
    /// When sorting is on, the first child is the tile closest to its next research level. Returns
    /// null on an empty grid, and GetComponentInChildren also checks the child itself.
    /// </summary>
    public TransposerLogMosaicItem GetFirstMosaicItem()
    {
        if (_mosaicContentRt.childCount == 0)
        {
            return null;
        }
        return _mosaicContentRt.GetChild(0)?.GetComponentInChildren<TransposerLogMosaicItem>();
    }

    /// <summary>
    /// Returns a new list of the displayed leaf entries in dictionary order, not in on-screen
    /// sibling order.
    /// </summary>
    public List<TransposerLogEntry> GetDisplayedLogEntries()
    {
        return _enabledMosaicItem.Keys.ToList();
    }
}
