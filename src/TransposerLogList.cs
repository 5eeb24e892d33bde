/*
 * Builds and keeps up a foldable tree view of transposer log entries inside one scroll content.
 * Initialize gives the shared references to two pools, one for categories with children and one
 * for leaf entries, and then lays out the root rows. When a category opens, rows for its children
 * come from the matching pool and are inserted right after its row. When it closes, those rows go
 * back to the same pool. _enabledListItem maps each displayed entry to its row, and the pools'
 * release path keeps it in step. Clicks on rows come back here to move the highlight and tell the
 * menu what to show.
 */
using System.Collections.Generic;
using UnityEngine;

public class TransposerLogList : MonoBehaviour
{
    [SerializeField] private TransposerLogListEntryPool _logListItemCategoryPool;
    [SerializeField] private TransposerLogListEntryPool _logListItemEntryPool;
    [SerializeField] private RectTransform _listContentRt;

    [Header("Root Entries Generation")]
    [SerializeField] private string[] _rootEntriesOrdering;
    [SerializeField] private GameObject _researchCategoryPrefab;
    [SerializeField] private GameObject _codexCategoryPrefab;
    [SerializeField] private GameObject _glossaryAccessPrefab;

    
    
    private TransposerLogManager _transposerLogManager;
    private TransposerLogsMenu _transposerLogsMenu;
    private IconsScriptableObject _iconsSo;
    private PatientsScriptableObject _patientsSo;
    private DialogueScriptableObject _dialogueSo;

    /// <summary>
    /// Holds one row per displayed entry; Dictionary.Add throws on a duplicate key, so an entry's
    /// row must be released before the entry is added again.
    /// </summary>
    private Dictionary<TransposerLogEntry, TransposerLogListItem> _enabledListItem = new Dictionary<TransposerLogEntry, TransposerLogListItem>();

    
    /// <summary>
    /// Null when nothing is highlighted, for example after Clear or after closing the category that
    /// held the selection.
    /// </summary>
    private TransposerLogEntry _currentEntrySelected;

    public void Initialize(TransposerLogManager transposerLogManager, TransposerLogsMenu transposerLogsMenu, IconsScriptableObject iconsSo, PatientsScriptableObject patientsSo, DialogueScriptableObject dialogueSo)
    {
        _transposerLogManager = transposerLogManager;
        _transposerLogsMenu = transposerLogsMenu;
        _iconsSo = iconsSo;
        _patientsSo = patientsSo;
        _dialogueSo = dialogueSo;
        // Both pools receive this list so that their rows can report clicks and releases back to
        // it.
        _logListItemCategoryPool.Initialize(transposerLogManager, this, _iconsSo, _patientsSo, _dialogueSo);
        _logListItemEntryPool.Initialize(transposerLogManager, this, _iconsSo, _patientsSo, _dialogueSo);
        
        SetupRootEntries();
    }

    private void SetupRootEntries()
    {
        //Setup the first item in the list, which is the main research logs category
        Instantiate(_researchCategoryPrefab, _listContentRt);
        // The first ordering id is placed before the codex and glossary prefabs, so those two sit
        // between the research category and the remaining root categories.
        TransposerLogListItem researchItem = _logListItemCategoryPool.Get();
        researchItem.transform.SetParent(_listContentRt);
        researchItem.SetDataAndUpdateLayout(_transposerLogManager.GetLogEntryById(_rootEntriesOrdering[0]));
        researchItem.gameObject.SetActive(true);
        _enabledListItem.Add( _transposerLogManager.GetLogEntryById(_rootEntriesOrdering[0]), researchItem);

        Instantiate(_codexCategoryPrefab, _listContentRt);
        Instantiate(_glossaryAccessPrefab, _listContentRt);

        
        //Setup other lists items
        for (int i = 1; i < _transposerLogManager.RootEntries.Count; i++)
        {
           // Starts at index 1 because index 0 was placed above; each id in _rootEntriesOrdering,
           // up to the number of root entries, is looked up and appended to the end of the content
           // in that order.
           TransposerLogListItem categoryItem = _logListItemCategoryPool.Get();
           categoryItem.transform.SetParent(_listContentRt);
           categoryItem.SetDataAndUpdateLayout(_transposerLogManager.GetLogEntryById(_rootEntriesOrdering[i]));
           categoryItem.gameObject.SetActive(true);
           _enabledListItem.Add( _transposerLogManager.GetLogEntryById(_rootEntriesOrdering[i]), categoryItem);

        }
    }

    private void AddListItemEntryTo(TransposerLogEntry entryToAdd, TransposerLogListItem parent)
    {
        // The pool is chosen by whether the entry has children, the same test CloseCategory uses
        // to pick the pool it releases into.
        TransposerLogListEntryPool pool = GetPool(entryToAdd);
        TransposerLogListItem entry = pool.Get();
        entry.transform.SetParent(parent.transform.parent);
        // Each row lands right under the parent row, so children added last-to-first end up in
        // forward order: adding C, then B, then A gives parent, A, B, C.
        entry.transform.SetSiblingIndex(parent.transform.GetSiblingIndex() + 1);
        
        entry.SetDataAndUpdateLayout(entryToAdd);
        entry.gameObject.SetActive(true);
        _enabledListItem.Add(entryToAdd, entry);
    }
    
    
    public void OnListItemClicked(TransposerLogListItem item)
    {
        // Clicking the row that is already selected does nothing, so the menu is not redrawn.
        if (item.Entry == _currentEntrySelected)
        {
            return;
        }
        
        //Open the parent category of a selected entry
        SetItemSelected(item.Entry);
        
        // Entries with children open the mosaic view; leaf entries open the info view.
        if (item.Entry.ChildEntries.Count > 0)
        {
           _transposerLogsMenu.DisplayMosaic(item.Entry); 
        }
        else
        {
           _transposerLogsMenu.DisplayInfo(item.Entry, false); 
        }
    }

