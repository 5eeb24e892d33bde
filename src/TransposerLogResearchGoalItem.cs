/*
 * Shows one research goal card. Display fills in the level, the unlock condition, the reward name,
 * the reward text and as many reward item slots as are assigned, then shows either the lock or the
 * content part. Initialize must run first: it gives the reward draggables their tooltips and
 * shared services and stores the database and UI graphics that Display reads. ParseUnlockTrigger
 * turns a trigger into localized text and fills placeholders for the two death trigger types. The
 * reward text depends on the reward type: a localized tip, a skill name or a passive effect name.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class TransposerLogResearchGoalItem : MonoBehaviour
{
    /*
     * CONSTANTS
     */
    private const string GOAL_NAME_GENERIC = "GoalNameGeneric";

    /*
     * PRIVATE VARIABLES
     */
    private ResearchGoalData _data;
    private GameDataDatabase _gameDataDb;
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private UIUtility.AutoPositionParameters _researchGoalAutopose;

    /*
     * SERIALIZE FIELDS
     */
    [SerializeField] private TextMeshProUGUI _goalResearchLevelText;
    [SerializeField] private TextMeshProUGUI _goalUnlockConditionText;
    [SerializeField] private LocalizeStringEvent _goalRewardNameLs;
    [SerializeField] private LocalizeStringEvent _goalRewardTextLs;
    [SerializeField] private Image _baseFaderImage;
    [SerializeField] private GameObject _contentObject;
    [SerializeField] private GameObject _goalLockObject;
    [SerializeField] private Image _rewardTypeIconImg;
    [SerializeField] private Sprite _informationRewardIcon;
    [SerializeField] private Sprite _lootRewardIcon;
    [SerializeField] private GenericItemDraggable[] _genericItemRewardDraggables;

    /*
     * PRIVATE
     */
    private Vector3 _draggableScale = new Vector3(0.75f, 0.75f, 1f);

    public void Initialize(GameDataDatabase gameDataDb, SynapseTooltipWidget synapseTooltip,
        SkillItemTooltipWidget skillTooltip, CurrencyItemTooltipWidget curencyTooltip,
        SimpleItemTooltipWidget simpleItemTooltip,
        GearTooltipWidget gearTooltip, GearTooltipWidget equippedGearTooltip, IconsScriptableObject iconsSo,
        UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager, GameState gameState,
        UIUtility.AutoPositionParameters autoPoseParameters)
    {
        _researchGoalAutopose = autoPoseParameters;
        _gameDataDb = gameDataDb;
        _uiGraphicsSo = uiGraphicsSo;
        foreach (GenericItemDraggable draggable in _genericItemRewardDraggables)
        {
            draggable.InitializeObject(draggable.gameObject, synapseTooltip, skillTooltip, curencyTooltip, simpleItemTooltip,
                gearTooltip, equippedGearTooltip, iconsSo, uiGraphicsSo, audioManager, gameState, null);
        }
    }
    
    public void Display(int level, TransposerLogEntry entry, ResearchGoalData goal, bool locked, TranspositionEntity associatedEntity, bool setAsFirstSibling = true)
    {
        _data = goal;
        // The label is level plus two, so the unlock goal at -1 reads "1" and research level 0
        // reads "2".
        _goalResearchLevelText.text = (level + 2).ToString();
        // Locked goals use the gold objective colour, and unlocked goals use white.
        _goalResearchLevelText.color = locked ? _uiGraphicsSo.objectiveGold : _uiGraphicsSo.titleWhite;
        _goalUnlockConditionText.text = ParseUnlockTrigger(goal.trigger, entry);

        // Item and gold rewards get the loot icon; every other reward type gets the information
        // icon.
        if (goal.mainReward.rewardType == ResearchGoalRewardData.RewardType.GENERIC_ITEM ||
            goal.mainReward.rewardType == ResearchGoalRewardData.RewardType.GOLD)
        {
            _rewardTypeIconImg.sprite = _lootRewardIcon;
        }
        else
        {
            _rewardTypeIconImg.sprite = _informationRewardIcon;
        }
        
        Singleton<LocUtility>.Instance.UpdateLocKey(_goalRewardNameLs, goal.goalName); 
         
        // OVERRIDE LOC ID BECAUSE AddressableAssetLocalizedString doesn't support LocVar
        if (!string.IsNullOrEmpty(goal.goalName) && goal.goalName.Contains(GOAL_NAME_GENERIC))
        {
            // Sets the "goalId" variable from the entry's title key, so a generic goal name
            // carries the entry's name.
            Singleton<LocUtility>.Instance.UpdateLocVarWithLocString(_goalRewardNameLs, "goalId", entry.Data.titleName);
        }

        if (goal.mainReward.rewardType == ResearchGoalRewardData.RewardType.TEXT)
        {
            // Only the generic reward key is shown as is. Any other text reward falls back to
            // "log_NewResearchedTip".
            if (goal.mainReward.rewardContent == "log_GoalTextRewardGeneric_Reward")
            {
                Singleton<LocUtility>.Instance.UpdateLocKey(_goalRewardTextLs, goal.mainReward.rewardContent);    
            }
            else
            {
                Singleton<LocUtility>.Instance.UpdateLocKey(_goalRewardTextLs, "log_NewResearchedTip");
            }
        }
        else if (goal.mainReward.rewardType == ResearchGoalRewardData.RewardType.SKILL)
        {
            // Skill rewards require associatedEntity to be a TranspositionActor, because the
            // explicit cast throws for any other type.
            TranspositionActor actor = (TranspositionActor) associatedEntity;
            bool isOnDeathSkill = actor.OnDeathSkillId == goal.mainReward.rewardContent;
            // An on-death skill, or a skill the actor does not have, is taken as a fresh instance
            // from the database; otherwise the actor's own instance is used. The on-death case is
            // labelled "On death" instead of with the skill's name.
            Skill skill = isOnDeathSkill || actor.GetSkills().Find(x => x.Id == goal.mainReward.rewardContent) == null
                ? _gameDataDb.GetSkillInstance(goal.mainReward.rewardContent)
                : actor.GetSkill(goal.mainReward.rewardContent);
            Singleton<LocUtility>.Instance.UpdateLocKey(_goalRewardTextLs, "log_ResearchedAbility");
            Singleton<LocUtility>.Instance.UpdateLocVar(_goalRewardTextLs, "skill", isOnDeathSkill? "On death" : skill.Name);
        }
        else if (goal.mainReward.rewardType == ResearchGoalRewardData.RewardType.PASSIVE_EFFECT)
        {
            Effect effect = _gameDataDb.GetEffectInstance(goal.mainReward.rewardContent);
            Singleton<LocUtility>.Instance.UpdateLocKey(_goalRewardTextLs, "log_ResearchedAbility");
            // The effect's name is looked up under the key "effectName_" followed by the effect's
            // MethodName.
            Singleton<LocUtility>.Instance.UpdateLocVarWithLocString(_goalRewardTextLs, "skill", "effectName_" + effect.MethodName);
        }

        // RESET UI
        foreach (var genericItemDraggable in _genericItemRewardDraggables)
        {
            // Every slot is hidden and emptied first, so rewards from an earlier goal do not stay
            // visible when this goal has fewer.
            genericItemDraggable.transform.parent.gameObject.SetActive(false);
            genericItemDraggable.ClearItem();
        }

        if(goal.claimableRewards != null)
        {
            // DISPLAY REWARDS
            for (int i = 0; i < goal.claimableRewards.Count; i++)
            {
                // Rewards beyond the slot count are not shown: with 3 slots and 5 rewards, only
                // the first 3 appear.
                if(_genericItemRewardDraggables.Length <= i)
                {
                    break;
                }

                _genericItemRewardDraggables[i].AutoPositionParameters.AxisGroup = _researchGoalAutopose.AxisGroup;
                _genericItemRewardDraggables[i].AssignNewObject(goal.claimableRewards[i].rewardItem);
                // Both the shown scale and the draggable's base scale are set to 0.75 in x and y.
                _genericItemRewardDraggables[i].BaseGameObject.transform.localScale = _draggableScale;
                _genericItemRewardDraggables[i].SetBaseScale(_draggableScale);
                _genericItemRewardDraggables[i].transform.parent.gameObject.SetActive(true);
                _genericItemRewardDraggables[i].gameObject.SetActive(true);
            }
        }

        if (!locked)
        {
            _goalRewardTextLs.gameObject.SetActive(true);
        }
        
        _goalLockObject.SetActive(locked);
        _contentObject.SetActive(!locked);

        Color fader = _baseFaderImage.color;
        // Locked cards get a fainter backdrop, with alpha 0.3 instead of 0.6.
        fader.a = locked ? 0.3f : 0.6f;
        _baseFaderImage.color = fader;
        
        //Sort the items so they're displayed in order of index from left to right
        if (setAsFirstSibling)
        {
            transform.SetAsFirstSibling();    
        }
        
        gameObject.SetActive(true);
    }

    public string ParseUnlockTrigger(ResearchGoalTriggerData trigger, TransposerLogEntry entry)
    {
        // Reads the localized template for the trigger type. For the two death triggers it
        // replaces <triggerNumber> with the required count and <entityName> with the localized
        // entity name. Every other type returns the template unchanged.
        string output = Singleton<LocUtility>.Instance.GetLocStringText(DescriptionParser.GetTriggerIdLocKey(trigger.unlockTriggerType));

        switch (trigger.unlockTriggerType)
        {
            case "Entity died":
                // Replace the value
                output = output.Replace("<triggerNumber>", trigger.triggeredTimeToComplete.ToString());
                // Replace the entity
                output = output.Replace("<entityName>", Singleton<LocUtility>.Instance.GetLocStringText(entry.Data.titleName));
                break;
            case "Died against entity":
                // Replace the value
                output = output.Replace("<triggerNumber>", trigger.triggeredTimeToComplete.ToString());
                // Replace the entity
                output = output.Replace("<entityName>", Singleton<LocUtility>.Instance.GetLocStringText("entity_" + entry.Data.titleName));
                break;
            default:
                break;
        }

        return output;
    }
}
