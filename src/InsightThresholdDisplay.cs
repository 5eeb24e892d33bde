/*
 * Shows one insight threshold in the tooltip. Display writes its value and a comma-separated list
 * of localized reward descriptions, and Complete later strikes that list through and removes the
 * locked overlay. Hide and FadeIn drive the canvas group's alpha.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;



[Serializable]
public class InsightThresholdDisplay : MonoBehaviour
{
    [SerializeField]
    private UIGraphicsScriptableObject _uiGraphicsSo;

    [SerializeField]
    private GameObject _lockedOverlay;
    [SerializeField]
    private TextMeshProUGUI _insightTm;
    [SerializeField]
    private TextMeshProUGUI _rewardTm;

    [SerializeField]
    private CanvasGroup _cg;

    private InsightThreshold _threshold;
    public bool IsComplete { get; private set; }

    public void Display(InsightThreshold threshold, GameDataDatabase gameDataDb, bool victoryMenu)
    {
        // The locked overlay shows only outside the victory menu.
        _lockedOverlay.SetActive(!victoryMenu);

        _insightTm.text = threshold.insightThreshold.ToString();

        _threshold = threshold;

        string beforeText = string.Empty;

        foreach (InsightThresholdReward reward in threshold.rewards)
        {
            // A separator goes before every reward except the first.
            if (!string.IsNullOrEmpty(beforeText))
            {
                beforeText += ", ";
            }

            string rewardDescription = LocUtility.Instance.GetLocStringText("insightReward_" + reward.type.ToString());
            // plusOneItemReward has no case here, so its localized text is used unchanged.
            switch (reward.type)
            {
                case InsightThresholdReward.ProwessRewardType.reputationMult:
                case InsightThresholdReward.ProwessRewardType.currencyMult:
                case InsightThresholdReward.ProwessRewardType.xpMult:
                case InsightThresholdReward.ProwessRewardType.knowledgeShardsMult:
                    // Multipliers are shown as percentage gains: a multiplier of 1.25 becomes 25.
                    rewardDescription = rewardDescription.Replace("{value}", Mathf.RoundToInt((reward.multiplier - 1) * 100).ToString());
                    break;
                case InsightThresholdReward.ProwessRewardType.item: 

                    IItemizable item = null;

                    // Ponder shards come from a fixed item and fusion catalysts are looked up by
                    // itemId; any other item type leaves item as null.
                    switch (reward.itemType)
                    {
                        case GenericItem.eItemType.ponderShard:
                            item = gameDataDb.GetPonderShardItem();
                            break;
                        case GenericItem.eItemType.fusionCatalyst:
                            item = gameDataDb.GetItemInstance(reward.itemId);
                            break;
                    }

                    GenericItem genericItem = new(item, gameDataDb, reward.itemQty);

                    rewardDescription = rewardDescription.Replace("{itemName}", _uiGraphicsSo.ColoredText(genericItem.GetDataName(), _uiGraphicsSo.GetQualityColor(genericItem.GetQuality()))).Replace("{quantity}", reward.itemQty.ToString());

                    break;
            }     

            beforeText += rewardDescription;
        }

        _rewardTm.text = beforeText;
    }

    public void Complete()
    {
        _lockedOverlay.SetActive(false);
        // TextMeshPro <s> tags wrap the whole reward text to strike it through. The gauge checks
        // IsComplete before calling this, so the tags are added once.
        _rewardTm.text = _rewardTm.text.Insert(_rewardTm.text.Length, "</s>").Insert(0, "<s>");

        IsComplete = true;
    }

    public void Hide()
    {
        _cg.alpha = 0f;
    }

    public void FadeIn(float duration)
    {
        // SetUpdate(true) lets the fade run while the time scale is zero.
        _cg.DOFade(1f, duration).SetUpdate(true);
    }
}
