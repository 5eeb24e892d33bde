/*
 * Fills the update panel that lists transposer log entries whose research advanced. It adds a
 * header, goal items and spacer texts to one content parent, and turns each claimable generic-item
 * reward into a scaled draggable slot under a second, loot parent. Every pooled object it takes is
 * recorded in one of four lists. Clear returns those objects to their own factories, so Hide, and
 * ClaimRewards after the manager claims, leave no items behind. Initialize must run before
 * Display, because Display reads the manager, database and tooltips that Initialize stores.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class TransposerLogUpdateDisplay : MonoBehaviour
{
    [SerializeField] private TransposerLogUpdatePanelHeaderItemFactory _entryHeaderFactory;
    [SerializeField] private TextTemplateFactory _emptyTextFactory;
    [SerializeField] private TransposerLogResearchGoalFactory _researchGoalFactory;
    [SerializeField] private GameObjectFactory _genericItemSlotFactory;

    [SerializeField] private RectTransform _updateContentParent;
    [SerializeField] private RectTransform _lootContentParent;

    [SerializeField] private IconsScriptableObject _iconsSo;
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;

    private List<TransposerLogUpdatePanelHeaderItem> _entryHeaders = new List<TransposerLogUpdatePanelHeaderItem>();
    private List<TextMeshProUGUI> _emptyTexts = new List<TextMeshProUGUI>();
    private List<TransposerLogResearchGoalItem> _researchGoalItems = new List<TransposerLogResearchGoalItem>();
    private List<GameObject> _itemSlots = new List<GameObject>();
    /// <summary>
    /// Reward tooltips are anchored by the LEFT and LOWER alignment axes; only this AxisGroup is
    /// copied onto each draggable.
    /// </summary>
    private UIUtility.AutoPositionParameters _researchGoalTooltipAutoposeParams = new(new UIUtility.AlignementAxisGroup(UIUtility.AlignementAxis.Horizontal.LEFT, UIUtility.AlignementAxis.Vertical.LOWER));

    private TransposerLogManager _transposerLogManager;
    private GameDataDatabase _gameDb = null;
    private GameState _gameState;
    private SynapseTooltipWidget _synapseTooltip = null;
    private SkillItemTooltipWidget _skillTooltip = null;
    private CurrencyItemTooltipWidget _curencyTooltip = null;
    private SimpleItemTooltipWidget _simpleItemTooltip = null;
    private GearTooltipWidget _gearTooltip = null;
    private GearTooltipWidget _equippedGearTooltip = null;
    private AudioManager _audioManager = null;


    public void Initialize(TransposerLogManager transposerLogManager, GameDataDatabase gameDb, SynapseTooltipWidget synapseTooltip, SkillItemTooltipWidget skillTooltip, CurrencyItemTooltipWidget curencyTooltip, SimpleItemTooltipWidget simpleItemTooltip, GearTooltipWidget gearTooltip, GearTooltipWidget equippedGearTooltip, AudioManager audioManager, GameState gameState)
    {
        _transposerLogManager = transposerLogManager;
        _gameDb = gameDb;
        _synapseTooltip = synapseTooltip;
        _skillTooltip = skillTooltip;
        _curencyTooltip = curencyTooltip;
        _simpleItemTooltip = simpleItemTooltip;
        _gearTooltip = gearTooltip;
        _equippedGearTooltip = equippedGearTooltip;
        _audioManager = audioManager;
        _gameState = gameState;
    }

    public void Display()
    {
        // Shown first: the reward slots' draggables look for their icons among active objects.
        gameObject.SetActive(true);
        // get tl entries
        List<TransposerLogEntry> newTLEntries = _transposerLogManager.GetEntryWithNewResearchUnlock();
        foreach(TransposerLogEntry entry in newTLEntries)
        {
            // create header for tl entry
            TransposerLogUpdatePanelHeaderItem item = _entryHeaderFactory.Get();
            item.transform.SetParent(_updateContentParent);

            // The level string is "1" for a new unlock with no progress; otherwise it is old+1 ->
            // new+1. For example, Last 1 and Current 3 give "2 -> 4", and Last -1 with Current 2
            // gives "0 -> 3".
            string lvl = string.Empty;
            if ( entry.LastResearchedLevel == -1 && entry.CurrentResearchLevel == 0)
            {
                // unlock
                lvl = "1";
            }
            else
            {
                // rise in up to date knowledge
                lvl += (entry.LastResearchedLevel + 1).ToString() + " -> " + (entry.CurrentResearchLevel + 1).ToString();
            }

            // The line reads ". <title>: Lvl <lvl>", with the title looked up through LocUtility
            // from the entry's titleName key.
            string locLine = ". " + LocUtility.Instance.GetLocStringText(entry.Data.titleName) + ": Lvl " + lvl;
            Sprite sprite = _iconsSo.GetEntityPortrait(entry.Data.mosaicIcon.id);

            item.Display(locLine, sprite);

            _entryHeaders.Add(item);
            item.gameObject.SetActive(true);


            // The entity is fetched once per entry and shared by every goal item built for it
            // below.
            TranspositionEntity entity = _gameDb.GetEntityOrActorInstance(entry.Data.Id);

            // if TL entry has just been unlock show initial data at first
            if (entry.LastResearchedLevel == -1 && entry.Data.initialUnlock != null && entry.Data.initialUnlock.mainReward != null)
            {
                TransposerLogResearchGoalItem researchItem = _researchGoalFactory.Get();
                researchItem.transform.SetParent(_updateContentParent);
                researchItem.Display(-1, entry, entry.Data.initialUnlock, locked:false, entity);
                _researchGoalItems.Add(researchItem);

                // Add spacer
                SpawnCustomEmptyText(5);

                AddClaimableRewardsToLoot(entry.Data.initialUnlock.claimableRewards);
            }


            // Show research goals that have new data
            if(entry.Data.researchData != null)
            {
                // Goals are shown from the last researched index up to, but not including, the
                // current level, and never past the goal list's length. For example, Last 1 and
                // Current 3 with 5 goals show indices 1 and 2. Last -1 starts at 0.
                int start = entry.LastResearchedLevel > -1 ? entry.LastResearchedLevel : 0;
                for(int i = start; i < entry.CurrentResearchLevel && i < entry.Data.researchData.goals.Count; i++)
                {
                    TransposerLogResearchGoalItem researchItem = _researchGoalFactory.Get();
                    researchItem.transform.SetParent(_updateContentParent);
                    // The loop runs only while i is below CurrentResearchLevel, so locked is always
                    // false here.
                    researchItem.Display(i, entry, entry.Data.researchData.goals[i], locked:i == entry.CurrentResearchLevel, entity);
                    _researchGoalItems.Add(researchItem);

                    SpawnCustomEmptyText(5);

                    AddClaimableRewardsToLoot(entry.Data.researchData.goals[i].claimableRewards);
                }
            }

            // A taller 20-unit spacer separates entries; the 5-unit ones separate items within an
            // entry.
            SpawnCustomEmptyText(20);
        }
    }

    /// <summary>
    /// Spawns one loot slot per reward whose type is GENERIC_ITEM; other reward types are skipped.
    /// A null list adds nothing.
    /// </summary>
    private void AddClaimableRewardsToLoot(List<ResearchGoalRewardData> rewards)
    {
        if (rewards == null) return;

        // The same 0.65 scale is applied to the transform and registered through SetBaseScale.
        Vector3 cellScale = new Vector3(0.65f, 0.65f, 1);
        for (int i = 0; i < rewards.Count; i++)
        {
            if (rewards[i].rewardType == ResearchGoalRewardData.RewardType.GENERIC_ITEM)
            {
                GameObject slot = _genericItemSlotFactory.Get();
                slot.transform.SetParent(_lootContentParent);
                // The slot is activated before the draggable is looked up; the lookup also
                // includes inactive children.
                slot.gameObject.SetActive(true);
                GenericItemDraggable gID = slot.GetComponentInChildren<GenericItemDraggable>(true);
                // InitializeObject runs only when the draggable has no base object yet. A pooled
                // slot that was set up on an earlier Display keeps its existing setup.
                if (gID.BaseGameObject == null)
                {
                    gID.InitializeObject(gID.gameObject, _synapseTooltip, _skillTooltip, _curencyTooltip, _simpleItemTooltip, _gearTooltip, _equippedGearTooltip, _iconsSo, _uiGraphicsSo, _audioManager, _gameState);
                }
                // The draggable's own AutoPositionParameters object is kept; only its AxisGroup is
                // replaced.
                gID.AutoPositionParameters.AxisGroup = _researchGoalTooltipAutoposeParams.AxisGroup;
                gID.AssignNewObject(rewards[i].rewardItem);
                gID.AssignPosition(Vector2.zero);
                gID.BaseGameObject.transform.localScale = cellScale;
                gID.SetBaseScale(cellScale);
                _itemSlots.Add(slot);
            }
        }
    }

    /// <summary>
    /// Spacer built from a pooled text: its width is kept and its height is set to size.
    /// </summary>
    private void SpawnCustomEmptyText(int size)
    {
        TextMeshProUGUI item = _emptyTextFactory.Get();
        item.rectTransform.SetParent(_updateContentParent);
        item.rectTransform.sizeDelta = new Vector2(item.rectTransform.sizeDelta.x, size);
        item.gameObject.SetActive(true);
        _emptyTexts.Add(item);
    }
  
    public void Hide()
    {
        Clear();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Each list is released through the factory that produced its items, then emptied, so a later
    /// Display starts from empty lists.
    /// </summary>
    private void Clear()
    {
        foreach (TransposerLogUpdatePanelHeaderItem item in _entryHeaders)
        {
            _entryHeaderFactory.Release(item);
        }
        _entryHeaders.Clear();

        foreach (TextMeshProUGUI item in _emptyTexts)
        {
            _emptyTextFactory.Release(item);
        }
        _emptyTexts.Clear();

        foreach (TransposerLogResearchGoalItem item in _researchGoalItems)
        {
            _researchGoalFactory.Release(item);
        }
        _researchGoalItems.Clear();

        foreach (GameObject obj in _itemSlots)
        {
            // The slot's item is cleared before the slot goes back to the pool, so a reused slot
            // does not show the old reward.
            obj.GetComponentInChildren<GenericItemDraggable>().ClearItem();
            _genericItemSlotFactory.Release(obj);
        }
        _itemSlots.Clear();

    }

    /// <summary>
    /// Hide runs after the claim, which also releases every pooled item of the panel.
    /// </summary>
    public void ClaimRewards()
    {
        _transposerLogManager.ClaimRewards();
        Hide();
    }
}
