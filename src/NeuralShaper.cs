/*
 * Builds crafted skills from synapses in the character's inventory and keeps the synapse and skill
 * inventories consistent with them. ShapeSkill checks one form, one or more effects and one
 * efficiency synapse. It adjusts cloned effects for awareness, power, stacking and summon scaling,
 * fills a new SkillData, runs affix passes, and derives cooldown, discipline cost and range from
 * character attributes. It returns either a single blocking error or the skill with non-blocking
 * warnings and stat deltas. ReshapeSkill and ShapeAugmentedSkill rebuild a stored skill through
 * ShapeSkill from its recorded synapse item ids, and the destruction methods remove skills and
 * clear the used flag and composing-skill fields on their synapses. The constructor builds
 * per-type template lists with owned counts, which UpdateSynapses refreshes together with the
 * per-type inventory lists.
 */
using System;
using System.Collections.Generic;
using Mitevel.Transposition;
using UnityEngine;
using Mitevel.Patterns;
using System.Linq;
using Mitevel.Collections;

/// <summary>
/// Every method reads the character's synapse and skill inventories through GameState, so results
/// depend on that state at call time rather than on anything cached here, apart from the template
/// lists.
/// </summary>
public class NeuralShaper
{
    /// <summary>
    /// Nerf affix id prefixes: ShapeSkill appends the number of same-method effects, so a skill
    /// with three instant damage effects looks up InstantDamageScaleNerf_3 and applies it to each
    /// of the three.
    /// </summary>
    private const string INSTANT_DAMAGE_NERF_AFFIX_ID = "InstantDamageScaleNerf_";
    private const string INSTANT_LIFESTEAL_NERF_AFFIX_ID = "InstantLifestealScaleNerf_";
    private const string BLOOD_BURST_NERF_AFFIX_ID = "BloodBurstScaleNerf_";
    private const string SHIELD_BASH_NERF_AFFIX_ID = "ShieldBashScaleNerf_";
    private const string DOT_NERF_AFFIX_ID = "DotDamageScaleNerf_";

    public GameState GameState { get; private set; }

    /// <summary>
    /// Applies affixes to synapses and skills during shaping; _procGenSo is only passed through to
    /// it.
    /// </summary>
    private AffixInterpreter _affixInterpreter;

    private GameDataDatabase _gameDataDb;

    private ProceduralGenerationScriptableObject _procGenSo;
    /// <summary>
    /// Owned synapse items split by type, rebuilt by UpdateSynapses; the constructor does not set
    /// them, so they stay null until UpdateSynapses first runs.
    /// </summary>
    public List<SynapseItem> FormSynapses { get; private set; }
    public List<SynapseItem> EffectSynapses { get; private set; }
    public List<SynapseItem> EfficiencySynapses { get; private set; }

    /// <summary>
    /// One item per synapse definition in the database, with Count set to how many inventory items
    /// share its Id; owned entries sort before unowned ones, and each group is sorted by name.
    /// </summary>
    public List<SynapseItem> FormSynapsesTemplates { get; private set; }
    public List<SynapseItem> EffectSynapsesTemplates { get; private set; }
    public List<SynapseItem> EfficiencySynapsesTemplates { get; private set; }

    /// <summary>
    /// Every SynapseTags enum value, filled once in the constructor; string concatenation turns
    /// each value into its name to build per-tag attribute names such as "Duration mod w tag " plus
    /// the tag.
    /// </summary>
    private List<ItemAffix.SynapseTags> _allSynapseTags;


    /// <summary>
    /// Call after the synapse inventory changes; it depends on the template lists the constructor
    /// created and rewrites both the per-type views and the template counts.
    /// </summary>
    public void UpdateSynapses()
    {
        FormSynapses = GameState.characterState.synapseInventory.ItemList
            .Where(synapseItem => synapseItem.StoredData.Type == SynapseType.FORM).ToList();

        EffectSynapses = GameState.characterState.synapseInventory.ItemList
            .Where(synapseItem => synapseItem.StoredData.Type == SynapseType.EFFECT).ToList();

        EfficiencySynapses = GameState.characterState.synapseInventory.ItemList
            .Where(synapseItem => synapseItem.StoredData.Type == SynapseType.EFFICIENCY).ToList();

        // Each template's count comes from a full scan of the inventory, so the cost grows with
        // the number of templates times the number of items.
        foreach (var item in FormSynapsesTemplates)
        {
            item.Count = GameState.characterState.synapseInventory.ItemList
                .Count(x => x.StoredData.Id == item.StoredData.Id);
        }
        
        foreach (var item in EffectSynapsesTemplates)
        {
            item.Count = GameState.characterState.synapseInventory.ItemList
                .Count(x => x.StoredData.Id == item.StoredData.Id);
        }
        
        foreach (var item in EfficiencySynapsesTemplates)
        {
            item.Count = GameState.characterState.synapseInventory.ItemList
                .Count(x => x.StoredData.Id == item.StoredData.Id);
        }

        // OrderBy is stable, so the second key (Count == 0, where false sorts first) puts owned
        // templates ahead of unowned ones and keeps the name order inside each group.
        FormSynapsesTemplates = FormSynapsesTemplates.OrderBy(x => x.StoredData.Name).OrderBy(x => x.Count == 0).ToList();
        EffectSynapsesTemplates =
            EffectSynapsesTemplates.OrderBy(x => x.StoredData.Name).OrderBy(x => x.Count == 0).ToList();
        EfficiencySynapsesTemplates =
            EfficiencySynapsesTemplates.OrderBy(x => x.StoredData.Name).OrderBy(x => x.Count == 0).ToList();
    }

    /// <summary>
    /// Scales every value range of every tier of a nerf affix by the "Reduce stacking effect power
    /// reduction" attribute read as a percentage, and caps each bound at 100. With the attribute at
    /// 50, a range of 20–30 becomes 10–15; at 100 the factor is 1 and the loop is skipped. The
    /// affix object passed in is rewritten in place, and a null affix is ignored.
    /// </summary>
    private void ReducePowerReduction(ItemAffix affix)
    {
        var powerReductionModifier =
            GameState.characterState.characterData.ActualEntity.GetAttribute("Reduce stacking effect power reduction").CurrentValue *
            0.01f;

        if (affix != null && powerReductionModifier != 1f)
        {
            foreach (var tier in affix.affixTiers)
            {
                for (int i = 0; i < tier.valueRanges.Count; i++)
                {
                    // Mathf.RoundToInt rounds halves to the even integer, so 0.5 × 25 = 12.5
                    // becomes 12; rounding happens before the cap of 100.
                    tier.valueRanges[i] = new Range(Mathf.Min(Mathf.RoundToInt(tier.valueRanges[i].min * powerReductionModifier), 100),
                        Mathf.Min(Mathf.RoundToInt(tier.valueRanges[i].max * powerReductionModifier), 100));
                }
            }
        }
    }