    /// <summary>
    /// Moves the highlight to entry, first making sure its parent's rows are spawned so that the
    /// entry's own row exists in _enabledListItem before it is indexed.
    /// </summary>
    public void SetItemSelected(TransposerLogEntry entry)
    {
        if (_currentEntrySelected != null)
        {
            _enabledListItem[_currentEntrySelected]?.SetSelected(false);
        }
        
        // OpenCategory in recursive mode walks up the chain and opens any missing ancestors from
        // the top down before spawning the parent's children.
        if (entry.ParentEntry != null && (!_enabledListItem.ContainsKey(entry.ParentEntry) || !_enabledListItem[entry.ParentEntry].HasChildOpen || !_enabledListItem[entry.ParentEntry].IsFoldedOut))
        {
           OpenCategory(entry.ParentEntry, true);
        }
        
        _currentEntrySelected = entry;
        _enabledListItem[_currentEntrySelected]?.SetSelected(true);
    }


    public void OnItemFold(TransposerLogListItem item)
    {
        // The open flag is cleared before closing so that a later fold-out spawns the children
        // again.
        _enabledListItem[item.Entry].HasChildOpen = false;
        CloseCategory(item);
    }

    public void OnItemFoldout(TransposerLogListItem item)
    {
        // Opening is skipped when the children are already spawned, which keeps AddListItemEntryTo
        // from adding a second row for the same entry.
        if (!_enabledListItem.ContainsKey(item.Entry) || !_enabledListItem[item.Entry].HasChildOpen)
        {
            OpenCategory(item.Entry);
        }
    }

    /// <summary>
    /// Folds the row, drops the selection if it lies under this category, and returns every child
    /// row to its pool.
    /// </summary>
    private void CloseCategory(TransposerLogListItem item, bool recursive = false)
    {
        item.FoldItem();
        
        if (_currentEntrySelected != null && _currentEntrySelected.HasEntryAsParent(item.Entry))
        {
            _enabledListItem[_currentEntrySelected]?.SetSelected(false);
            _transposerLogsMenu.HideAllDisplays();
            _currentEntrySelected = null;
        }


        // Nested categories are closed first, so grandchild rows are released before their parent
        // row; each release goes through the pool, which also removes the entry from
        // _enabledListItem.
        for (int i = 0; i < item.Entry.ChildEntries.Count; i++)
        {
            if (item.Entry.ChildEntries[i].ChildEntries.Count > 0 && _enabledListItem.ContainsKey(item.Entry.ChildEntries[i]))
            {
                _enabledListItem[item.Entry.ChildEntries[i]].HasChildOpen = false;
                CloseCategory(_enabledListItem[item.Entry.ChildEntries[i]], true);
            }

            if (_enabledListItem.ContainsKey(item.Entry.ChildEntries[i]))
            {
                GetPool(item.Entry.ChildEntries[i]).Release(_enabledListItem[item.Entry.ChildEntries[i]]);
            }
        }
    }
    
    private void OpenCategory(TransposerLogEntry entry, bool recursive = false)
    {
        // With recursive set, missing ancestor rows are opened first so that
        // _enabledListItem[entry] exists when it is indexed below.
        if (recursive && entry.ParentEntry != null)
        {
            if (!_enabledListItem.ContainsKey(entry.ParentEntry) || !_enabledListItem[entry.ParentEntry].HasChildOpen)
            {
                OpenCategory(entry.ParentEntry, recursive);
            }
        }
        
        // The loop runs in reverse because each child is inserted right under the category row;
        // children A, B, C are added as C, B, A and display as A, B, C.
        for (int i = entry.ChildEntries.Count - 1; i >= 0; i--)
        {
            AddListItemEntryTo(entry.ChildEntries[i], _enabledListItem[entry]);
        }
        
        _enabledListItem[entry].FoldoutItem();
        _enabledListItem[entry].HasChildOpen = true;
    }
    
    private TransposerLogListEntryPool GetPool(TransposerLogEntry entry)
    {
        // Leaves, which have no children, come from the entry pool and categories come from the
        // category pool; a row must go back to the pool it came from.
        return entry.ChildEntries.Count == 0 ? _logListItemEntryPool : _logListItemCategoryPool;
    }

    /// <summary>
    /// Returns rows from both pools and forgets the selection.
    /// </summary>
    public void Clear()
    {
        _logListItemCategoryPool.ReleaseAllInstances();
        _logListItemEntryPool.ReleaseAllInstances();
        _currentEntrySelected = null;
    }
    /// <summary>
    /// Called by the pools whenever a row is released; a key that is not present is ignored.
    /// </summary>
    public void TryRemoveFromEnabledList(TransposerLogEntry entry)
    {
        if (_enabledListItem.ContainsKey(entry))
        {
            _enabledListItem.Remove(entry);
        }
    }
}
