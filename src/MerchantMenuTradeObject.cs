/*
 * Fills one merchant trade row from a TranspositionMerchantTrade: icon, localised name and
 * description, quality label and cost. When the player can't pay, it dims the row and disables its
 * button. Enable sets the row up and remembers the trade, and PingAvailability later re-checks
 * affordability against that stored trade. Disable and IsDisabled hide and query the row through
 * its CanvasGroup's object.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Patterns;

public class MerchantMenuTradeObject : MonoBehaviour
{
    [SerializeField] private IconsScriptableObject _iconsSo;
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private Image _iconImg;
    [SerializeField] private Image _iconQualityImg;
    [SerializeField] private Image _iconBackgroundQualityImg;
    [SerializeField] private TextMeshProUGUI _nameTm;
    [SerializeField] private TextMeshProUGUI _descriptionTm;
    [SerializeField] private TextMeshProUGUI _qualityLabelTm;
    [SerializeField] private TextMeshProUGUI _costTm;
    [SerializeField] private GameObject _awarenessCostObj;
    [SerializeField] private GameObject _healthCostObj;
    [SerializeField] private CanvasGroup _cg;
    [SerializeField] private GameObject _tooExpensiveObj;
    [SerializeField] private Button _button;

    [SerializeField] private GenericItemDraggable _genericDraggable;

    /// <summary>
    /// Set by Enable and kept after Disable; PingAvailability returns early until the first Enable.
    /// </summary>
    private TranspositionMerchantTrade _currentTrade;

    public void Enable(TranspositionMerchantTrade trade, SynapseTooltipWidget synapseTooltipWidget, GearTooltipWidget gearTooltipWidget, GearTooltipWidget equippedGearTooltipWidget,
        SimpleItemTooltipWidget simpleItemTooltipWidget, AudioManager audioManager, GameState gameState)
    {
        _currentTrade = trade;


        _iconImg.sprite = _iconsSo.GetMerchantTradeIcon(trade.iconId);

        // Only the quality label takes the quality colour; the icon frames and the name all use
        // chargedInstant.
        Color qualityColor = _uiGraphicsSo.GetQualityColor(trade.quality);
        _iconQualityImg.color = _uiGraphicsSo.chargedInstant;
        _iconBackgroundQualityImg.color = _uiGraphicsSo.chargedInstant;
        _nameTm.color= _uiGraphicsSo.chargedInstant;
        _qualityLabelTm.color = qualityColor;

        _nameTm.text = LocUtility.Instance.GetLocStringText(trade.name);
        _descriptionTm.text = LocUtility.Instance.GetLocStringText(trade.description);
        // The label is the quality label followed by the literal word deal.
        _qualityLabelTm.text = DescriptionParser.GetQualityLabel(trade.quality) + " deal";

        Mitevel.Transposition.TranspositionActor player = PlayerEntityAccessor.Instance.GetPlayerEntity();

        // Cost units other than these two leave the cost text and availability state from the
        // previous Enable in place.
        switch (trade.costUnit) {
            case TranspositionMerchantTrade.TradeCostUnit.Awareness:
                _costTm.text = trade.cost.ToString();
                _costTm.color = _uiGraphicsSo.chargedInstant;
                _awarenessCostObj.SetActive(true);
                _healthCostObj.SetActive(false);

                bool isAvailable = player.Awareness >= trade.cost;
                SetIsAvailable(isAvailable);

                break;
            case TranspositionMerchantTrade.TradeCostUnit.HealthPercentage:
                _costTm.text = trade.cost.ToString() + "%";
                _costTm.color = _uiGraphicsSo.hpColor;
                _awarenessCostObj.SetActive(false);
                _healthCostObj.SetActive(true);

                // Health costs are percentages with a one-point margin. At 51% health a cost of 50
                // passes (51 - 1 >= 50), but at exactly 50% it fails.
                bool available = player.CurrentHpPercentage * 100f - 1f >= trade.cost;
                SetIsAvailable(available);

                break;
        }

        // Initialization runs only while BaseGameObject is unset, so re-enabling a reused row
        // skips it.
        if (_genericDraggable.BaseGameObject == null) {
            _genericDraggable.InitializeObject(_genericDraggable.gameObject, synapseTooltipWidget, null,
                null, simpleItemTooltipWidget, gearTooltipWidget, equippedGearTooltipWidget, _iconsSo, _uiGraphicsSo,
                audioManager, gameState);
        }

        // A specific item appears as a draggable item view, and the static icon is made
        // transparent. Other trades, or a specific-item trade with no item, show the static icon
        // and hide the draggable.
        if (trade.tradeType == TranspositionMerchantTrade.MerchantTradeType.SpecificItem && trade.specificItem != null) {
            _iconImg.color = Color.clear;
            _genericDraggable.BaseGameObject.SetActive(true);
            _genericDraggable.AssignNewObject(trade.specificItem);
        }
        else {
            _iconImg.color = Color.white;
            _genericDraggable.BaseGameObject.SetActive(false);
        }

        _cg.gameObject.SetActive(true);
    }

    /// <summary>
    /// activeInHierarchy also reports the row as disabled when a parent object is inactive, even if
    /// Disable was never called.
    /// </summary>
    public bool IsDisabled() {
        return !_cg.gameObject.activeInHierarchy;
    }

    public void Disable() {
        _cg.gameObject.SetActive(false);
    }

    /// <summary>
    /// Applies Enable's affordability rules again to the stored trade, for when the player's
    /// awareness or health changes while the row is visible.
    /// </summary>
    public void PingAvailability() {
        if (_currentTrade == null || !_cg.gameObject.activeInHierarchy) {
            return;
        }

        Mitevel.Transposition.TranspositionActor player = PlayerEntityAccessor.Instance.GetPlayerEntity();
        switch (_currentTrade.costUnit) {
            case TranspositionMerchantTrade.TradeCostUnit.Awareness:
                bool isAvailable = player.Awareness >= _currentTrade.cost;
                SetIsAvailable(isAvailable);
                break;
            case TranspositionMerchantTrade.TradeCostUnit.HealthPercentage:
                bool available = player.CurrentHpPercentage * 100f - 1f >= _currentTrade.cost;
                SetIsAvailable(available);
                break;
        }
    }

    /// <summary>
    /// Unaffordable rows drop to 35% opacity, show the too-expensive marker and refuse clicks.
    /// </summary>
    private void SetIsAvailable(bool state) {
        if (state) {
            _cg.alpha = 1f;
            _tooExpensiveObj.SetActive(false);
            _button.interactable = true;
        }
        else {
            _cg.alpha = 0.35f;
            _tooExpensiveObj.SetActive(true);
            _button.interactable = false;
        }
  
    }
}
