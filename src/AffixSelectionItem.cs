/*
 * Shows one affix as a toggleable row: Initialize stores the shared database, description parser
 * and graphics asset and hides the row, then a SetData overload keeps the affix and renders its
 * text through the parser, using the owning gear's or synapse's tier and enhance level. Select,
 * IsSelected and Affix let a list owner drive the toggle and read back which affix was picked.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AffixSelectionItem : MonoBehaviour
{
    [SerializeField] private Toggle _selectionToggle;
    [SerializeField] private Image _affixEngravedStatusImage;
    [SerializeField] private TextMeshProUGUI _affixText;
    
    private AffixData _data;
    private GameDataDatabase _gameDataDatabase;
    private DescriptionParser _descriptionParser;
    private UIGraphicsScriptableObject _uiGraphicsSo;
    
    public void Initialize(GameDataDatabase gameDataDatabase, DescriptionParser descriptionParser, UIGraphicsScriptableObject uiGraphicsSo)
    {
        _gameDataDatabase = gameDataDatabase;
        _descriptionParser = descriptionParser;
        _uiGraphicsSo = uiGraphicsSo;
        // SetData does not reactivate the row; showing it is left to the caller.
        gameObject.SetActive(false);
    }

    public void SetData(AffixData data, GearItem gear)
    {
        _data = data;
        _affixText.text = _descriptionParser.ParseItemAffix(data, GenericItem.eItemType.gear, gear.StoredData.Tier, gear.StoredData.EnhanceLevel, _gameDataDatabase);
    }

    public void SetData(AffixData data, SynapseItem synapse)
    {
        _data = data;
        _affixText.text = _descriptionParser.ParseItemAffix(data, GenericItem.eItemType.synapse, synapse.StoredData.Tier, synapse.StoredData.EnhanceLevel, _gameDataDatabase);
    }

    public void Select()
    {
        _selectionToggle.isOn = true;
    }

    public bool IsSelected()
    {
        return _selectionToggle.isOn;
    }

    public AffixData Affix => _data;
}