    /// <summary>
    /// As soon as a blocking rule fails, the result holds exactly one error warning. Otherwise it
    /// holds the new SkillData, any non-blocking warnings, and the differences in cooldown, instant
    /// cost, range and discipline cost from baseline values. awarenessCost selects awareness boost
    /// affixes and is stored on the skill.
    /// </summary>
    public NeuralShapingResult ShapeSkill(Synapse formSynapse, List<Synapse> effectSynapses, Synapse efficiencySynapse, int awarenessCost, int dismantledSkillDiscDiscount)
    {
        var actor = GameState.characterState.characterData.ActualEntity;

        // Rejects missing synapses, an empty effect list, or more effects than the form's slots
        // plus the "Effect slot count mod" attribute; a form with 2 slots and a mod of 1 accepts
        // up to 3 effects.
        if (formSynapse == null || effectSynapses == null || effectSynapses.Count == 0 ||
            effectSynapses.Count > formSynapse.EffectSlotNumber + actor.GetAttribute("Effect slot count mod").CurrentValue ||
            efficiencySynapse == null)
        {
            return new NeuralShapingResult(
                new List<NeuralShapingWarning>() { new (true, NeuralShapingWarning.Type.ERROR_SYNAPSE_NUMBER) });
        }

        // Form and efficiency tags are merged here and effect tags are added in the loop; the
        // union later selects the per-tag discipline cost and range attributes.
        ItemAffix.SynapseTags resultingSkillSynapseTags = formSynapse.SynapseTags | efficiencySynapse.SynapseTags;


        // Bitwise union of every effect's alignment. It equals Offense or Defense only when the
        // effects OR to exactly that value; any other value, including 0, takes the mixed branches
        // below.
        EffectAlignment resultingEffectAlignment = 0;

        // These four methods may repeat within one skill; their counts pick the nerf affix id and,
        // when above 1, trigger the multiple damage nerf warning.
        int instantDamageCount = 0;
        int instantLifestealCount = 0;
        int bloodBurstEffectCount = 0;
        int shieldBashEffectCount = 0;

        // Per-method counts of affliction effects, filled only when the "Same skill affliction
        // stack" attribute is positive; when it is 0, a repeated affliction falls through to the
        // duplicate check and is rejected.
        Dictionary<string, int> afflictionCountMethodName = new Dictionary<string, int>();

        foreach (var effectSynapse in effectSynapses)
        {
            if (effectSynapse.Effect.MethodName == "Instant damage")
            {
                instantDamageCount++;
            }
            else if (effectSynapse.Effect.MethodName == "Instant lifesteal")
            {
                instantLifestealCount++;
            }
            else if (effectSynapse.Effect.MethodName == "Blood burst")
            {
                bloodBurstEffectCount++;
            }
            else if (effectSynapse.Effect.MethodName == "Shield bash")
            {
                shieldBashEffectCount++;
            }
            else if (actor.GetAttribute("Same skill affliction stack").CurrentValue > 0 &&
                     Effect.IsAffliction(effectSynapse.Effect.MethodName))
            {
                if (!afflictionCountMethodName.ContainsKey(effectSynapse.Effect.MethodName))
                {
                    afflictionCountMethodName.Add(effectSynapse.Effect.MethodName, 0);
                }

                afflictionCountMethodName[effectSynapse.Effect.MethodName]++;
            }
            else if (effectSynapses.Find(x => x != effectSynapse && x.Effect.MethodName == effectSynapse.Effect.MethodName) != null)
            {
                // Any other method that appears twice ends shaping at once; the check fires on the
                // first of the pair, before its tags or alignment are merged.
                return new NeuralShapingResult(
                    new List<NeuralShapingWarning>() { new (true, NeuralShapingWarning.Type.ERROR_MULTIPLE_IDENTICAL_EFFECTS) });
            }

            resultingSkillSynapseTags |= effectSynapse.SynapseTags;
            resultingEffectAlignment |= effectSynapse.Effect.EffectAlignment;
        }

        SkillData newSkill = new SkillData();
        newSkill.isCrafted = true;
        newSkill.Id = Guid.NewGuid().ToString();
        // GenerateSkillName needs at least one effect, which the slot check above guarantees.
        newSkill.name = GenerateSkillName(formSynapse, effectSynapses, efficiencySynapse);
        newSkill.description = "";
        newSkill.range = formSynapse.Range;
        newSkill.areaOfEffect = formSynapse.AoE.Id;
        newSkill.doesRequireUnobstructed = formSynapse.DoesRequireUnobstructed;
        newSkill.doesAoeFollowOrientation = formSynapse.DoesFollowAoeOrientation;
        newSkill.aoeTargetingType = formSynapse.FormSynapseType;

        newSkill.requiresLineOfSight = true;

        // The Attack animation is used only when the merged alignment is exactly Offense; any
        // other alignment casts.
        newSkill.skillAnimation = resultingEffectAlignment ==  EffectAlignment.Offense ? Skill.SkillAnim.Attack : Skill.SkillAnim.Cast;
        newSkill.effectData = new List<SkillDataSerializableEffect>();
        // Minimum cooldown floor. It starts at -1 so it has no effect unless a Reduce cds effect
        // or a synapse's MinimumCooldownIfNoAwareness raises it.
        int reduceCdSkillCharacteristic = -1;

        // A form with a summoned entity id turns the skill into a summon; the variant suffix
        // follows the merged alignment, so an all-defense skill looks up the id plus "_defense".
        bool generatesSummoning = !string.IsNullOrEmpty(formSynapse.SummonedEntityId);
        bool delayedSummon = false;

        if (generatesSummoning)
        {
            string summonVariant = resultingEffectAlignment switch
            {
                EffectAlignment.Defense => "_defense",
                EffectAlignment.Offense => "_offense",
                _ => "_mixed"
            };

            // Impulse forms take the delay from the summon's on-death skill; other forms take it
            // from the summoned actor's first skill whose AI goal is not STOCKPILE.
            if ((formSynapse.SynapseTags & ItemAffix.SynapseTags.SummonImpulse) != 0)
            {
                TranspositionEntity summon = _gameDataDb.GetEntityInstance(formSynapse.SummonedEntityId + summonVariant);

                Skill deathSkill = _gameDataDb.GetSkillInstance(summon.OnDeathSkillId);
                // A missing death skill is logged and the summon is treated as not delayed.
                if (deathSkill == null)
                {
                    WLog.LogError("Couldn't find proper impulse death skill to form preview for synapse " + formSynapse.Name,
                        WLog.LogLevel.fundamental);
                }
                else
                {
                    delayedSummon = deathSkill.CastingDelay > 0;
                }
            }
            else
            {
                delayedSummon = _gameDataDb.GetActorInstance(formSynapse.SummonedEntityId + summonVariant).GetSkills()
                    .Find(x => x.SkillAIInformation.SkillAiGoal != AIGoal.STOCKPILE).CastingDelay > 0;
            }
        }

        // Summons need an empty center tile; other skills start from ANY and may be narrowed in
        // the loop below.
        SkillTargetType requiredCenterTargetTyping = generatesSummoning ? SkillTargetType.EMPTY_TILE : SkillTargetType.ANY;

        int nbMovements = 0;
        int nbAtractions = 0;
        // The form's own summon counts as one, so any effect tagged SummonEffect brings the total
        // to 2 and is checked against the summon rules later.
        int nbSummoning = generatesSummoning ? 1 : 0;

        bool isPositionSwap = false;
        EffectTargetType mergedEffectSynapseTarget = 0;

        // All later per-effect adjustments, the discipline cost and the affix passes operate on
        // this restored list; the duplicate check above, the skill name and the All in / Restore
        // AP check read the passed-in list.
        var clonedEffectSynapses = effectSynapses
            .Select(effectSynapse => effectSynapse.Clone().RestoreSavedData(_gameDataDb, _affixInterpreter)).ToList();

        foreach (var effectSynapse in clonedEffectSynapses)
        {
            // An awareness cost of N applies the effect's boost affix at index N-1 when the list
            // has at least N entries; an awareness cost of 2 uses entry 1, and an empty entry
            // skips the step.
            if (awarenessCost > 0 && effectSynapse.AwarenessBoostAffixes != null &&
                effectSynapse.AwarenessBoostAffixes.Count >= awarenessCost)
            {
                var name = effectSynapse.AwarenessBoostAffixes[awarenessCost - 1];

                if (!string.IsNullOrEmpty(name))
                {
                    var affix = _gameDataDb.GetAffixInstance(name);
                    _affixInterpreter.InterpretSynapseAffixOnGeneration(effectSynapse, affix, Tier.T0, true, _procGenSo);
                }
            }

            // Efficiency multipliers above 1 pin the effect's power boost affix to a fixed
            // percentage. A multiplier of 1.5 gives 150; with "Efficiency power mult" at 50 only
            // the bonus part is scaled, giving 100 + round(50 × 0.5) = 125. A missing attribute
            // counts as 100.
            if (efficiencySynapse.EffectPowerMultiplier > 1 && !string.IsNullOrEmpty(effectSynapse.EffectPowerBoostAffix))
            {
                var affix = _gameDataDb.GetAffixInstance(effectSynapse.EffectPowerBoostAffix);

                int powerBoost = Mathf.RoundToInt(efficiencySynapse.EffectPowerMultiplier * 100);

                int efficiencyPowerMult =
                    (int)(actor.TryGetAttribute("Efficiency power mult")?.CurrentValue ?? 100);

                if (efficiencyPowerMult != 100)
                {
                    powerBoost = 100 +
                                 Mathf.RoundToInt((powerBoost - 100) * efficiencyPowerMult * 0.01f);
                }

                var range = new Range(powerBoost, powerBoost);

                // The first value range of tier 0, and the second if present, are both set to the
                // same single value, so the affix applies exactly powerBoost.
                affix.affixTiers[0].valueRanges[0] = range;

                if (affix.affixTiers[0].valueRanges.Count > 1)
                {
                    affix.affixTiers[0].valueRanges[1] = range;
                }

                _affixInterpreter.InterpretSynapseAffixOnGeneration(effectSynapse, affix, Tier.T0, true, _procGenSo);
            }

            // Each repeated stacking method gets the nerf affix that matches its total count,
            // softened by ReducePowerReduction. A count of 1 skips this step, and nothing is
            // applied when the lookup yields null.
            if (effectSynapse.Effect.MethodName == "Instant damage" && instantDamageCount > 1)
            {
                var affix = _gameDataDb.GetAffixInstance(INSTANT_DAMAGE_NERF_AFFIX_ID + instantDamageCount);

                ReducePowerReduction(affix);

                if (affix != null)
                {
                    _affixInterpreter.InterpretSynapseAffixOnGeneration(effectSynapse, affix, Tier.T0, false, _procGenSo);
                }


            }
            else if (effectSynapse.Effect.MethodName == "Instant lifesteal" && instantLifestealCount > 1)
            {
                var affix = _gameDataDb.GetAffixInstance(INSTANT_LIFESTEAL_NERF_AFFIX_ID + instantLifestealCount);


                ReducePowerReduction(affix);

                if (affix != null)
                {
                    _affixInterpreter.InterpretSynapseAffixOnGeneration(effectSynapse, affix, Tier.T0, false, _procGenSo);
                }

            }
            else if (effectSynapse.Effect.MethodName == "Blood burst" && bloodBurstEffectCount > 1)
            {
                var affix = _gameDataDb.GetAffixInstance(BLOOD_BURST_NERF_AFFIX_ID + bloodBurstEffectCount);


                ReducePowerReduction(affix);

                if (affix != null)
                {
                    _affixInterpreter.InterpretSynapseAffixOnGeneration(effectSynapse, affix, Tier.T0, false, _procGenSo);
                }

            }
            else if (effectSynapse.Effect.MethodName == "Shield bash" && shieldBashEffectCount > 1)
            {
                var affix = _gameDataDb.GetAffixInstance(SHIELD_BASH_NERF_AFFIX_ID + shieldBashEffectCount);


                ReducePowerReduction(affix);

                if (affix != null)
                {
                    _affixInterpreter.InterpretSynapseAffixOnGeneration(effectSynapse, affix, Tier.T0, false, _procGenSo);
                }

            }
            else if (afflictionCountMethodName.ContainsKey(effectSynapse.Effect.MethodName) &&
                     afflictionCountMethodName[effectSynapse.Effect.MethodName] > 1)
            {
                // Affliction entries exist only when stacking was allowed above; the id uses that
                // method's own count, so two copies of one affliction look up
                // DotDamageScaleNerf_2.
                var affix = _gameDataDb.GetAffixInstance(DOT_NERF_AFFIX_ID +
                                                         afflictionCountMethodName[effectSynapse.Effect.MethodName]);
                    

                ReducePowerReduction(affix);

                if (affix != null)
                {
                    _affixInterpreter.InterpretSynapseAffixOnGeneration(effectSynapse, affix, Tier.T0, false, _procGenSo);
                }
            }

            // For summons, every modifier tied to one of the effect's tags is scaled by the
            // instant summon multiplier (1 for impulse forms) and, for delayed summons, scaled
            // again by the delayed multiplier. With the attributes at 120 and 80, a modifier is
            // multiplied by 1.2 and then by 0.8, a net 0.96.
            if (generatesSummoning)
            {
                // weirdList holds every SynapseTags value; only values that share a bit with this
                // effect's tags are kept.
                var weirdList = Enum.GetValues(typeof(ItemAffix.SynapseTags)) as ItemAffix.SynapseTags[];

                var applicableSynapseTags = weirdList.Where(x =>
                    (effectSynapse.SynapseTags & x) != 0).ToArray();

                float summonPowerMult =
                    formSynapse.SynapseTags.HasFlag(ItemAffix.SynapseTags.SummonImpulse) ? 1f : ((actor
                        .TryGetAttribute("Instant summon power mult")?.CurrentValue ?? 100) * 0.01f);
                
                float delayedSummonPowerMult = delayedSummon ? ((actor.TryGetAttribute("Delayed summon power mult")
                    ?.CurrentValue ?? 100) * 0.01f) : 1f;

                foreach (var synapseTag in applicableSynapseTags)
                {
                    // Tags with no modifier mapping return an empty list and are skipped.
                    var indexes = GetModifierIndexesPerEffectType(synapseTag);

                    if (!CollectionsUtility.NullOrEmpty(indexes))
                    {
                        foreach (var id in indexes)
                        {
                            var mod = effectSynapse.Effect.GetModifier(id);
                            if (mod != null)
                            {
                                if(mod.ModifiedAttribute == "Dmg type") continue; // Dmg type effect modifiers need to be treated separately

                                effectSynapse.Effect.MultiplyModifierBy(summonPowerMult,
                                    id);

                                if (delayedSummonPowerMult != 1f)
                                {
                                    effectSynapse.Effect.MultiplyModifierBy(delayedSummonPowerMult,
                                        id);
                                }
                            }
                        }
                    }
                }
            }

            // The serialized effect starts from the clone's name and target type; only values
            // changed on the clone are recorded onto it below.
            var effectToAdd = new SkillDataSerializableEffect(effectSynapse.Effect.Name, effectSynapse.EffectSynapseTargetType);

            // Duration bonuses apply only to timed effects. Each of the effect's tags that has a
            // "Duration mod w tag" attribute adds its value and marks the skill as
            // talent-modified.
            if (effectSynapse.Effect.Duration > 0)
            {
                foreach (ItemAffix.SynapseTags synapseTag in _allSynapseTags)
                {
                    if ((effectSynapse.SynapseTags & synapseTag) != 0)
                    {
                        var durationModAttribute = actor.TryGetAttribute("Duration mod w tag " + synapseTag);
                        if (durationModAttribute != null)
                        {
                            effectSynapse.Effect.IncreaseDurationBy((int)durationModAttribute.CurrentValue);

                            newSkill.talentTreeModified = true;
                        }
                    }
                }

                effectToAdd.modifiedDuration = effectSynapse.Effect.Duration;
            }

            // A null attribute set becomes an empty dictionary, so effectAttributes is never null.
            var attributesMod = effectSynapse.Effect.EffectApplicationAttributes?.GetAttributes();
            if (attributesMod == null)
            {
                attributesMod = new Dictionary<string, int>();
            }

            effectToAdd.effectAttributes = attributesMod;
            effectToAdd.modifiedModifiers = new List<SerializableModifiedEffectMod>();

            // Bucket numbers 0–3 record which modifier array a change came from: on application,
            // duration, on ending, on tick.
            AddChangedEffectModifierData(effectToAdd.modifiedModifiers, effectSynapse.Effect.OnApplicationModifiers, 0);
            AddChangedEffectModifierData(effectToAdd.modifiedModifiers, effectSynapse.Effect.DurationModifiers, 1);
            AddChangedEffectModifierData(effectToAdd.modifiedModifiers, effectSynapse.Effect.OnEndingModifiers, 2);
            AddChangedEffectModifierData(effectToAdd.modifiedModifiers, effectSynapse.Effect.OnTickModifiers, 3);

            newSkill.effectData.Add(effectToAdd.Clone());

            // Union of all effect target types; for single-target forms it later decides the
            // center target type.
            mergedEffectSynapseTarget |= effectSynapse.EffectSynapseTargetType;

            // Only the first qualifying effect can narrow the center type, because both branches
            // require it to still be ANY.
            if (requiredCenterTargetTyping == SkillTargetType.ANY &&
                (effectSynapse.Effect.MethodName == "Teleport" || effectSynapse.Effect.MethodName == "Dash" ||
                 effectSynapse.Effect.MethodName == "Summoning"))
            {
                requiredCenterTargetTyping = SkillTargetType.EMPTY_TILE; // We do this so a minimum of range is required
            }
            else if (requiredCenterTargetTyping == SkillTargetType.ANY &&
                     (effectSynapse.Effect.MethodName == "Position swap" || effectSynapse.Effect.MethodName == "Push pull"))
            {
                if (effectSynapse.Effect.MethodName == "Position swap")
                {
                    isPositionSwap = true;
                }

                // A swap or push/pull on a single-target form needs a unit at the center, either
                // ally or foe; on an AoE form the type stays ANY.
                if (!formSynapse.AoE.IsAoe)
                {
                    requiredCenterTargetTyping = SkillTargetType.ALLY | SkillTargetType.FOE;
                }
            }

            // A Reduce cds effect raises the cooldown floor to at least 3.
            if (effectSynapse.Effect.MethodName == "Reduce cds" && reduceCdSkillCharacteristic < 3)
            {
                reduceCdSkillCharacteristic = 3;
            }

            // These counts feed the blocking checks after the loop: more than one movement, a
            // movement together with a summon, and more than one push/pull.
            if ((effectSynapse.SynapseTags & ItemAffix.SynapseTags.Movement) != 0)
            {
                nbMovements++;
            }

            if (effectSynapse.Effect.MethodName == "Push pull")
            {
                nbAtractions++;
            }

            if ((effectSynapse.SynapseTags & ItemAffix.SynapseTags.SummonEffect) != 0)
            {
                nbSummoning++;
            }

            // Icon tags are the union over all effects.
            newSkill.iconTags |= effectSynapse.SkillIconTags;
        }

        // Single-target forms with no special case get the center type derived from the merged
        // effect targets; AoE forms keep ANY.
        if (requiredCenterTargetTyping == SkillTargetType.ANY && !formSynapse.AoE.IsAoe)
        {
            requiredCenterTargetTyping =
                DescriptionParser.GetSkillTargetTypeFromEffectTargetType(mergedEffectSynapseTarget);
        }

        // The error checks run in this order, and only the first one that fails is reported.
        if (isPositionSwap && formSynapse.AoE.IsAoe)
        {
            return new NeuralShapingResult(new List<NeuralShapingWarning>()
                { new(true, NeuralShapingWarning.Type.ERROR_POSITION_SWAP_AOE) });
        }

        if (nbMovements > 1)
        {
            return new NeuralShapingResult(
                new List<NeuralShapingWarning>() { new(true, NeuralShapingWarning.Type.ERROR_MULTIPLE_MOVEMENT_TAGS) });
        }

        if (nbMovements > 0 && nbSummoning > 0)
        {
            return new NeuralShapingResult(
                new List<NeuralShapingWarning>() { new(true, NeuralShapingWarning.Type.ERROR_SUMMON_MOVEMENT) });
        }

        if (nbAtractions > 1)
        {
            return new NeuralShapingResult(
                new List<NeuralShapingWarning>() { new(true, NeuralShapingWarning.Type.ERROR_PUSH_AND_PULL) });
        }

        // Summon forms may also carry effect summons only when tagged SummonImpulse; nbSummoning
        // above 1 means an effect added one.
        if (generatesSummoning && nbSummoning > 1 && (formSynapse.SynapseTags & ItemAffix.SynapseTags.SummonImpulse) == 0)
        {
            return new NeuralShapingResult(
                new List<NeuralShapingWarning>() { new(true, NeuralShapingWarning.Type.ERROR_SUMMON_SUMMON) });
        }

        if (nbSummoning > 0)
        {
            // All in and Restore AP are refused together with any summon, whether it comes from
            // the form or from an effect.
            if (effectSynapses.Find(x => x.Effect.MethodName == "All in" || x.Effect.MethodName == "Restore AP") !=
                null)
            {
                return new NeuralShapingResult(new List<NeuralShapingWarning>()
                    { new(true, NeuralShapingWarning.Type.ERROR_SUMMON_INCOMPATIBLE_EFFECT) });
            }
        }

        newSkill.SpecialCaseEffectReorder(_gameDataDb);
        newSkill.requiredCenterTargetType = requiredCenterTargetTyping;
        newSkill.skillAnimation = resultingEffectAlignment ==  EffectAlignment.Offense ? Skill.SkillAnim.Attack : Skill.SkillAnim.Cast;
        newSkill.castingDelay = 0;
        newSkill.doesRetargetOnCast = false;
        newSkill.doesSpendAllInstants = false;
        newSkill.skillAIInformationData = new SkillAIInformationData { };

        // Costs and cooldown start from the efficiency synapse; the discipline cost is computed
        // from the cloned effects after the awareness and power affixes.
        newSkill.instantCost = efficiencySynapse.InstantCost;
        newSkill.cooldown = efficiencySynapse.Cooldown;
        newSkill.awarenessCost = awarenessCost;
        newSkill.maxHpCost = efficiencySynapse.MaxHpCost;
        newSkill.instabilityCost = efficiencySynapse.InstabilityCost;
        newSkill.disciplineCost = CalculateDisciplineCost(formSynapse, clonedEffectSynapses, efficiencySynapse, awarenessCost);


        // Baselines for the returned deltas. Cooldown and instant cost come from the database
        // instance of the efficiency synapse, and range and discipline cost from the values just
        // set, so affix and attribute changes made after this point show up as differences.
        var efficiencyOriginalSynapse = _gameDataDb.GetSynapseInstance(efficiencySynapse.Id);
        var originalCooldown = efficiencyOriginalSynapse.Cooldown;
        var originalIc = efficiencyOriginalSynapse.InstantCost;
        var originalRange = newSkill.range;
        var originalDisc = newSkill.disciplineCost;

        // Affix passes run over the effects first, then the form, then the efficiency synapse,
        // each seeing the whole cloned effect list; later passes see skill values already changed
        // by earlier ones.
        foreach (var synapse in clonedEffectSynapses)
        {
            if (synapse.AffixData != null)
            {
                _affixInterpreter.InterpretSynapseAffixOnNeuralShaping(newSkill, synapse, formSynapse, efficiencySynapse,
                    clonedEffectSynapses);
            }
        }

        if (formSynapse.AffixData != null)
        {
            _affixInterpreter.InterpretSynapseAffixOnNeuralShaping(newSkill, formSynapse, formSynapse, efficiencySynapse,
                clonedEffectSynapses);
        }

        if (efficiencySynapse.AffixData != null)
        {
            _affixInterpreter.InterpretSynapseAffixOnNeuralShaping(newSkill, efficiencySynapse, formSynapse, efficiencySynapse,
                clonedEffectSynapses);
        }

        var fullSynapseList = new List<Synapse>() { formSynapse, efficiencySynapse };
        fullSynapseList.AddRange(clonedEffectSynapses);

        // The floor becomes the largest of its current value and every synapse's
        // MinimumCooldownIfNoAwareness.
        foreach (var synapse in fullSynapseList)
        {
            var cd = synapse.MinimumCooldownIfNoAwareness;
            if (cd > reduceCdSkillCharacteristic)
            {
                reduceCdSkillCharacteristic = cd;
            }
        }

        // Per-tag "Min cd mod w tag" attributes shift the floor. Each term is bounded below by
        // minus that synapse's own minimum, so an attribute MaxValue of -2 on a synapse whose
        // minimum is 1 lowers the floor by only 1.
        foreach (var synapse in fullSynapseList)
        {
            var extraCdBasedOnTags = 0;

            foreach (var synapseTag in _allSynapseTags)
            {
                if ((synapse.SynapseTags & synapseTag) != 0)
                {
                    var cdModAttribute = actor.TryGetAttribute("Min cd mod w tag " + synapseTag);
                    if (cdModAttribute != null)
                    {
                        extraCdBasedOnTags += (int)Mathf.Max(cdModAttribute.MaxValue, -synapse.MinimumCooldownIfNoAwareness);
                    }
                }
            }

            reduceCdSkillCharacteristic += extraCdBasedOnTags;

            if (extraCdBasedOnTags != 0)
            {
                newSkill.talentTreeModified = true;
            }
        }

        // Each effect beyond the first cuts the discipline cost by the attribute's percentage:
        // with the attribute at 10 and three effects the factor is 1 - 0.2 = 0.8, so a cost of 50
        // becomes 40.
        var discCostMultiplierPerExtraSynapse =
            (int)(actor.TryGetAttribute("Disc cost mult per extra effect")?.CurrentValue ?? 0);

        if (discCostMultiplierPerExtraSynapse > 0 && effectSynapses.Count > 1)
        {
            newSkill.disciplineCost =
                Mathf.RoundToInt(newSkill.disciplineCost * (1f - (discCostMultiplierPerExtraSynapse * (effectSynapses.Count - 1) * 0.01f)));
        }

        // For each tag on the merged skill, a discipline cost multiplier other than 100 scales the
        // cost and truncates it (80 turns 47 into 37), and a range attribute adds its value; both
        // mark the skill as talent-modified.
        foreach (var synapseTag in _allSynapseTags)
        {
            if ((resultingSkillSynapseTags & synapseTag) != 0)
            {
                var discCostModAttribute = actor.TryGetAttribute("Disc cost mult w tag " + synapseTag);
                if (discCostModAttribute != null && discCostModAttribute.CurrentValue != 100)
                {
                    newSkill.disciplineCost = (int)(newSkill.disciplineCost * discCostModAttribute.CurrentValue * 0.01f);
                    newSkill.talentTreeModified = true;
                }

                var rangeModAttribute = actor.TryGetAttribute("Range mod w tag " + synapseTag);
                if (rangeModAttribute != null)
                {
                    newSkill.range += (int)rangeModAttribute.CurrentValue;
                    newSkill.talentTreeModified = true;
                }
            }
        }

        // "Min cd reduction" lowers a positive floor by one, so a floor of 1 becomes 0.
        if (reduceCdSkillCharacteristic > 0)
        {
            if ((actor.TryGetAttribute("Min cd reduction")?.CurrentValue ?? 0) > 0)
            {
                reduceCdSkillCharacteristic--;
            }
        }

        // The floor can only raise the cooldown: an efficiency cooldown of 2 with a floor of 4
        // gives 4, and the WARNING_MIN_CD check below then fires because 2 < 4.
        if (reduceCdSkillCharacteristic - newSkill.cooldown > 0)
        {
            newSkill.cooldown = reduceCdSkillCharacteristic;
        }

        // The zero-range checks use the final range, after affixes and tag range attributes.
        if (nbMovements > 0 && newSkill.range == 0)
        {
            return new NeuralShapingResult(new List<NeuralShapingWarning>()
                { new(true, NeuralShapingWarning.Type.ERROR_ZERO_RANGE_MOVEMENT) });
        }

        // A push/pull at range 0 is refused only when the area is 1x1.
        if (nbAtractions > 0 && newSkill.range == 0 && newSkill.areaOfEffect == "1x1")
        {
            return new NeuralShapingResult(new List<NeuralShapingWarning>()
                { new(true, NeuralShapingWarning.Type.ERROR_ZERO_RANGE_PUSH_PULL) });
        }

        if (nbSummoning > 0 && newSkill.range == 0)
        {
            return new NeuralShapingResult(new List<NeuralShapingWarning>()
                { new(true, NeuralShapingWarning.Type.ERROR_ZERO_RANGE_SUMMON) });
        }

        // Summon forms move the shaped effects into custom summon parameters and replace the
        // skill's own effects with a single summon effect on a tile.
        if (!string.IsNullOrEmpty(formSynapse.SummonedEntityId))
        {
            var customParameters = new SkillCustomSummonParameters();
            customParameters.summonDurationOverride = formSynapse.SummonedEntityBaseDuration;
            // newSkill.effectData is assigned a new list further down, so this override keeps the
            // list of shaped effects built above.
            customParameters.summonSkillEffectOverride = newSkill.effectData;

            newSkill.skillCustomSummonParameters = customParameters;

            string summonVariant;
            Condition.eTeam targetTeam;
            SkillTargetType skillTargetType;

            // Unlike the earlier variant switch, this one also sets the team and target type for
            // the summon's command skill.
            switch (resultingEffectAlignment)
            {
                case EffectAlignment.Defense:
                    summonVariant = "_defense";
                    targetTeam = Condition.eTeam.allies;
                    skillTargetType = SkillTargetType.ALLY;
                    break;
                case EffectAlignment.Offense:
                    summonVariant = "_offense";
                    targetTeam = Condition.eTeam.enemies;
                    skillTargetType = SkillTargetType.FOE;
                    break;
                default:
                    summonVariant = "_mixed";
                    targetTeam = Condition.eTeam.allies | Condition.eTeam.enemies;
                    skillTargetType = SkillTargetType.ALLY | SkillTargetType.FOE;
                    break;
            }

            // Impulse summons cost 0 AP for their skill, and every one of their effects may hit
            // allies and foes.
            if ((formSynapse.SynapseTags & ItemAffix.SynapseTags.SummonImpulse) != 0)
            {
                customParameters.summonSkillApCostOverride = 0;

                foreach (var effectData in customParameters.summonSkillEffectOverride)
                {
                    effectData.effectTargetType = EffectTargetType.ALLY | EffectTargetType.FOE;
                }
            }
            else
            {
                var summonActor = _gameDataDb.GetActorInstance(formSynapse.SummonedEntityId + summonVariant);

                // Immobile summons keep their own AI team and target type; mobile ones are
                // redirected by alignment.
                if ((summonActor.Tags & TranspositionEntity.EntityTags.immobile) == 0)
                {
                    customParameters.aiTargetTeamConstraintOverride = targetTeam;

                    customParameters.summonSkillTargetTypeOverride = skillTargetType;
                }

                // The AP cost comes from the same first non-STOCKPILE skill used for the delay
                // check above.
                var commandSkill = summonActor.GetSkills()
                    .Find(x => x.SkillAIInformation.SkillAiGoal != AIGoal.STOCKPILE);
                customParameters.summonSkillApCostOverride = commandSkill.InstantCost;
            }

            customParameters.summonEffectId = "SummonCustom_" + formSynapse.SummonedEntityId + summonVariant;
            customParameters.summonId = formSynapse.SummonedEntityId + summonVariant;

            newSkill.effectData = new List<SkillDataSerializableEffect>();
            var summonEffectData = new SkillDataSerializableEffect(customParameters.summonEffectId, EffectTargetType.TILE);
            summonEffectData.effectAttributes = new Dictionary<string, int>();
            summonEffectData.modifiedModifiers = new List<SerializableModifiedEffectMod>();
            newSkill.effectData.Add(summonEffectData);

            // The summon-specific affix pass on the form runs after the summon effect is in place.
            if (formSynapse.AffixData != null)
            {
                _affixInterpreter.InterpretSummonAffixOnNeuralShaping(newSkill, formSynapse, formSynapse, efficiencySynapse,
                    clonedEffectSynapses);
            }
        }

        // From here on, warnings do not stop shaping, apart from the movement plus push/pull error
        // below; they are returned with the finished skill.
        List<NeuralShapingWarning> warnings = new ();

        Mitevel.Attribute discAttribute = GameState.characterState.characterData.ActualEntity.GetAttribute("Discipline");
        // A cost above the character's maximum Discipline is allowed but flagged.
        if(newSkill.disciplineCost > discAttribute.MaxValue)
        {
            warnings.Add(new NeuralShapingWarning(false, NeuralShapingWarning.Type.WARNING_ABOVE_MAX_DISC));
        }

        if(efficiencySynapse.Cooldown < newSkill.cooldown)
        {
            warnings.Add(new NeuralShapingWarning(false, NeuralShapingWarning.Type.WARNING_MIN_CD));
        }

        // The area is looked up from the skill's final area id.
        var aoeResult = _gameDataDb.GetAoeInstance(newSkill.areaOfEffect);

        // Afflictions are left out of this warning even when they stack.
        if(instantDamageCount > 1 || instantLifestealCount > 1 || bloodBurstEffectCount > 1 || shieldBashEffectCount > 1)
        {
            warnings.Add(new NeuralShapingWarning(false, NeuralShapingWarning.Type.WARNING_MULTIPLE_DAMAGE_NERF));
        }

        // For single-target skills that are not summons, a mismatch is either a movement combined
        // with a foe-only effect (position swap excepted) or range 0 with any effect that can
        // target foes.
        if(!aoeResult.IsAoe && !generatesSummoning)
        {
            bool targetMismatch = false;

            if (newSkill.effectData.Count > 1 && nbMovements == 1 &&
                newSkill.effectData.Find(x => x.effectTargetType == EffectTargetType.FOE) != null && !isPositionSwap)
            {
                targetMismatch = true;
            }
            else if (newSkill.range == 0 &&
                     newSkill.effectData.Find(x => (x.effectTargetType & EffectTargetType.FOE) != 0) != null)
            {
                targetMismatch = true;
            }

            if (targetMismatch)
            {
                warnings.Add(new NeuralShapingWarning(false, NeuralShapingWarning.Type.WARNING_FORM_AND_EFFECT_TARGET_MISMATCH));
            }
            else if (newSkill.effectData.Count <= 1 || nbMovements != 1 || newSkill.effectData.Find(x => x.effectTargetType == EffectTargetType.ALLY || x.effectTargetType == EffectTargetType.SELF) == null)
            {
                // This branch is entered unless there are several effects, exactly one movement
                // and an ally or self effect; since more than one movement was rejected earlier,
                // nbMovements here is 0 or 1.
                if (newSkill.effectData.Count > 1 && nbMovements >= 1 && nbAtractions >= 1)
                {
                    return new NeuralShapingResult(new List<NeuralShapingWarning>()
                        { new(true, NeuralShapingWarning.Type.ERROR_MOVEMENT_AND_PUSH_PULL) });
                }

                // Only the first two effects are compared; a warning is raised when their target
                // types share no bit.
                if (newSkill.effectData.Count > 1 && (newSkill.effectData[0].effectTargetType & newSkill.effectData[1].effectTargetType) == 0)
                {
                    warnings.Add(new NeuralShapingWarning(false, NeuralShapingWarning.Type.WARNING_SINGLE_TARGET_MULTIPLE_TARGET_TYPES));
                }
            }
        }
        else
        {
            // For AoE or summon skills, inline forms with a self effect are flagged as a mismatch,
            // and other forms at range 1 with a lone movement effect get a warning.
            bool isInlineTargeting = newSkill.aoeTargetingType == AoeTargetingType.inline ||
                                     newSkill.aoeTargetingType == AoeTargetingType.tripeInline;

            if (isInlineTargeting && newSkill.effectData.Find(x => x.effectTargetType == EffectTargetType.SELF) != null)
            {
                warnings.Add(new NeuralShapingWarning(false, NeuralShapingWarning.Type.WARNING_FORM_AND_EFFECT_TARGET_MISMATCH));
            }
            else if (!isInlineTargeting && newSkill.range == 1 && newSkill.effectData.Count == 1 && nbMovements == 1)
            {
                warnings.Add(new NeuralShapingWarning(false, NeuralShapingWarning.Type.WARNING_ONE_RANGE_MOVEMENT));
            }
        }

        // Deltas are final value minus baseline; a cooldown raised from 2 to 4 reports +2.
        return new NeuralShapingResult(warnings, newSkill, newSkill.cooldown - originalCooldown, newSkill.instantCost - originalIc, newSkill.range - originalRange, newSkill.disciplineCost - originalDisc);
    }

