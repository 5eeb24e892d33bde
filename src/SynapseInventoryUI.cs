using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The forge's synapse inventory: the owned synapses of the selected type tab (form, effect,
/// efficiency), or the list given in CustomListToPopulate (the synapses of one collection).
/// </summary>
public class SynapseInventoryUI : InventoryUI<SynapseItem, SynapseItemDraggable>
{
    [SerializeField] private List<Toggle> _tabToggles;

    private NeuralShaper _neuralShaper;
    private NeuralShapingSubMenu _neuralShapingMenu;
    private NeuralFusionSubMenu _neuralFusionMenu;
    private SynapseType _selectedTab = SynapseType.FORM;

    /// <summary>
    /// When set, the inventory shows these synapses instead of the selected tab's.
    /// </summary>
    public List<SynapseItem> CustomListToPopulate { get; set; }

    /// <summary>
    /// Selects the first synapse when the inventory is shown, for keyboard and pad navigation.
    /// </summary>
    public bool AutoSelectOnEnable { get; set; }

    public void Initialize(NeuralShaper neuralShaper, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager,
        Vector2 cellSize, Vector2 firstCellPosition, int columns, int minSlotCount)
    {
        InitializeInternal(iconsSo, uiGraphicsSo, audioManager);
        _neuralShaper = neuralShaper;
        _neuralShapingMenu = FindObjectOfType<NeuralShapingSubMenu>(true);
        _neuralFusionMenu = FindObjectOfType<NeuralFusionSubMenu>(true);

        for (int i = 0; i < _tabToggles.Count; i++)
        {
            int tab = i;
            _tabToggles[i].onValueChanged.AddListener(isOn => { if (isOn) SelectTab((SynapseType)tab); });
        }

        SetGrid(cellSize, firstCellPosition, columns, minSlotCount);
    }

    private void OnEnable()
    {
        if (!AutoSelectOnEnable || EventSystem.current == null) return;

        List<SynapseItemDraggable> draggables = GetAllDraggables();
        if (draggables.Count > 0)
        {
            EventSystem.current.SetSelectedGameObject(draggables[0].BaseGameObject);
        }
    }

    protected override IEnumerable<SynapseItem> GetItems()
    {
        if (CustomListToPopulate != null)
        {
            return CustomListToPopulate;
        }

        switch (_selectedTab)
        {
            case SynapseType.FORM:
                return _neuralShaper.FormSynapses;
            case SynapseType.EFFECT:
                return _neuralShaper.EffectSynapses;
            default:
                return _neuralShaper.EfficiencySynapses;
        }
    }

    protected override void InitializeDraggable(GameObject draggableObject, SynapseItemDraggable draggable)
    {
        draggable.InitializeObject(draggableObject, _neuralShapingMenu, _neuralFusionMenu, _iconsSo, _uiGraphicsSo, _audioManager);
    }

    public void ResetAndInstantiate(bool resetScrollPosition)
    {
        ResetAndInstantiate();
        if (resetScrollPosition)
        {
            ResetScrollPosition();
        }
    }

    /// <summary>
    /// Reads the synapses again from the character's inventory, then shows them.
    /// </summary>
    public void Repopulate(bool resetScrollPosition)
    {
        _neuralShaper.UpdateSynapses();
        ResetAndInstantiate(resetScrollPosition);
    }

    public void SelectTab(SynapseType tab)
    {
        _selectedTab = tab;
        ResetAndInstantiate(true);
    }

    public SynapseType GetSelectedTabType()
    {
        return _selectedTab;
    }

    public SynapseItem GetSynapseItem(string itemId)
    {
        return itemId != null && _neuralShaper.GameState.characterState.synapseInventory.ItemsPerItemId.TryGetValue(itemId, out SynapseItem synapseItem) ? synapseItem : null;
    }
}
