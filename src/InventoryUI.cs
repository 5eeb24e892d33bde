using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Basics;

/// <summary>
/// Base of the menus' item inventories: a scrollable list of draggables copied from one prefab,
/// reused from one population to the next. With a grid set, the draggables are placed in rows of
/// a given number of cells; otherwise the content's layout places them.
/// </summary>
public abstract class InventoryUI<TItem, TDraggable> : MonoBehaviour
    where TItem : class, IItem
    where TDraggable : ItemDraggable<TItem>
{
    [SerializeField] protected GameObject _draggablePrefab;
    [SerializeField] protected RectTransform _content;
    [SerializeField] protected ScrollRect _scrollRect;

    protected IconsScriptableObject _iconsSo;
    protected UIGraphicsScriptableObject _uiGraphicsSo;
    protected AudioManager _audioManager;

    protected readonly List<TDraggable> _draggables = new List<TDraggable>();

    private Vector2 _cellSize;
    private Vector2 _firstCellPosition;
    private int _columns;

    /// <summary>
    /// The items the inventory shows, in order.
    /// </summary>
    protected abstract IEnumerable<TItem> GetItems();

    /// <summary>
    /// Binds a new copy of the prefab to its draggable (InitializeObject of its type).
    /// </summary>
    protected abstract void InitializeDraggable(GameObject draggableObject, TDraggable draggable);

    protected void InitializeInternal(IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager)
    {
        _iconsSo = iconsSo;
        _uiGraphicsSo = uiGraphicsSo;
        _audioManager = audioManager;
    }

    /// <summary>
    /// Places the draggables in rows of columns cells from the first cell, and makes the first
    /// minSlotCount draggables at once.
    /// </summary>
    protected void SetGrid(Vector2 cellSize, Vector2 firstCellPosition, int columns, int minSlotCount)
    {
        _cellSize = cellSize;
        _firstCellPosition = firstCellPosition;
        _columns = columns;

        while (_draggables.Count < minSlotCount)
        {
            _draggables.Add(GetDraggableInstance(_content));
        }
    }

    /// <summary>
    /// A new, empty draggable under parent, for the inventory or for a menu's slot.
    /// </summary>
    public TDraggable GetDraggableInstance(Transform parent)
    {
        GameObject draggableObject = Instantiate(_draggablePrefab, parent);
        TDraggable draggable = draggableObject.GetComponent<TDraggable>();
        InitializeDraggable(draggableObject, draggable);
        draggable.ClearItem();
        return draggable;
    }

    public virtual void ResetAndInstantiate()
    {
        // A hidden menu's new draggables would find none of their children: the menu's display shows the inventory.
        if (!gameObject.activeInHierarchy) return;
        Populate(GetItems());
    }

    /// <summary>
    /// Shows items in the draggables, in order, making more when needed; the draggables left over
    /// are cleared.
    /// </summary>
    protected void Populate(IEnumerable<TItem> items)
    {
        int index = 0;
        foreach (TItem item in items)
        {
            if (index >= _draggables.Count)
            {
                _draggables.Add(GetDraggableInstance(_content));
            }
            TDraggable draggable = _draggables[index];
            draggable.AssignNewObject(item);
            if (_columns > 0)
            {
                Vector2 position = _firstCellPosition + new Vector2(_cellSize.x * (index % _columns), -_cellSize.y * (index / _columns));
                draggable.AssignPosition(new Position2D(Mathf.RoundToInt(position.x), Mathf.RoundToInt(position.y)));
            }
            index++;
        }

        for (; index < _draggables.Count; index++)
        {
            _draggables[index].ClearItem();
        }

        if (_columns > 0)
        {
            int rows = (_draggables.Count + _columns - 1) / _columns;
            _content.sizeDelta = new Vector2(_content.sizeDelta.x, rows * _cellSize.y - _firstCellPosition.y);
        }
    }

    public TDraggable GetDraggable(string itemId)
    {
        return _draggables.Find(x => x.Item != null && x.Item.ItemId == itemId);
    }

    /// <summary>
    /// The draggables that show an item.
    /// </summary>
    public List<TDraggable> GetAllDraggables()
    {
        return _draggables.FindAll(x => x.Item != null);
    }

    public void Clear()
    {
        foreach (TDraggable draggable in _draggables)
        {
            draggable.ClearItem();
        }
    }

    public bool IsScrollable()
    {
        return _scrollRect.vertical;
    }

    public void SetScrollable(bool isScrollable)
    {
        _scrollRect.vertical = isScrollable;
    }

    protected void ResetScrollPosition()
    {
        _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, 0f);
    }
}