    /// <summary>
    /// Rebuilds a stored skill from its recorded synapse item ids and marks each synapse as used by
    /// this skill before shaping. Returns null without shaping when the id list is empty or any id
    /// is no longer in the inventory; items handled before the missing id keep the flags already
    /// set.
    /// </summary>
    public NeuralShapingResult ReshapeSkill(SkillItem skillItem, GameDataDatabase gameDataDatabase)
    {
        Synapse formSynapse = null;
        List<Synapse> effectSynapses = new List<Synapse>();
        Synapse efficiencySynapse = null;

        if (CollectionsUtility.NullOrEmpty(skillItem.composingSynapseItemIds))
        {
            return null;
        }

        foreach (string composingSynapseItemId in skillItem.composingSynapseItemIds)
        {
            if (!GameState.characterState.synapseInventory.ItemsPerItemId.ContainsKey(composingSynapseItemId))
            {
                return null;
            }

            var synapseItem = GameState.characterState.synapseInventory.ItemsPerItemId[composingSynapseItemId];

            switch (synapseItem.StoredData.Type)
            {
                case SynapseType.FORM:
                    formSynapse = synapseItem.StoredData;
                    break;
                case SynapseType.EFFECT:
                    effectSynapses.Add(synapseItem.StoredData);
                    break;
                case SynapseType.EFFICIENCY:
                    efficiencySynapse = synapseItem.StoredData;
                    break;
            }

            synapseItem.SetIsUsed(true);
            synapseItem.SetComposingSkillName(skillItem.GetDataName());
            synapseItem.SetComposingSkillId(skillItem.ItemId);
        }

        // The stored awareness cost is reused.
        var result = ShapeSkill(formSynapse, effectSynapses, efficiencySynapse, skillItem.StoredData.awarenessCost, 0);
        

        // On success the new data replaces the old, but the previous name and icons are written
        // back.
        if (result.success)
        {
            skillItem.IsInvalid = false;
            var oldName = skillItem.GetDataName();
            
            // The icon, icon id and override are captured before UpdateSkillData so they can be
            // restored after it.
            var icon = skillItem.GetSkill().Icon;
            var oldIconId = skillItem.GetIconId();
            var oldOverridenIconId = skillItem.StoredData.OverridenIconId;
            
            skillItem.UpdateSkillData(result.resultingSkillData, gameDataDatabase);
            
            skillItem.StoredData.IconId = oldIconId;
            skillItem.StoredData.name = oldName;
            skillItem.GetSkill().OverrideName(oldName);

            skillItem.GetSkill().OverrideIcon(icon);

            skillItem.StoredData.OverridenIconId = oldOverridenIconId;
        }
        else
        {
            // Synapse-count and identical-effect errors mark the skill invalid and return with its
            // synapses still flagged as used; any other error releases every composing synapse.
            // Only the first warning is checked, because errors are returned alone.
            if (result.warnings[0].type == NeuralShapingWarning.Type.ERROR_SYNAPSE_NUMBER ||
                result.warnings[0].type == NeuralShapingWarning.Type.ERROR_MULTIPLE_IDENTICAL_EFFECTS)
            {
                skillItem.IsInvalid = true;
                return result;
            }

            // Every id was confirmed present in the first loop, so the direct lookup here follows
            // that check.
            foreach (string composingSynapseItemId in skillItem.composingSynapseItemIds)
            {
                var synapseItem = GameState.characterState.synapseInventory.ItemsPerItemId[composingSynapseItemId];

                switch (synapseItem.StoredData.Type)
                {
                    case SynapseType.FORM:
                        formSynapse = synapseItem.StoredData;
                        break;
                    case SynapseType.EFFECT:
                        effectSynapses.Add(synapseItem.StoredData);
                        break;
                    case SynapseType.EFFICIENCY:
                        efficiencySynapse = synapseItem.StoredData;
                        break;
                }

                synapseItem.SetIsUsed(false);
                synapseItem.SetComposingSkillName("");
                synapseItem.SetComposingSkillId("");
            }
            
            return result;
        }

        return result;
    }

