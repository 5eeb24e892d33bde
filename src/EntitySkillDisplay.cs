/*
 * Fills a pooled list of skill rows for one entity. Initialize stores the game database and icon
 * set and sets the pool up with 10 entries. It must run before Display, which looks skills and
 * effects up in that database. Display releases the previous rows, then shows tips, then skills,
 * then passive effects. For each one it picks a sprite and colour and hands them to a pooled
 * EntitySkillDisplayItem. Rows are created hidden and hidden again on release, so only rows filled
 * by one of the item's display methods become visible. Hide releases every row and hides the skill
 * header.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class EntitySkillDisplay : ObjectPool<EntitySkillDisplayItem>
{
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private EntitySkillDisplayItem _skillDisplayItemPrefab;
    [SerializeField] private RectTransform _displayItemParent;
    [SerializeField] private GameObject _skillHeaderObject;
    
    private GameDataDatabase _gameDataDb;
    private IconsScriptableObject _iconsSo;
    
    
    /// <summary>
    /// Each new pooled row is parented to _displayItemParent and starts inactive; it stays hidden
    /// until one of its display methods activates it.
    /// </summary>
    protected override EntitySkillDisplayItem CreateNewInstanceInternal()
    {
        EntitySkillDisplayItem newInstance = Instantiate(_skillDisplayItemPrefab, _displayItemParent);
        newInstance.gameObject.SetActive(false);
        return newInstance;
    }
    /// <summary>
    /// Deactivates the row before handing it back to the base pool, so released rows disappear from
    /// the list.
    /// </summary>
    protected override void ReleaseInstanceInternal(EntitySkillDisplayItem instance)
    {
        instance.gameObject.SetActive(false);
        base.ReleaseInstanceInternal(instance);
    }
    public void Initialize(GameDataDatabase gameDataDb, IconsScriptableObject iconsSo)
    {
        _gameDataDb = gameDataDb;
        _iconsSo = iconsSo;
        InitializePool(10);
    }
    public void Display(TranspositionEntity entity, List<ResearchGoalRewardData> abilitiesToDisplay, List<ResearchGoalRewardData> tipsToDisplay)
    {
        // Rows from an earlier call are released first, so repeated calls don't pile new rows on
        // top of old ones.
        ReleaseAll();
        TranspositionActor actor = entity as TranspositionActor;
        // A non-actor entity, or two null lists, shows nothing and hides the header; empty but
        // non-null lists still show the header with no rows under it.
        if (actor == null || (abilitiesToDisplay == null && tipsToDisplay == null))
        {
            _skillHeaderObject.SetActive(false);
            return;
        }
        
        _skillHeaderObject.SetActive(true);

        if (tipsToDisplay != null)
        {
            // Tips are shown first. Each item calls SetAsFirstSibling when shown, so the last row
            // shown ends up first in the sibling order and tips end up last.
            for (int i = 0; i < tipsToDisplay.Count; i++)
            {
                GetInstance().DisplayTip(tipsToDisplay[i].rewardContent, _uiGraphicsSo.TipIconSprite, _uiGraphicsSo.chargedInstant, _uiGraphicsSo.lightBlue);
            }
        }
        
        if (abilitiesToDisplay != null)
        {
            // Builds the order: the entity's on-death skill first, then its other skills sorted by
            // the underlying value of their alignment, then passive effects. Rewards of any other
            // type are dropped. OrderBy is stable, so skills with the same alignment keep their
            // input order.
            List<ResearchGoalRewardData> sortedAbilitiesToDisplay = new List<ResearchGoalRewardData>();
            sortedAbilitiesToDisplay.AddRange(abilitiesToDisplay.Where(x => x.rewardType == ResearchGoalRewardData.RewardType.SKILL && entity.OnDeathSkillId == x.rewardContent));
            sortedAbilitiesToDisplay.AddRange(abilitiesToDisplay.Where(x => x.rewardType == ResearchGoalRewardData.RewardType.SKILL && entity.OnDeathSkillId != x.rewardContent).OrderBy(x => _gameDataDb.GetSkillInstance(x.rewardContent).GetSkillAlignment()));
            sortedAbilitiesToDisplay.AddRange(abilitiesToDisplay.Where(x => x.rewardType == ResearchGoalRewardData.RewardType.PASSIVE_EFFECT));
            
            for (int i = 0; i < sortedAbilitiesToDisplay.Count; i++)
            {
                if (sortedAbilitiesToDisplay[i].rewardType == ResearchGoalRewardData.RewardType.SKILL)
                {
                    bool isOnDeath = actor.OnDeathSkillId == sortedAbilitiesToDisplay[i].rewardContent;
                    // A skill the actor already owns, other than its on-death skill, is taken from
                    // the actor so that actor's own values show; any other skill is fetched as an
                    // instance from the database.
                    Skill skillInstance = (!isOnDeath && actor.GetSkills().Find(x => x.Id == sortedAbilitiesToDisplay[i].rewardContent) != null) ? actor.GetSkill(sortedAbilitiesToDisplay[i].rewardContent) : _gameDataDb.GetSkillInstance(sortedAbilitiesToDisplay[i].rewardContent);
                    EntitySkillDisplayItem instance = GetInstance();
                    Sprite skillSprite;
                    Color alignmentColor;
                    EffectAlignment alignment = skillInstance.GetSkillAlignment();
                    // The on-death check comes before the alignment checks, so an on-death skill
                    // always gets the grey on-death look whatever its alignment.
                    if (actor.OnDeathSkillId == sortedAbilitiesToDisplay[i].rewardContent)
                    {
                        skillSprite = _uiGraphicsSo.OnDeathSkillAlignmentSprite;
                        alignmentColor = _uiGraphicsSo.labelGrey;
                    }
                    else if (alignment == EffectAlignment.Offense)
                    {
                        skillSprite = _uiGraphicsSo.OffensiveSkillAlignmentSprite;
                        alignmentColor = _uiGraphicsSo.highlightPink;
                    }
                    else if (alignment == EffectAlignment.Defense)
                    {
                        skillSprite = _uiGraphicsSo.DefensiveSkillAlignmentSprite;
                        alignmentColor = _uiGraphicsSo.positiveGreen;
                    }
                    else
                    {
                        // Any alignment other than Offense or Defense falls through to the mixed
                        // sprite and yellow colour.
                        skillSprite = _uiGraphicsSo.MixedSkillAlignmentSprite;
                        alignmentColor = _uiGraphicsSo.neutralYellow;
                    }
                    
                    instance.Display(skillInstance, skillSprite, alignmentColor, isOnDeath);
                }
                else if (sortedAbilitiesToDisplay[i].rewardType == ResearchGoalRewardData.RewardType.PASSIVE_EFFECT)
                {
                    // Passive effects take their icon from the icon set by method name and their
                    // colour from the effect's own alignment.
                    Effect instance = _gameDataDb.GetEffectInstance(sortedAbilitiesToDisplay[i].rewardContent);
                    Sprite effectSprite = _iconsSo.GetEffectIcon(instance.MethodName);
                    Color effectColor = _uiGraphicsSo.GetEffectAlignmentColor(instance.EffectAlignment);
                    GetInstance().DisplayPassiveEffect(instance, effectSprite, effectColor);
                }
            }
        }
    }
    public void Hide()
    {
        ReleaseAll();
        _skillHeaderObject.SetActive(false);
    }
}
