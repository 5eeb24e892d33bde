/*
 * Fills an entity inspection panel and later tears it down. Initialize stores the shared services
 * and must run before Display, which reads them. Display writes name, health, shield, action
 * points, resistances, XP, awareness, research tips, lasting effects and ability slots from one
 * entity, then locks camera control and shows the panel. Effect slots created by Display are kept
 * in a list that only Hide empties: Hide destroys them, restores camera control and hides the
 * panel. ToggleEntityAbilityDescription opens or closes the description row under an unlocked
 * ability slot.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel;
using Mitevel.Collections;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class InspectEntityWidget : MonoBehaviour
{
    //===============================================
    // Header
    //===============================================
    [Header("Header")]
    [SerializeField] private TextMeshProUGUI _entityNameText;
    [SerializeField] private TextMeshProUGUI _entityXPText;
    [SerializeField] private TextMeshProUGUI _entityAwarenessText;
    [SerializeField] private TextMeshProUGUI _entityTags;
    [SerializeField] private Image _awarenessIcon;
    [SerializeField] private Image _xpIcon;

    //===============================================
    // Tips
    //===============================================
    [Header("Tips")]
    [SerializeField] private RectTransform _tipsPanel;
    /// <summary>
    /// One text per tip slot; Display fills the first slots in research goal order and hides the
    /// rest.
    /// </summary>
    [SerializeField] private TextMeshProUGUI[] _entityTipsTexts;

    //===============================================
    // Stats
    //===============================================
    [Header("Stats")]
    [SerializeField] private TextMeshProUGUI _entityHitResistanceText;
    [SerializeField] private TextMeshProUGUI _entityAfflictionResistanceText;
    [SerializeField] private TextMeshProUGUI _entityFearResistanceText;
    [SerializeField] private TextMeshProUGUI _entityGriefResistanceText;
    [SerializeField] private TextMeshProUGUI _entityPainResistanceText;
    [SerializeField] private TextMeshProUGUI _entityPureResistanceText;
    [SerializeField] private TextMeshProUGUI _entityAPText;
    [SerializeField] private TextMeshProUGUI _entityAPStockpileText;
    [SerializeField] private Image _apImage;
    [SerializeField] private Image _stockpileApImage;
    [SerializeField] private TextMeshProUGUI _entityCurrentHPText;
    [SerializeField] private TextMeshProUGUI _entityTotalHPText;
    [SerializeField] private Image _healthGauge;
    [SerializeField] private RectTransform _shieldTransform;
    [SerializeField] private TextMeshProUGUI _shieldText;
    [SerializeField] private Image _shieldGauge;

    //===============================================
    // Effects
    //===============================================
    [Header("Effects")]
    [SerializeField] private RectTransform _effectsContainer;
    [SerializeField] private GameObject _persistentEffectPrefab;
    /// <summary>
    /// Tracks every effect slot Display creates so Hide can destroy their GameObjects; Display
    /// itself never clears it.
    /// </summary>
    [SerializeField] private List<PersistentEffect> _persistentEffects = new();

    //===============================================
    // Abilities
    //===============================================
    [Header("Abilities")]
    [SerializeField] private RectTransform _abilitiesContainer;
    [SerializeField] private RectTransform _abilitiesPanel;
    /// <summary>
    /// Ability slots and their description texts are paired by index; Display writes slot i and
    /// text i together.
    /// </summary>
    [SerializeField] private List<InspectEntityAbilityItem> _abilityItems;
    [SerializeField] private List<TextMeshProUGUI> _abilityItemsText;

    /// <summary>
    /// Set by Initialize, or looked up lazily in Display if still null.
    /// </summary>
    private TransposerLogManager _transposerLogManager = null;
    private UIGraphicsScriptableObject _uiGraphicsSo = null;
    private ProceduralGenerationScriptableObject _procGenSo = null;
    private DescriptionParser _descriptionParser = null;
    private AudioVisualEventOrchestrator _aveo = null;
    private EffectTooltipWidget _effectTooltipWidget = null;
    private IconsScriptableObject _iconsSo = null;
    private CameraMovementManager _cameraMovementManager = null;
    private GameDataDatabase _gameDataDb = null;
    private GameState _gameState = null;

    public bool IsUp { get; private set; } = false;

    /// <summary>
    /// Stores the shared services and hands this widget to each ability slot, which passes it back
    /// in calls such as ToggleEntityAbilityDescription. Display reads the data base, graphics,
    /// icons, camera and game state set here, so this must run first.
    /// </summary>
    public void Initialize(TransposerLogManager transposerLogManager, UIGraphicsScriptableObject uiGraphicsSO, AudioVisualEventOrchestrator aveo, EffectTooltipWidget effectTooltipWidget, IconsScriptableObject iconsSo, CameraMovementManager cameraMovementManager, GameDataDatabase gameDataDb, ProceduralGenerationScriptableObject procGenSo, GameState gameState)
    {
        _transposerLogManager = transposerLogManager;
        _uiGraphicsSo = uiGraphicsSO;
        _procGenSo = procGenSo;
        _aveo = aveo;
        _effectTooltipWidget = effectTooltipWidget;
        _iconsSo = iconsSo;
        _cameraMovementManager = cameraMovementManager;
        _gameDataDb = gameDataDb;
        _gameState = gameState;

        foreach (var item in _abilityItems) item.Initialize(this);
    }

    /// <summary>
    /// Overwrites every section from the given entity; called again without Hide, it adds new
    /// effect slots beside the earlier ones.
    /// </summary>
    public void Display(TranspositionEntity entity)
    {
        IsUp = true;

        // The true argument lets FindObjectOfType also return an inactive log manager.
        if (_transposerLogManager == null)
            _transposerLogManager = Object.FindObjectOfType<TransposerLogManager>(true);

        //====================================
        // Entity Information
        //====================================
        _entityNameText.text = entity.Name;
        if (entity.StatusComponent.SummonedValue) _entityNameText.text += " (Summoned)";
        _entityTags.text = entity.Tips;
        _entityCurrentHPText.text = entity.GetAttribute("Hp").CurrentValue.ToString("N0") + " /";
        _entityTotalHPText.text = entity.GetAttribute("Hp").MaxValue.ToString("N0");
        _healthGauge.fillAmount = entity.CurrentHpPercentage;

        // SHIELD
        Attribute shieldAttribute = entity.GetAttribute("Shield");
        // A zero or negative shield hides the whole shield block instead of showing an empty
        // gauge.
        if (shieldAttribute.CurrentValue <= 0)
        {
            _shieldTransform.gameObject.SetActive(false);
        }
        else
        {
            _shieldText.text = shieldAttribute.CurrentValue.ToString();
            // The cast to float makes this a fractional fill, e.g. 30 of 120 gives 0.25 rather
            // than integer division's 0.
            _shieldGauge.fillAmount = shieldAttribute.CurrentValue / (float)shieldAttribute.MaxValue;
            _shieldTransform.gameObject.SetActive(true);
        }

        // AP
        if (entity.IsControlled)
        {
            _entityAPText.text = entity.GetAttribute("Available instants").CurrentValue.ToString();
            _entityAPStockpileText.text = entity.GetAttribute("Charged instants").CurrentValue.ToString();
            _entityAPText.enabled = _entityAPStockpileText.enabled = _apImage.enabled = _stockpileApImage.enabled = true;
        }
        else
        {
            _entityAPText.enabled = _entityAPStockpileText.enabled = _apImage.enabled = _stockpileApImage.enabled = false;
        }

        if (entity.IsControlled)
        {
            // Attributes are stored around a base of 100, so 100 means no resistance. Each value
            // subtracts 100 and is capped at 90: 130 shows 30%, 220 shows 90%, 60 shows -40%. The
            // four status resistances are rounded and also floored at -999.
            int hitRes = Mathf.Min((int)entity.GetAttribute("Damage reduction").CurrentValue - 100, 90);
            int afflictionRes = Mathf.Min((int)entity.GetAttribute("Affliction res").CurrentValue - 100, 90);
            float painRes = Mathf.Clamp(Mathf.RoundToInt(entity.GetAttribute("Pain res").CurrentValue - 100f), -999f, 90f);
            float fearRes = Mathf.Clamp(Mathf.RoundToInt(entity.GetAttribute("Fear res").CurrentValue - 100f), -999f, 90f);
            float griefRes = Mathf.Clamp(Mathf.RoundToInt(entity.GetAttribute("Grief res").CurrentValue - 100f), -999f, 90f);
            float pureRes = Mathf.Clamp(Mathf.RoundToInt(entity.GetAttribute("Pure res").CurrentValue - 100f), -999f, 90f);

            // Negative values get the Enemy color, positive ones the Ally color, and exactly zero
            // stays uncolored.
            _entityHitResistanceText.text = hitRes < 0 ? DescriptionParser.ColoredText($"{hitRes}%", DescColorType.Enemy) : (hitRes == 0 ? $"{hitRes}%" : DescriptionParser.ColoredText($"{hitRes}%", DescColorType.Ally));
            _entityAfflictionResistanceText.text = afflictionRes < 0 ? DescriptionParser.ColoredText($"{afflictionRes}%", DescColorType.Enemy) : (afflictionRes == 0 ? $"{afflictionRes}%" : DescriptionParser.ColoredText($"{afflictionRes}%", DescColorType.Ally));
            _entityPainResistanceText.text = painRes < 0 ? DescriptionParser.ColoredText($"{painRes}%", DescColorType.Enemy) : (painRes == 0 ? $"{painRes}%" : DescriptionParser.ColoredText($"{painRes}%", DescColorType.Ally));
            _entityFearResistanceText.text = fearRes < 0 ? DescriptionParser.ColoredText($"{fearRes}%", DescColorType.Enemy) : (fearRes == 0 ? $"{fearRes}%" : DescriptionParser.ColoredText($"{fearRes}%", DescColorType.Ally));
            _entityGriefResistanceText.text = griefRes < 0 ? DescriptionParser.ColoredText($"{griefRes}%", DescColorType.Enemy) : (griefRes == 0 ? $"{griefRes}%" : DescriptionParser.ColoredText($"{griefRes}%", DescColorType.Ally));
            _entityPureResistanceText.text = pureRes < 0 ? DescriptionParser.ColoredText($"{pureRes}%", DescColorType.Enemy) : (pureRes == 0 ? $"{pureRes}%" : DescriptionParser.ColoredText($"{pureRes}%", DescColorType.Ally));

            _entityXPText.text = entity.XpValue.ToString();

            // With no patient map data the tier falls back to 0; otherwise it comes from the map's
            // average difficulty score.
            var tier = (Tier)(_gameState?.transpositionData?.patient?.MapData != null ? (int)_procGenSo.GetTier(_gameState.transpositionData.patient.MapData.averageDifficultyScore) : 0);
            // Tiers share multiplier rows in pairs via integer division, e.g. tier 3 uses row 1.
            int adjustedAwarenessValue = Mathf.RoundToInt(entity.AwarenessValue * _procGenSo.tierRanges[(int)tier / 2].awarenessGainMultiplier);
            // The player's gain multiplier is a percentage, hence the 0.01. Example: awareness 50
            // with row multiplier 1.2 gives 60; a player multiplier of 150 then gives 90, shown as
            // "90%".
            int displayAwareness = Mathf.RoundToInt(adjustedAwarenessValue * Singleton<PlayerEntityAccessor>.Instance.
                    GetPlayerEntity().TryGetAttribute("Awareness gain mult").CurrentValue * .01f);
            _entityAwarenessText.text = displayAwareness.ToString() + "%";

            // XP and awareness are only shown for team 1; for an uncontrolled entity they are
            // hidden and the resistances cleared in the branch below.
            bool isPlayer = entity.Team == 1;
            _entityXPText.gameObject.SetActive(isPlayer);
            _entityAwarenessText.gameObject.SetActive(isPlayer);
            _xpIcon.gameObject.SetActive(isPlayer);
            _awarenessIcon.gameObject.SetActive(isPlayer);
        }
        else
        {
            // Uncontrolled entities show no resistances, XP or awareness.
            _entityHitResistanceText.text = _entityAfflictionResistanceText.text = _entityPainResistanceText.text = string.Empty;
            _entityFearResistanceText.text = _entityGriefResistanceText.text = _entityPureResistanceText.text = string.Empty;
            _entityXPText.gameObject.SetActive(false);
            _entityAwarenessText.gameObject.SetActive(false);
            _xpIcon.gameObject.SetActive(false);
            _awarenessIcon.gameObject.SetActive(false);
        }

        // TRANSPOSER LOG TIPS
        TransposerLogData tld = _gameDataDb.GetTransposerLogData(string.IsNullOrEmpty(entity.SharedId) ? entity.Id : entity.SharedId);
        // Tips are shown only for controlled entities other than the player entity itself.
        if (entity.IsControlled && entity.EID != Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid())
        {
            var logEntry = _transposerLogManager.GetLogEntryById(string.IsNullOrEmpty(entity.SharedId) ? entity.Id : entity.SharedId);
            if (tld?.researchData?.goals is not null)
            {
                // Only goals whose main reward is text become tips.
                var goalsToLookUp = tld.researchData.goals.FindAll(x => x.mainReward.rewardType == ResearchGoalRewardData.RewardType.TEXT);

                if (!goalsToLookUp.NullOrEmpty())
                {
                    _tipsPanel.gameObject.SetActive(true);

                    for (int i = 0; i < goalsToLookUp.Count; i++)
                    {
                        // A researched tip shows its localized text; an unresearched one stays a
                        // grey "???" placeholder.
                        _entityTipsTexts[i].text = logEntry.ResearchedTips.Contains(goalsToLookUp[i].mainReward) ? Singleton<LocUtility>.Instance.GetLocStringText(goalsToLookUp[i].mainReward.rewardContent) : DescriptionParser.ColoredText("???", DescColorType.grey);
                    }

                    // Slots past the goal count are hidden so stale tips from a previous entity
                    // don't show.
                    for (int i = 0; i < _entityTipsTexts.Length; i++) _entityTipsTexts[i].gameObject.SetActive(i < goalsToLookUp.Count);
                }
                else
                {
                    _tipsPanel.gameObject.SetActive(false);
                }
            }
            else
            {
                _tipsPanel.gameObject.SetActive(false);
            }
        }
        else
        {
            _tipsPanel.gameObject.SetActive(false);
        }

        // EFFECTS
        int effectsCount = 0;
        List<Effect> tempEffectsList = new();
        // Permanent effects (Duration -1) go to the front and timed ones to the back. Because each
        // permanent one is inserted at index 0, their order reverses: permanent A then B then
        // timed C gives B, A, C.
        foreach (string key in entity.StatusComponent.ActiveLastingEffects.Keys)
        {
            Effect effect = entity.StatusComponent.ActiveLastingEffects[key].Parameters.Effect;

            // Do not add "Replica" effect on HUD
            if (effect.MethodName is "Replica")
                continue;

            if (effect.Duration == -1)
            {
                tempEffectsList.Insert(0, effect);
            }
            else
            {
                tempEffectsList.Add(effect);
            }

            effectsCount++;
        }
        for (int i = 0; i < tempEffectsList.Count; i++)
        {
            Effect effect = tempEffectsList[i];
            // Do not add "Replica" effect on HUD
            if (effect.MethodName is "Replica")
                continue;

            // The list position i is passed to each new effect slot, so slot order follows the
            // ordering built above.
            RectTransform newEffectSlot = Instantiate(_persistentEffectPrefab, _effectsContainer, false).GetComponent<RectTransform>();
            PersistentEffect newPersistentEffect = new(effect.MethodName, effect, entity, newEffectSlot, _aveo, _effectTooltipWidget, _iconsSo.GetEffectIcon(effect.MethodName), _uiGraphicsSo, i);

            // Scale is reset to one after parenting so the slot is not resized by the container's
            // scale.
            newEffectSlot.localScale = Vector3.one;
            _persistentEffects.Add(newPersistentEffect);
        }

        // All slots and texts start hidden; only slots filled below are shown again.
        foreach (var item in _abilityItems) item.gameObject.SetActive(false);
        foreach (var item in _abilityItemsText) item.gameObject.SetActive(false);
        // Abilities follow the same rule as tips: controlled entities other than the player.
        if (entity.IsControlled && entity.EID != Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid())
        {
            var logEntry = _transposerLogManager.GetLogEntryById(string.IsNullOrEmpty(entity.SharedId) ? entity.Id : entity.SharedId);
            if (tld?.researchData?.goals is not null)
            {
                var goalsToLookUp = tld.researchData.goals.FindAll(x => x.mainReward.rewardType == ResearchGoalRewardData.RewardType.SKILL);
                // The initial unlock counts as a skill goal when its reward is a skill, so it is
                // looked up like the others.
                if (tld.initialUnlock.mainReward.rewardType == ResearchGoalRewardData.RewardType.SKILL) goalsToLookUp.Add(tld.initialUnlock);

                if (!goalsToLookUp.NullOrEmpty())
                {
                    var sortedAbilitiesToDisplay = new List<ResearchGoalRewardData>();

                    // Display order is researched skills sorted by alignment, then the researched
                    // on-death skill last among known ones. The count of these marks which slots
                    // are unlocked.
                    sortedAbilitiesToDisplay.AddRange(logEntry.ResearchedAbilities.Where(x => x.rewardType == ResearchGoalRewardData.RewardType.SKILL && entity.OnDeathSkillId != x.rewardContent).OrderBy(x => _gameDataDb.GetSkillInstance(x.rewardContent).GetSkillAlignment()));
                    sortedAbilitiesToDisplay.AddRange(logEntry.ResearchedAbilities.Where(x => x.rewardType == ResearchGoalRewardData.RewardType.SKILL && entity.OnDeathSkillId == x.rewardContent));

                    var knownAbilitiesCount = sortedAbilitiesToDisplay.Count;

                    // Unresearched skill goals follow, skipping any whose skill already appears in
                    // the researched set, so no skill is listed twice.
                    sortedAbilitiesToDisplay.AddRange(goalsToLookUp.Where(goalData => sortedAbilitiesToDisplay.Find(x => x.rewardContent == goalData.mainReward.rewardContent) == null).Select(goalData => goalData.mainReward));

                    int abilityItemsIndex = 0;
                    foreach (ResearchGoalRewardData abilityResearched in sortedAbilitiesToDisplay)
                    {
                        // Entries past the number of slots are dropped.
                        if (entity.IsControlled && abilityItemsIndex < _abilityItems.Count)
                        {
                            if (abilityResearched.rewardType == ResearchGoalRewardData.RewardType.SKILL)
                            {
                                TranspositionActor tE = (TranspositionActor)entity;
                                // The on-death skill, or one the actor doesn't carry, comes from a
                                // fresh data base instance; otherwise the actor's own skill object
                                // is used, with its current values.
                                Skill ab = (tE.OnDeathSkillId == abilityResearched.rewardContent || tE.GetSkills().Find(x => x.Id == abilityResearched.rewardContent) == null) ? _gameDataDb.GetSkillInstance(abilityResearched.rewardContent) : tE.GetSkill(abilityResearched.rewardContent);

                                Sprite abilityIcon;
                                EffectAlignment tagEffectAlignment = ab.GetSkillAlignment();
                                // The on-death skill takes its own icon before alignment is
                                // checked; then offense, defense, and any other alignment as
                                // mixed.
                                if (tE.OnDeathSkillId == abilityResearched.rewardContent)
                                {
                                    abilityIcon = _uiGraphicsSo.OnDeathSkillAlignmentSprite;
                                    _ = _uiGraphicsSo.labelGrey;
                                }
                                else if (tagEffectAlignment == EffectAlignment.Offense)
                                {
                                    abilityIcon = _uiGraphicsSo.OffensiveSkillAlignmentSprite;
                                    _ = _uiGraphicsSo.highlightPink;
                                }
                                else if (tagEffectAlignment == EffectAlignment.Defense)
                                {
                                    abilityIcon = _uiGraphicsSo.DefensiveSkillAlignmentSprite;
                                    _ = _uiGraphicsSo.positiveGreen;
                                }
                                else
                                {
                                    abilityIcon = _uiGraphicsSo.MixedSkillAlignmentSprite;
                                    _ = _uiGraphicsSo.neutralYellow;
                                }

                                // A skill that spends all instants shows a cost of 0. The final
                                // flag is true only for slots within the known count, which marks
                                // them unlocked.
                                _abilityItems[abilityItemsIndex].SetAbility(abilityIcon, ab.DoesSpendAllInstants ? 0 : ab.InstantCost, ab.Cooldown, ab.CastingDelay, ab.Name, abilityItemsIndex < knownAbilitiesCount);
                                _abilityItemsText[abilityItemsIndex].text = ab.Description;
                            }
                            else if (abilityResearched.rewardType == ResearchGoalRewardData.RewardType.PASSIVE_EFFECT)
                            {
                                // Passive effects have no cost, cooldown or delay, so zeros are
                                // passed; their text comes from a localization key built from the
                                // method name.
                                Effect ef = _gameDataDb.GetEffectInstance(abilityResearched.rewardContent);

                                Sprite efIcon = _iconsSo.GetEffectIcon(ef.MethodName);

                                Color efBorderColor = _uiGraphicsSo.GetEffectAlignmentColor(ef.EffectAlignment);

                                _abilityItems[abilityItemsIndex].SetAbility(efIcon, 0, 0, 0, ef.Name, abilityItemsIndex < knownAbilitiesCount);
                                _abilityItemsText[abilityItemsIndex].text = Singleton<LocUtility>.Instance.GetLocStringText("effectDesc_" + ef.MethodName);
                            }
                            _abilityItems[abilityItemsIndex].gameObject.SetActive(true);
                            abilityItemsIndex++;
                        }
                    }
                }
            }
        }

        // Camera control stays locked until Hide calls RecoverFreeControl.
        _cameraMovementManager.LockControl();
        gameObject.SetActive(true);
    }


    /// <summary>
    /// childIndex counts children of the abilities container. Indices 0 and 2 map to slots 0 and 1,
    /// e.g. childIndex 4 maps to slot 2. The description row is taken to be the next child,
    /// childIndex + 1.
    /// </summary>
    public void ToggleEntityAbilityDescription(int childIndex)
    {
        int idx = childIndex == 0 ? childIndex : childIndex / 2;
        // Locked slots, those beyond the known abilities, never open a description.
        if (!_abilityItems[idx].Unlocked) return;

        // The new state is the opposite of the row's current own active state, and the slot's
        // dropdown is set to match.
        bool isActive = !_abilitiesContainer.GetChild(childIndex + 1).gameObject.activeSelf;

        _abilitiesContainer.GetChild(childIndex + 1).gameObject.SetActive(isActive);
        _abilityItems[idx].ToggleDropdown(isActive);
    }

    /// <summary>
    /// Reverses Display: clears the visible flag, restores camera control, closes any effect
    /// tooltip, and destroys every effect slot Display created.
    /// </summary>
    public void Hide()
    {
        IsUp = false;
        _cameraMovementManager.RecoverFreeControl();
        _effectTooltipWidget.ToggleTooltip(false);
        foreach (PersistentEffect thisEffect in _persistentEffects)
            Destroy(thisEffect.rectTransform.gameObject);
        // Clearing after destroying keeps destroyed slots out of the list when it is next used.
        _persistentEffects.Clear();
        gameObject.SetActive(false);
    }
}