    /// <summary>
    /// Shapes a preview from the skill's recorded synapses at awareness cost 1, without changing
    /// their used flags or the stored skill; returns null for an empty id list or a missing
    /// synapse.
    /// </summary>
    public NeuralShapingResult ShapeAugmentedSkill(SkillItem skillItem, GameDataDatabase gameDataDatabase)
    {
        Synapse formSynapse = null;
        List<Synapse> effectSynapses = new List<Synapse>();
        Synapse efficiencySynapse = null;

        if (CollectionsUtility.NullOrEmpty(skillItem.composingSynapseItemIds))
        {
            return null;
        }

        foreach (string composingSynapseItemId in skillItem.composingSynapseItemIds)
        {
            if (!GameState.characterState.synapseInventory.ItemsPerItemId.ContainsKey(composingSynapseItemId))
            {
                return null;
            }

            var synapseItem = GameState.characterState.synapseInventory.ItemsPerItemId[composingSynapseItemId];

            switch (synapseItem.StoredData.Type)
            {
                case SynapseType.FORM:
                    formSynapse = synapseItem.StoredData;
                    break;
                case SynapseType.EFFECT:
                    effectSynapses.Add(synapseItem.StoredData);
                    break;
                case SynapseType.EFFICIENCY:
                    efficiencySynapse = synapseItem.StoredData;
                    break;
            }
        }
        
        return ShapeSkill(formSynapse, effectSynapses, efficiencySynapse, 1, 0);
    }

