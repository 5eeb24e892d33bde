/*
 * Shows the neural shaper's synapse templates of the selected type, filtered by the search text,
 * as collection draggables. The tab toggles and the search field both lead to ResetAndInstantiate,
 * which pulls the list from GetItems, and the scroll is reset afterwards. The shaping menu is
 * found in the scene, inactive objects included, and handed to every draggable.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The forge's synapse collections: one entry per synapse kind of the selected type tab, with the
/// number owned, found by name or by keyword (tag, tier, quality, target) in the search field.
/// </summary>
public class SynapseCollectionInventoryUI : InventoryUI<SynapseItem, SynapseItemCollectionDraggable>
{
    [SerializeField] private List<Toggle> _tabToggles;
    [SerializeField] private TMP_InputField _searchField;

    private NeuralShaper _neuralShaper;
    private NeuralShapingSubMenu _neuralShapingMenu;
    /// <summary>
    /// Starts on the form tab; the int from a toggle is cast straight to SynapseType.
    /// </summary>
    private SynapseType _selectedTab = SynapseType.FORM;
    private string _searchText = "";

    public void Initialize(NeuralShaper neuralShaper, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager,
        DescriptionParser descriptionParser, GameDataDatabase gameDataDb, Vector2 cellSize, Vector2 firstCellPosition, int columns, int minSlotCount)
    {
        InitializeInternal(iconsSo, uiGraphicsSo, audioManager);
        _neuralShaper = neuralShaper;
        // Found with inactive objects included, since the menu may be hidden when this runs.
        _neuralShapingMenu = FindObjectOfType<NeuralShapingSubMenu>(true);

        for (int i = 0; i < _tabToggles.Count; i++)
        {
            int tab = i;
            _tabToggles[i].onValueChanged.AddListener(isOn => { if (isOn) SwapSynapseTypeTab(tab); });
        }
        _searchField.onValueChanged.AddListener(OnSearchFieldChanged);

        SetGrid(cellSize, firstCellPosition, columns, minSlotCount);
    }

    protected override IEnumerable<SynapseItem> GetItems()
    {
        List<SynapseItem> templates;
        // Form and effect have their own lists; any other type value reads the efficiency
        // templates.
        switch (_selectedTab)
        {
            case SynapseType.FORM:
                templates = _neuralShaper.FormSynapsesTemplates;
                break;
            case SynapseType.EFFECT:
                templates = _neuralShaper.EffectSynapsesTemplates;
                break;
            default:
                templates = _neuralShaper.EfficiencySynapsesTemplates;
                break;
        }

        // An empty search returns the template list itself; otherwise a lazy filter runs over it.
        return string.IsNullOrEmpty(_searchText) ? templates : templates.Where(MatchesSearch);
    }

    protected override void InitializeDraggable(GameObject draggableObject, SynapseItemCollectionDraggable draggable)
    {
        draggable.InitializeObject(draggableObject, _neuralShapingMenu, _iconsSo, _uiGraphicsSo, _audioManager);
    }

    /// <summary>
    /// Called only with a non-empty search, because GetItems checks first; name, tag, tier, quality
    /// and target type are tried in turn.
    /// </summary>
    private bool MatchesSearch(SynapseItem synapse)
    {
        Synapse data = synapse.StoredData;
        return data.Name.ToLowerInvariant().Contains(_searchText)
            || InventorySearchFieldHelper.DoesKeywordMatchSynapseTag(data.SynapseTags, _searchText)
            || InventorySearchFieldHelper.DoesKeywordMatchTier(data.Tier, _searchText)
            || InventorySearchFieldHelper.DoesKeywordMatchQuality(data.Quality, _searchText)
            || InventorySearchFieldHelper.DoesKeywordMatchTargetType(data.EffectSynapseTargetType, _searchText, synapse);
    }

    private void OnSearchFieldChanged(string text)
    {
        // Trimmed and lower-cased once here, so every match compares against lower-case text.
        _searchText = (text ?? "").Trim().ToLowerInvariant();
        ResetAndInstantiate();
        ResetScrollPosition();
    }

    public void SetSearchFieldValue(string text)
    {
        _searchField.SetTextWithoutNotify(text);
        // The field is set silently and then handled once by hand, so the list is rebuilt only
        // once.
        OnSearchFieldChanged(text);
    }

    public void SwapSynapseTypeTab(int type)
    {
        // The type is set before the toggle check, so a value with no toggle still switches the
        // list.
        _selectedTab = (SynapseType)type;
        if (type < _tabToggles.Count)
        {
            // Set without notify, so the toggle's listener does not call back into this method.
            _tabToggles[type].SetIsOnWithoutNotify(true);
        }
        ResetAndInstantiate();
        ResetScrollPosition();
    }

    public void HighlightSpecificCollection(string synapseId, bool isHighlighted)
    {
        foreach (SynapseItemCollectionDraggable draggable in GetAllDraggables())
        {
            // Every draggable with this synapse id changes its highlight, not just the first one.
            if (draggable.Item.StoredData.Id == synapseId)
            {
                draggable.SetHiglight(isHighlighted);
            }
        }
    }
}