    /// <summary>
    /// Removes every other skill reachable through shared synapses, then adds the new item to the
    /// active skill inventory.
    /// </summary>
    public void SaveNewSkillItem(SkillItem skillItem)
    {
        DestroySkillItemsUsingItemIdRecursive(skillItem, skillItem);
        GameState.characterState.skillInventory.AddItem(skillItem);
    }

    /// <summary>
    /// Appends a (bucket, index, value) entry for each modifier flagged as modified, where index is
    /// its position in the array; a null list or array adds nothing. Unchanged modifiers are left
    /// out, so only differences are recorded.
    /// </summary>
    private void AddChangedEffectModifierData(List<SerializableModifiedEffectMod> referenceList,
        Modifier[] modifiers, int bucket)
    {
        if (referenceList == null || modifiers == null)
        {
            return;
        }

        for (var index = 0; index < modifiers.Length; index++)
        {
            var modifier = modifiers[index];
            
            if (modifier.HasValueBeenModified)
            {
                referenceList.Add(new SerializableModifiedEffectMod(bucket, index, modifier.Value));
            }
        }
    }


    #region skill item destruction

    /// <summary>
    /// Destroys testedSkillItem unless it is the original, frees those of its synapses the original
    /// does not use, and recurses into the skill found through each of its synapses. Synapses that
    /// the original also uses stay flagged as used.
    /// </summary>
    private void DestroySkillItemsUsingItemIdRecursive(SkillItem originalSkillItem,
        SkillItem testedSkillItem)
    {
        if (testedSkillItem.ItemId != originalSkillItem.ItemId)
        {
            GameState.characterState.skillInventory.DestroySkillItem(testedSkillItem);
        }

        foreach (var synapseItemId in testedSkillItem.composingSynapseItemIds)
        {
            if (!originalSkillItem.composingSynapseItemIds.Contains(synapseItemId))
            {
                var synapseItem = GameState.characterState.synapseInventory.ItemsPerItemId[synapseItemId];
                synapseItem.SetIsUsed(false);
                synapseItem.StoredData.ComposingSkill = "";
                synapseItem.StoredData.ComposingSkillId = "";
            }

            var childSkillItem = GameState.characterState.skillInventory.GetSkillItemFromSynapse(synapseItemId);

            if (childSkillItem != null)
            {
                DestroySkillItemsUsingItemIdRecursive(originalSkillItem, childSkillItem);
            }
        }
    }

    /// <summary>
    /// With currentSkillSetOnly, only the active skill inventory is searched; otherwise each saved
    /// skill set is searched as well for skills that use each synapse id.
    /// </summary>
    public void DestroySkillItemsUsingItemIdRecursive(List<string> synapseIds, bool currentSkillSetOnly = true)
    {
        foreach (var synapseItemId in synapseIds)
        {
            if (currentSkillSetOnly)
            {
                DestroySkillItemsUsingItemId(synapseItemId, GameState.characterState.skillInventory);
            }
            else
            {
                DestroySkillItemsUsingItemId(synapseItemId, GameState.characterState.skillInventory);

                foreach (var skillSet in GameState.characterState.skillSets)
                {
                    DestroySkillItemsUsingItemId(synapseItemId, skillSet);
                }
            }
        }
    }
    
    /// <summary>
    /// Searches only the given skill set.
    /// </summary>
    public void DestroySkillItemsUsingItemIdRecursive(List<string> synapseIds, SkillInventoryState skillSet)
    {
        foreach (var synapseItemId in synapseIds)
        {
            DestroySkillItemsUsingItemId(synapseItemId, skillSet);
        }
    }

    /// <summary>
    /// Synapse flags are cleared only when the set is the active one, matched by skillsetId;
    /// removing a skill from another set leaves its synapses as they are.
    /// </summary>
    private void DestroySkillItemsUsingItemId(string sID, SkillInventoryState skillSet)
    {
        SkillItem skillItem = skillSet.GetSkillItemFromSynapse(sID);
        if (skillItem != null)
        {
            skillSet.DestroySkillItem(skillItem);

            if (GameState.characterState.skillInventory.skillsetId == skillSet.skillsetId)
            {
                foreach (var composingSynapseItemId in skillItem.composingSynapseItemIds)
                {
                    var synapseItem = GameState.characterState.synapseInventory.ItemsPerItemId[composingSynapseItemId];
                    synapseItem.SetIsUsed(false);
                    synapseItem.StoredData.ComposingSkill = "";
                    synapseItem.StoredData.ComposingSkillId = "";
                }
            }
        }
    }

    /// <summary>
    /// Removes the skill from the active inventory and frees every composing synapse, clearing its
    /// used flag and composing-skill fields.
    /// </summary>
    public void DestroySkillItem(SkillItem skillItem)
    {
        Debug.Log(skillItem.StoredData.name + " destroyed");
        GameState.characterState.skillInventory.DestroySkillItem(skillItem);

        foreach (var composingSynapseItemId in skillItem.composingSynapseItemIds)
        {
            var synapseItem = GameState.characterState.synapseInventory.ItemsPerItemId[composingSynapseItemId];
            synapseItem.SetIsUsed(false);
            synapseItem.StoredData.ComposingSkill = "";
            synapseItem.StoredData.ComposingSkillId = "";
        }
    }
    
    /// <summary>
    /// Same as the overload above for a given set; synapses are freed only when that set is the
    /// active one.
    /// </summary>
    public void DestroySkillItem(SkillItem skillItem, SkillInventoryState skillSet)
    {
        Debug.Log(skillItem.StoredData.name + " destroyed");
        skillSet.DestroySkillItem(skillItem);

        if (GameState.characterState.skillInventory.skillsetId == skillSet.skillsetId)
        {
            foreach (var composingSynapseItemId in skillItem.composingSynapseItemIds)
            {
                var synapseItem = GameState.characterState.synapseInventory.ItemsPerItemId[composingSynapseItemId];
                synapseItem.SetIsUsed(false);
                synapseItem.StoredData.ComposingSkill = "";
                synapseItem.StoredData.ComposingSkillId = "";
            }
        }
    }

    /// <summary>
    /// Frees the composing synapses and appends each one to the caller's list.
    /// </summary>
    public void DestroySkillItemAndRetrieveSynapses(SkillItem skillItem, List<SynapseItem> synapseItems)
    {
        GameState.characterState.skillInventory.DestroySkillItem(skillItem);

        foreach (var composingSynapseItemId in skillItem.composingSynapseItemIds)
        {
            var synapseItem = GameState.characterState.synapseInventory.ItemsPerItemId[composingSynapseItemId];
            synapseItem.SetIsUsed(false);
            synapseItem.StoredData.ComposingSkill = "";
            synapseItem.StoredData.ComposingSkillId = "";
            synapseItems.Add(synapseItem);
        }
    }

    /// <summary>
    /// Collects the composing synapse items without changing them.
    /// </summary>
    public void RetrieveSynapses(SkillItem skillItem, List<SynapseItem> synapseItems)
    {
        foreach (var composingSynapseItemId in skillItem.composingSynapseItemIds)
        {
            var synapseItem = GameState.characterState.synapseInventory.ItemsPerItemId[composingSynapseItemId];
            synapseItems.Add(synapseItem);
        }
    }

    #endregion


    /// <summary>
    /// Groups localized effect fragments by identical text and orders the groups by
    /// EffectNamePriority. Each group gets a count prefix for 2 to 5 copies, and the joined effect
    /// text and the form's fragment are then inserted into the final template.
    /// </summary>
    private string GenerateSkillName(Synapse formSynapse, List<Synapse> effectSynapses, Synapse efficiencySynapse)
    {
        string resultingSkillName = "";

        var effectSynapseCount = effectSynapses.Count;

        var synapseNamesPerQuantity = new Dictionary<string, Vector2Int>();

        for (int i = 0; i < effectSynapseCount; i++)
        {
            var effectSynapse = effectSynapses[i];
            var interimSynapseNameGenerationText =
                (LocUtility.Instance.GetLocStringText("synapseNameGeneration_" + effectSynapse.NameGeneration));

            // An instant damage synapse with an affix that changes its on-application damage type
            // is named after that damage type and the synapse tier instead.
            if (effectSynapse.Effect.MethodName == "Instant damage" && effectSynapse.AffixData != null)
            {
                var affix = effectSynapse.AffixData.Find(x =>
                {
                    if (x.affixModifiers != null)
                    {
                        return x.affixModifiers.Find(y => y.aMod.ModifierType ==
                                                          AffixModifier.AffixModifierType
                                                              .EffectChangeOnApplicationDamageType) != null;
                    }
                    
                    return false;
                });

                if (affix != null)
                {
                    interimSynapseNameGenerationText =
                        DescriptionParser.GetDamageTypeSkillName(
                            (DamageType)affix.affixModifiers.Find(x =>
                                x.aMod.ModifierType == AffixModifier.AffixModifierType
                                    .EffectChangeOnApplicationDamageType).chosenValue,
                            effectSynapse.Tier);
                }
            }

            // x holds the priority of the last synapse seen with this text and y the number of
            // synapses producing it; two instant damage synapses with the same text give y = 2.
            if (!synapseNamesPerQuantity.ContainsKey(interimSynapseNameGenerationText))
            {
                synapseNamesPerQuantity.Add(interimSynapseNameGenerationText,
                    new Vector2Int(effectSynapse.EffectNamePriority, 1));
            }
            else
            {
                synapseNamesPerQuantity[interimSynapseNameGenerationText] =
                    new Vector2Int(effectSynapse.EffectNamePriority,
                        synapseNamesPerQuantity[interimSynapseNameGenerationText].y + 1);
            }
        }

        var synapseNamePerQuantityList = synapseNamesPerQuantity.ToList();

        // List.Sort is not stable, so groups with equal priority have no guaranteed order.
        synapseNamePerQuantityList.Sort((pair1, pair2) => pair1.Value.x.CompareTo(pair2.Value.x));

        foreach (var synapseNameAndQuantity in synapseNamePerQuantityList)
        {
            var starQuantity = "";

            // Counts of 1 or above 5 get no prefix.
            if (synapseNameAndQuantity.Value.y == 2)
            {
                starQuantity = LocUtility.Instance.GetLocStringText("skillNameGenerationPrefix_Double");
            }
            else if (synapseNameAndQuantity.Value.y == 3)
            {
                starQuantity = LocUtility.Instance.GetLocStringText("skillNameGenerationPrefix_Triple");
            }
            else if (synapseNameAndQuantity.Value.y == 4)
            {
                starQuantity = LocUtility.Instance.GetLocStringText("skillNameGenerationPrefix_Tetra");
            }
            else if (synapseNameAndQuantity.Value.y == 5)
            {
                starQuantity = LocUtility.Instance.GetLocStringText("skillNameGenerationPrefix_Penta");

            }

            // Each fragment ends with a space, and that trailing space stays in the effect text
            // passed to the final template.
            resultingSkillName +=
                (LocUtility.Instance.GetLocStringText("skillNameGeneration_finalEffectName")
                    .Replace("{effectTextNumberPrefix}", starQuantity)
                    .Replace("{effectText}", synapseNameAndQuantity.Key) + " ");
        }


        // The text is never empty here, since there is at least one effect fragment plus its
        // trailing space.
        resultingSkillName = char.ToUpper(resultingSkillName.First()) + resultingSkillName.Substring(1);

        var resultingSkillForm =
            (LocUtility.Instance.GetLocStringText("synapseNameGeneration_" + formSynapse.NameGeneration));

        return LocUtility.Instance.GetLocStringText("skillNameGeneration_finalSkillName")
            .Replace("{effectText}", resultingSkillName)
            .Replace("{formText}", resultingSkillForm);
    }

    /// <summary>
    /// After the weighting, the sum is raised to the power 1.7 and multiplied by 0.66 and by the
    /// form and efficiency costs and multipliers. Effects costing 2 and 4, with form and efficiency
    /// cost 1, give 2 + 4 × 0.85 = 5.4; 5.4^1.7 ≈ 17.6, × 0.66 ≈ 11.6, which rounds to 12.
    /// </summary>
    private int CalculateDisciplineCost(Synapse formSynapse, List<Synapse> effectSynapses, Synapse efficiencySynapse,
        int awarenessValue)
    {
        // Effect synapses are ordered by ascending cost, and each one is weighted by its position in that order
        var costList = 0f;
        var effectNum = 0;
        var syn = effectSynapses.OrderBy(x => x.Cost).ToList();

        foreach (var synapse in syn)
        {
            // A CostMultiplier of 0 is replaced by 1 on the synapse object itself, so the change
            // remains after this call.
            if (synapse.CostMultiplier == 0)
            {
                synapse.CostMultiplier = 1;
            }

            var currentCost = 0f;

            // Teleport and Dash costs scale with the form's range and are clamped to 1..999: a
            // cost of 2 at range 5 gives 6 for Teleport and 4 for Dash.
            if (synapse.Effect.MethodName == "Teleport")
            {
                currentCost = Mathf.Clamp(
                    synapse.Cost * synapse.CostMultiplier * formSynapse.Range * 0.6f,
                    1, 999);
            }
            else if (synapse.Effect.MethodName == "Dash")
            {
                currentCost = Mathf.Clamp(
                    synapse.Cost * synapse.CostMultiplier * formSynapse.Range * 0.4f,
                    1, 999);
            }
            else
            {
                currentCost = synapse.Cost;
            }

            currentCost *= 1f - (effectNum * 0.15f);

            costList += currentCost;
            effectNum++;

        }

        // The form and efficiency synapses here are the instances ShapeSkill received, so this
        // write lands on the caller's objects.
        if (formSynapse.CostMultiplier == 0)
        {
            formSynapse.CostMultiplier = 1;
        }

        if (efficiencySynapse.CostMultiplier == 0)
        {
            efficiencySynapse.CostMultiplier = 1;
        }

        return Mathf.RoundToInt(formSynapse.Cost * formSynapse.CostMultiplier * Mathf.Pow(costList, 1.7f) * 0.66f *
                                efficiencySynapse.Cost * efficiencySynapse.CostMultiplier);
    }

    /// <summary>
    /// True when awarenessCost reaches the highest MinimumAwarenessCost among the effects; an empty
    /// list needs 0.
    /// </summary>
    private bool IsAboveMinimumAwarenessCost(int awarenessCost, List<Synapse> effectSynapses)
    {
        var maxAwarenessValueRequirement = 0;
        foreach (Synapse synapse in effectSynapses)
        {
            if (synapse.MinimumAwarenessCost > maxAwarenessValueRequirement)
                maxAwarenessValueRequirement = synapse.MinimumAwarenessCost;
        }

        if (awarenessCost < maxAwarenessValueRequirement)
            return false;

        return true;
    }

    /// <summary>
    /// Maps a tag to (x, y) pairs of effect modifiers to scale for summons. The x values 0, 1 and 3
    /// are the numbers ShapeSkill gives the on-application, duration and on-tick modifier arrays
    /// when recording changes. Tags not listed return an empty list.
    /// </summary>
    private List<Vector2Int> GetModifierIndexesPerEffectType(ItemAffix.SynapseTags tag)
    {
        List<Vector2Int> indexes = new List<Vector2Int>();

        switch (tag)
        {
            case ItemAffix.SynapseTags.InstantDamage:
            case ItemAffix.SynapseTags.InstantHeal:
                indexes.Add(new Vector2Int(0, 0)); //instant 
                indexes.Add(new Vector2Int(0, 1)); //instant alt
                break;
            case ItemAffix.SynapseTags.Dot:
                indexes.Add(new Vector2Int(3, 0)); //DoT
                indexes.Add(new Vector2Int(3, 1)); //DoT alt
                break;
            case ItemAffix.SynapseTags.Hot:
                indexes.Add(new Vector2Int(3, 0)); //DoT
                break;
            case ItemAffix.SynapseTags.Shield:
                indexes.Add(new Vector2Int(1, 0)); //Shield
                indexes.Add(new Vector2Int(1, 1)); //Shield alt
                break;
            case ItemAffix.SynapseTags.StatBuff:
            case ItemAffix.SynapseTags.StatDebuff:
                indexes.Add(new Vector2Int(1, 0)); //Stat
                break;
        }

        return indexes;
    }

    /// <summary>
    /// Builds one template item per database synapse, restores it from saved data, counts it
    /// against the inventory and sorts it the same way UpdateSynapses does. The per-type inventory
    /// lists stay unset until UpdateSynapses runs.
    /// </summary>
    public NeuralShaper(GameState gameState, GameDataDatabase gameDataDb, AffixInterpreter affixInterpreter, ProceduralGenerationScriptableObject procGenSo)
    {
        GameState = gameState;
        _gameDataDb = gameDataDb;
        _affixInterpreter = affixInterpreter;
        _procGenSo = procGenSo;

        // Cached once; every per-tag attribute lookup in ShapeSkill iterates this list.
        _allSynapseTags = CollectionsUtility.GetValues<ItemAffix.SynapseTags>().ToList();

        FormSynapsesTemplates = new List<SynapseItem>();
        EffectSynapsesTemplates = new List<SynapseItem>();
        EfficiencySynapsesTemplates = new List<SynapseItem>();

        var dataSynapses = gameDataDb.GetSynapses();


        foreach (var sd in dataSynapses)
        {
            var item = new SynapseItem(new Synapse(sd, gameDataDb));
            item.RestoreSavedData(gameDataDb, affixInterpreter);

            var itemCount = gameState.characterState.synapseInventory.ItemList.Count(x => x.StoredData.Id == sd.Id);

            item.Count = itemCount;

            switch (item.StoredData.Type)
            {
                case SynapseType.FORM:
                    FormSynapsesTemplates.Add(item);
                    break;
                case SynapseType.EFFECT:
                    EffectSynapsesTemplates.Add(item);
                    break;
                case SynapseType.EFFICIENCY:
                    EfficiencySynapsesTemplates.Add(item);
                    break;
            }
        }

        FormSynapsesTemplates = FormSynapsesTemplates.OrderBy(x => x.StoredData.Name).OrderBy(x => x.Count == 0).ToList();
        EffectSynapsesTemplates = EffectSynapsesTemplates.OrderBy(x => x.StoredData.Name).OrderBy(x => x.Count == 0).ToList();
        EfficiencySynapsesTemplates = EfficiencySynapsesTemplates.OrderBy(x => x.StoredData.Name).OrderBy(x => x.Count == 0).ToList();
      
    }
}
