/*
 * Builds the rich-text descriptions shown for item affixes, skill attributes and effect
 * attributes. ParseAffix takes one of two paths. If the affix has a description override, it uses
 * that localized text. Otherwise it writes one fragment per modifier and joins them with ". ".
 * When alt info or item rolls are on, it adds a grey tier line under the text, computed by
 * GetAvailableTierCount, GetEnhanceMult and GetEnhancedRange. ParseSkillAttributes and both
 * ParseEffectAttributes overloads split each attribute key into a lookup id and an effect or
 * condition name. All of these paths feed ParseEffectAttribute, which works on values where 100
 * means no change and subtracts that 100 before filling localized placeholders.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Utilities;

public class AffixDescriptionParser
{
	/// <summary>
	/// The one override whose {value} and tier range are both shown less 100. For example, a chosen
	/// value of 130 prints as "30".
	/// </summary>
	private const string PurpleTongueOverride = "itemAffixOverride_TongueOfTheSilent_Purple_DmgMultOnConcealedAndInvisible";

	/// <summary>
	/// Overrides whose localized text has a {value} placeholder, filled with the raw chosen value
	/// of the first modifier.
	/// </summary>
	private static readonly HashSet<string> ValuedOverrides = new HashSet<string>
	{
		"itemAffixDesc_Hematophage",
		"itemAffixDesc_SummonTotemRange",
		"itemAffixDesc_SummonAutomatonRange",
		"itemAffixDesc_AddSummonRange"
	};

	/// <summary>
	/// Overrides that get a raw tier range appended in the alt-info line. This holds every
	/// ValuedOverrides entry plus overrides that show a range without any {value} in their main
	/// text.
	/// </summary>
	private static readonly HashSet<string> RangedOverrides = new HashSet<string>
	{
		"itemAffixDesc_Hematophage",
		"itemAffixDesc_SummonTotemRange",
		"itemAffixDesc_SummonAutomatonRange",
		"itemAffixDesc_AddSummonRange",
		"itemAffixDesc_maximumAfflictions",
		"itemAffixDesc_Cleanses_Unyielding1",
		"itemAffixDesc_Cleanses_Alert1"
	};

	/// <summary>
	/// TextOnly affixes whose localized text takes the chosen value in {value}, and whose alt-info
	/// line is a fixed "Tier 1/1" range of that value.
	/// </summary>
	private static readonly HashSet<string> ValuedTextAffixes = new HashSet<string>
	{
		"TongueOfTheVoiceless_TextAffix",
		"TongueOfTheSilent_Green_TextAffix",
		"TongueOfTheSilent_Purple_TextAffix",
		"TongueOfTheSilent_Red_TextAffix"
	};

	/// <summary>
	/// Attribute ids whose alt-info range is printed as stored, with no 100 offset. Every other
	/// attribute prints min and max less 100 unless it is listed in TierOnlyAttributes.
	/// </summary>
	private static readonly HashSet<string> RangedAttributes = new HashSet<string>
	{
		"Heal gives shield",
		"Shield on expiration",
		"Skill chance spawn holy ground",
		"Push flat dmg",
		"Explosive dmg mult on push",
		"Restore x ap on marked kill",
		"Shield yourself shield allies",
		"Shield per tile removed",
		"Shield for each cleanse",
		"Flat hp per tile removed",
		"Enemy on cleared tile takes dmg",
		"Reducing cd to zero grants shield",
		"Chance to reduce cd one more",
		"Supercharge any effect",
		"Supercharged skill cost x more",
		"Dash chance to avoid tile effects",
		"Disable dmg if resisted",
		"Positive lasting grants overcharge against dmg",
		"Effect summon has more hp",
		"Swell after x tiles removed",
		"Movement bonus range if hasted",
		"Awareness per tile removed"
	};

	/// <summary>
	/// Attribute ids whose alt-info line shows only the tier number and no range. Any id containing
	/// "Restore ap on " is treated the same way.
	/// </summary>
	private static readonly HashSet<string> TierOnlyAttributes = new HashSet<string>
	{
		"Ignores reflection",
		"Disable immunity reduction",
		"Ap cost reduced by affliction stacks",
		"Skill can be reused on kill",
		"Restore ap",
		"Reduce ap cost if awakened",
		"Reduce ap cost if max ap",
		"Reduce ap cost if max hp",
		"Reduce ap cost if max instability",
		"Reduce ap cost under hp",
		"Overcharge on expiration",
		"Explosives goes through",
		"Restored ap can overflow",
		"Negative lasting effect reduce cd on death",
		"Negative lasting effect spread on death",
		"Reduce cd if cleansed",
		"Restore ap if cleansed",
		"Grants alert",
		"Grants unyielding",
		"Ally on cleared tile fly",
		"Refund ap if at least x cd reach zero",
		"Supercharged skill cost x less",
		"No cost if solo effect",
		"Damaging marked targets restore ap",
		"Flow use ally only version",
		"Dash goes through entities"
	};

	/// <summary>
	/// Either affixData or a non-empty affixId must be passed. affixId alone makes a dummy
	/// description that prints "x" placeholders and no tier lines. affixData alone reads the affix
	/// id and the chosen values from affixData. uniqueItemId, when set, replaces the tier range
	/// with the unique item's fixed roll.
	/// </summary>
	public string ParseAffix(AffixData affixData, GenericItem.eItemType itemType, Tier itemTier, int enhanceLevel, GameDataDatabase gameDataDb, string uniqueItemId, string affixId = "")
	{
		string text = "";
		// Counts the fragments already written so that separators go only between fragments.
		int writtenFragmentCount = 0;
		bool isDummyAffix = affixData == null && !string.IsNullOrEmpty(affixId);
		// With a null affixData and an empty affixId, isDummyAffix is false, so affixData.affixId
		// is read from null.
		ItemAffix itemAffix = gameDataDb.GetAffixInstance(isDummyAffix ? affixId : affixData.affixId);
		// An override replaces the whole per-modifier description, and the method returns from
		// inside this block.
		if (!string.IsNullOrEmpty(itemAffix.descriptionOverride))
		{
			string descriptionOverride = itemAffix.descriptionOverride;
			string overrideText = Singleton<LocUtility>.Instance.GetLocStringText(descriptionOverride);
			if (descriptionOverride == PurpleTongueOverride)
			{
				// The purple override stores a multiplier where 100 is neutral, so a chosen value
				// of 125 is written as "25". A dummy affix writes "x".
				text += overrideText.Replace("{value}", isDummyAffix ? "x" : (affixData.affixModifiers[0].chosenValue - 100).ToString());
			}
			else if (ValuedOverrides.Contains(descriptionOverride))
			{
				text += overrideText.Replace("{value}", isDummyAffix ? "x" : affixData.affixModifiers[0].chosenValue.ToString());
			}
			else
			{
				text += overrideText;
			}
			// Dummy affixes have no rolled tier, so they never get a tier line.
			if (!isDummyAffix && (DescriptionParser.ShowAltInfos || DescriptionParser.AlwaysShowItemRolls))
			{
				// Enhancer parameters exist only for a positive enhance level. A null here means
				// the raw tier range is shown.
				NeuralActivityEnhancerParams enhancerParams = ((enhanceLevel <= 0) ? null : Singleton<ProcGenSoSingleton>.Instance.GetNeuralActivityEnhancerParams(enhanceLevel));
				int tierCount = GetAvailableTierCount(itemAffix, itemTier);
				// A tier index past the end of the tier list returns the text without a range
				// line.
				if (affixData.affixTier >= itemAffix.affixTiers.Count)
				{
					return text;
				}
				int tierMin = itemAffix.affixTiers[affixData.affixTier].valueRanges[0].min;
				int tierMax = itemAffix.affixTiers[affixData.affixTier].valueRanges[0].max;
				// The override path decides mult-style enhancement from the affix's first modifier
				// type. It needs at least one modifier, otherwise it is treated as not mult.
				bool isMult = itemAffix.affixModifiers.Count > 0 && AffixInterpreter.IsAffixMult(itemAffix.affixModifiers[0].ModifierType);
				var (shownMin, shownMax) = GetEnhancedRange(itemAffix.enhanceMethod, tierMin, tierMax, GetEnhanceMult(enhancerParams, itemType), isMult);
				// GetEnhancedRange collapses most methods to a single value even with a mult of 1.
				// For example, Mult with 110–130 gives (130,130). Resetting here keeps the real
				// 110–130 range for items without an enhancer.
				if (enhancerParams == null)
				{
					shownMin = tierMin;
					shownMax = tierMax;
				}
				// Tiers are numbered from 1. For example, affixTier 0 with 3 available tiers reads
				// "(Tier 1/3: ".
				string tierLabel = "\n<color=#A6A6A6>(Tier " + (affixData.affixTier + 1) + "/" + tierCount + ": ";
				if (descriptionOverride == PurpleTongueOverride)
				{
					// The range is offset the same way as the main value, so 115–130 prints as "15
					// - 30".
					text = text + tierLabel + (shownMin - 100) + " - " + (shownMax - 100) + ")</color>";
				}
				else if (RangedOverrides.Contains(descriptionOverride))
				{
					text = text + tierLabel + shownMin + " - " + shownMax + ")</color>";
				}
			}
			return text;
		}
		// The dummy path builds a new list instead of adding to affixData's list, so no item data
		// is changed.
		List<AffixModifierAndChosenValue> modifiersAndValues = isDummyAffix ? new List<AffixModifierAndChosenValue>() : affixData.affixModifiers;
		if (isDummyAffix)
		{
			foreach (AffixModifier affixModifier in itemAffix.affixModifiers)
			{
				// A chosen value of 0 with isDummy set makes most cases print "x".
				// GearAttributeAdd and SummonAttributeAdd still test the 0 against zero for their
				// sign, so they print "+x".
				AffixModifierAndChosenValue item = new AffixModifierAndChosenValue(affixModifier, 0)
				{
					isDummy = true
				};
				modifiersAndValues.Add(item);
			}
		}
		foreach (AffixModifierAndChosenValue modifierAndValue in modifiersAndValues)
		{
			AffixModifier.AffixModifierType modifierType = modifierAndValue.aMod.ModifierType;
			// These modifier types produce no text and do not count toward writtenFragmentCount, so they never add
			// a separator.
			if (modifierType == AffixModifier.AffixModifierType.EffectModifierAddition || modifierType == AffixModifier.AffixModifierType.EffectModifierMultiplication)
			{
				continue;
			}
			// writtenFragmentCount counts fragments already written. It puts ". " between them but not before the
			// first.
			if (writtenFragmentCount > 0)
			{
				text += ". ";
			}
			// Most cases use the localized template keyed by the modifier type's integer value.
			// The cases with two variants append "_1" or "_2" to that key.
			string locText = Singleton<LocUtility>.Instance.GetLocStringText("affixModType_" + (int)modifierType);
			switch (modifierType)
			{
			case AffixModifier.AffixModifierType.SynapseFormExtraEffectSlots:
			case AffixModifier.AffixModifierType.SynapseSkillRange:
			case AffixModifier.AffixModifierType.SynapseMinSkillCD:
			case AffixModifier.AffixModifierType.SynapseMinSkillAwarenessOverride:
			case AffixModifier.AffixModifierType.SynapseEffectDuration:
			case AffixModifier.AffixModifierType.SynapseEfficiencyHpCost:
			case AffixModifier.AffixModifierType.SynapseEfficiencyInstabilityCost:
			case AffixModifier.AffixModifierType.SynapseAddShadowChance:
			case AffixModifier.AffixModifierType.SynapseAddMinSkillCD:
				text += locText.Replace("{value}", modifierAndValue.isDummy ? "x" : modifierAndValue.chosenValue.ToString());
				break;
			case AffixModifier.AffixModifierType.SynapseDisciplineCostReductionForEffect:
				// Stored as a cost multiplier, so it is shown as a reduction. For example, 80 is
				// written as "20".
				text += locText.Replace("{value}", modifierAndValue.isDummy ? "x" : (100 - modifierAndValue.chosenValue).ToString("N0")).Replace("{parseEffectMethod}", DescriptionParser.ParseEffectMethod(modifierAndValue.aMod.stringValue));
				break;
			case AffixModifier.AffixModifierType.SynapseSkillDisciplineMult:
				// A value below 100 picks the "_1" reduction text and a value of 100 or more picks
				// the "_2" increase text. For example, 85 gives "15" in _1 and 120 gives "20" in
				// _2. A dummy's 0 always takes _1.
				text += ((modifierAndValue.chosenValue < 100)
					? Singleton<LocUtility>.Instance.GetLocStringText("affixModType_" + (int)modifierType + "_1").Replace("{value}", modifierAndValue.isDummy ? "x" : (100 - modifierAndValue.chosenValue).ToString("N0"))
					: Singleton<LocUtility>.Instance.GetLocStringText("affixModType_" + (int)modifierType + "_2").Replace("{value}", modifierAndValue.isDummy ? "x" : (modifierAndValue.chosenValue - 100).ToString("N0")));
				break;
			case AffixModifier.AffixModifierType.SynapseSynapseDisciplineMult:
			case AffixModifier.AffixModifierType.SynapseDisciplineCostMultPerSlottedEffect:
			case AffixModifier.AffixModifierType.SynapseDiscCostReductionPerRange:
			case AffixModifier.AffixModifierType.SynapseDiscCostReductionAtZeroRange:
			case AffixModifier.AffixModifierType.SynapseDiscCostReductionWithAoe:
			case AffixModifier.AffixModifierType.SynapseDiscCostReductionWithSingleTarget:
				// The value is shown as a reduction, 100 minus the chosen value. For example, 90
				// is written as "10".
				text += locText.Replace("{value}", modifierAndValue.isDummy ? "x" : (100 - modifierAndValue.chosenValue).ToString("N0"));
				break;
			case AffixModifier.AffixModifierType.EffectAttributeModAdd:
			case AffixModifier.AffixModifierType.SynapseEfficiencyEffectAttributeAdd:
			case AffixModifier.AffixModifierType.SkillAttributeModAdd:
				// Additive values are stored as plain amounts. The +100 cancels the 100 that
				// ParseEffectAttribute subtracts, so 3 is written as 3.
				text += ParseEffectAttribute(modifierAndValue.aMod.stringValue, modifierAndValue.chosenValue + 100, -1, "", modifierAndValue.isDummy);
				break;
			case AffixModifier.AffixModifierType.EffectAttributeModMult:
			case AffixModifier.AffixModifierType.SkillAttributeModMult:
			{
				// The maximum entries are printed together with their base entry, at the
				// secondaryValue below. Skipping them here also skips their tier line and the
				// writtenFragmentCount increment.
				if (modifierAndValue.aMod.stringValue == "Max dmg mult per dist" || modifierAndValue.aMod.stringValue == "Max dmg mult per skill usage")
				{
					continue;
				}
				int secondaryValue = -1;
				if (modifierAndValue.aMod.stringValue == "Dmg mult per dist" || modifierAndValue.aMod.stringValue == "Dmg mult per skill usage")
				{
					// This requires the affix's second modifier to hold the maximum that goes with
					// the base entry. Its value is shown less 100, so 150 becomes 50. A dummy
					// passes 0, but ParseEffectAttribute prints "y" for it.
					secondaryValue = isDummyAffix ? 0 : (affixData.affixModifiers[1].chosenValue - 100);
				}
				text += ParseEffectAttribute(modifierAndValue.aMod.stringValue, modifierAndValue.chosenValue, secondaryValue, "", modifierAndValue.isDummy);
				break;
			}
			case AffixModifier.AffixModifierType.SynapseFormEffectAttributeModMultPerEffect:
			{
				// The attribute id is in stringValue2, and stringValue names the effect method
				// that goes into the outer template.
				string attributeText = ParseEffectAttribute(modifierAndValue.aMod.stringValue2, modifierAndValue.chosenValue, -1, "", modifierAndValue.isDummy);
				char c = Enumerable.First(attributeText);
				// Lowercases the first character so the attribute text reads correctly in the
				// middle of the template's sentence. Enumerable.First throws if the parsed text is
				// empty.
				attributeText = c.ToString().ToLower() + attributeText.Substring(1);
				text += locText.Replace("{parseEffectMethod}", DescriptionParser.ParseEffectMethod(modifierAndValue.aMod.stringValue))
					.Replace("{effectAttributeDesc}", attributeText);
				break;
			}
			case AffixModifier.AffixModifierType.EffectAttributeWithSuffixModMult:
			case AffixModifier.AffixModifierType.FormEffectAttributeWithSuffixModMult:
			case AffixModifier.AffixModifierType.AutoAttackEffectAttributeModAdd:
			case AffixModifier.AffixModifierType.SkillAttributeWithSuffixModMult:
			case AffixModifier.AffixModifierType.GearAttributeMultWithSuffix:
				// For the suffix variants, stringValue2 becomes the secondaryString that
				// ParseEffectAttribute puts into the attribute text. Values here keep the
				// 100-based scale.
				text += ParseEffectAttribute(modifierAndValue.aMod.stringValue, modifierAndValue.chosenValue, -1, modifierAndValue.aMod.stringValue2, modifierAndValue.isDummy);
				break;
			case AffixModifier.AffixModifierType.SynapseEfficiencyMinusApPlusDoubleCD:
				// The template shows both the value and its double. For example, 2 gives {value}
				// "2" and {valueX2} "4".
				text += locText.Replace("{value}", modifierAndValue.isDummy ? "x" : modifierAndValue.chosenValue.ToString("N0")).Replace("{valueX2}", modifierAndValue.isDummy ? "(x * 2)" : (modifierAndValue.chosenValue * 2).ToString("N0"));
				break;
			case AffixModifier.AffixModifierType.SynapseAddedSkillRangeWithEffect:
				text += locText.Replace("{value}", modifierAndValue.isDummy ? "x" : modifierAndValue.chosenValue.ToString()).Replace("{parseEffectMethod}", DescriptionParser.ParseEffectMethod(modifierAndValue.aMod.stringValue));
				break;
			case AffixModifier.AffixModifierType.GearAttributeAdd:
			{
				AttributeInfo attributeInfo = DescriptionParser.GetAttributeInfo(modifierAndValue.aMod.stringValue);
				// The "+" goes only on non-negative values, because negative ones already print
				// their minus sign. A non-zero attributeValueType adds "%", so 5 becomes "+5% "
				// followed by the coloured label.
				text = text + ((modifierAndValue.chosenValue >= 0) ? "+" : "") + (modifierAndValue.isDummy ? "x" : modifierAndValue.chosenValue.ToString()) + ((attributeInfo.attributeValueType != 0) ? "% " : " ") + DescriptionParser.GetAttributeColoredLabelLocalized(attributeInfo);
				break;
			}
			case AffixModifier.AffixModifierType.GearAttributeMult:
			{
				AttributeInfo attributeInfo2 = DescriptionParser.GetAttributeInfo(modifierAndValue.aMod.stringValue);
				// Same split as the skill discipline case: 80 prints "20" with the _1 text and 130
				// prints "30" with the _2 text. Both variants put the coloured attribute label
				// into {attInfoLabel}.
				text += ((modifierAndValue.chosenValue < 100)
					? Singleton<LocUtility>.Instance.GetLocStringText("affixModType_" + (int)modifierType + "_1").Replace("{value}", modifierAndValue.isDummy ? "x" : (100 - modifierAndValue.chosenValue).ToString("N0")).Replace("{attInfoLabel}", DescriptionParser.GetAttributeColoredLabelLocalized(attributeInfo2))
					: Singleton<LocUtility>.Instance.GetLocStringText("affixModType_" + (int)modifierType + "_2").Replace("{value}", modifierAndValue.isDummy ? "x" : (modifierAndValue.chosenValue - 100).ToString("N0")).Replace("{attInfoLabel}", DescriptionParser.GetAttributeColoredLabelLocalized(attributeInfo2)));
				break;
			}
			case AffixModifier.AffixModifierType.SummonSkillDuration:
			case AffixModifier.AffixModifierType.SummonAddDischargeApCost:
				// Non-negative values get an explicit "+", so 2 becomes "+2" and -1 stays "-1".
				text += locText.Replace("{value}", modifierAndValue.isDummy ? "x" : ((modifierAndValue.chosenValue >= 0) ? ("+" + modifierAndValue.chosenValue) : modifierAndValue.chosenValue.ToString()));
				break;
			case AffixModifier.AffixModifierType.GearPassiveEffectAdd:
			case AffixModifier.AffixModifierType.SummonAddPassiveEffect:
				// The effect is looked up twice by stringValue. One lookup gives the coloured
				// label and the other builds the "effectDesc_" link id from the effect's
				// MethodName.
				text += locText.Replace("{effectLabel}", DescriptionParser.ColoredText(DescriptionParser.ParseEffectMethod(gameDataDb.GetEffectInstance(modifierAndValue.aMod.stringValue).MethodName), DescColorType.Gameplay)).Replace("{effectLabelLink}", "effectDesc_" + gameDataDb.GetEffectInstance(modifierAndValue.aMod.stringValue).MethodName);
				break;
			case AffixModifier.AffixModifierType.SynapseFormEffectAttributeWithSuffixModMultPerEffect:
			{
				// This variant reads three strings: stringValue is the attribute id, stringValue2
				// the suffix, and stringValue3 the effect method.
				string attributeText = ParseEffectAttribute(modifierAndValue.aMod.stringValue, modifierAndValue.chosenValue, -1, modifierAndValue.aMod.stringValue2, modifierAndValue.isDummy);
				char c = Enumerable.First(attributeText);
				attributeText = c.ToString().ToLower() + attributeText.Substring(1);
				text += locText.Replace("{parseEffectMethod}", DescriptionParser.ParseEffectMethod(modifierAndValue.aMod.stringValue3))
					.Replace("{effectAttributeDesc}", attributeText);
				break;
			}
			case AffixModifier.AffixModifierType.SummonAttributeAdd:
			{
				AttributeInfo attributeInfo3 = DescriptionParser.GetAttributeInfo(modifierAndValue.aMod.stringValue);
				// Unlike GearAttributeAdd, the label is the plain localized gearMenuLabel with no
				// colour.
				text = text + ((modifierAndValue.chosenValue >= 0) ? "+" : "") + (modifierAndValue.isDummy ? "x" : modifierAndValue.chosenValue.ToString()) + ((attributeInfo3.attributeValueType != 0) ? "% " : " ") + Singleton<LocUtility>.Instance.GetLocStringText(attributeInfo3.gearMenuLabel);
				break;
			}
			case AffixModifier.AffixModifierType.SummonAttributeMult:
			{
				AttributeInfo attributeInfo4 = DescriptionParser.GetAttributeInfo(modifierAndValue.aMod.stringValue);
				// Same below-or-above-100 split as GearAttributeMult, using the plain
				// gearMenuLabel.
				text += ((modifierAndValue.chosenValue < 100)
					? Singleton<LocUtility>.Instance.GetLocStringText("affixModType_" + (int)modifierType + "_1").Replace("{value}", modifierAndValue.isDummy ? "x" : (100 - modifierAndValue.chosenValue).ToString("N0")).Replace("{attInfoLabel}", Singleton<LocUtility>.Instance.GetLocStringText(attributeInfo4.gearMenuLabel))
					: Singleton<LocUtility>.Instance.GetLocStringText("affixModType_" + (int)modifierType + "_2").Replace("{value}", modifierAndValue.isDummy ? "x" : (modifierAndValue.chosenValue - 100).ToString("N0")).Replace("{attInfoLabel}", Singleton<LocUtility>.Instance.GetLocStringText(attributeInfo4.gearMenuLabel)));
				break;
			}
			case AffixModifier.AffixModifierType.EffectAttributeWithSuffixModAdd:
			case AffixModifier.AffixModifierType.SkillAttributeWithSuffixModAdd:
			case AffixModifier.AffixModifierType.GearAttributeAddWithSuffix:
				// Additive values with a suffix are shifted by +100 for the same reason as the
				// other additive cases.
				text += ParseEffectAttribute(modifierAndValue.aMod.stringValue, modifierAndValue.chosenValue + 100, -1, modifierAndValue.aMod.stringValue2, modifierAndValue.isDummy);
				break;
			case AffixModifier.AffixModifierType.SummonAddAutoCastOnSummoner:
			{
				Skill skill = gameDataDb.GetSkillInstance(modifierAndValue.aMod.stringValue);
				text += locText.Replace("{skillName}", Singleton<LocUtility>.Instance.GetLocStringText(skill.Name));
				break;
			}
			case AffixModifier.AffixModifierType.TextOnly:
				// For TextOnly, stringValue is itself the localization key. Only the
				// ValuedTextAffixes entries fill {value}, and they write the chosen value even for
				// a dummy.
				if (ValuedTextAffixes.Contains(modifierAndValue.aMod.stringValue))
				{
					text += Singleton<LocUtility>.Instance.GetLocStringText(modifierAndValue.aMod.stringValue).Replace("{value}", modifierAndValue.chosenValue.ToString());
				}
				else
				{
					text += Singleton<LocUtility>.Instance.GetLocStringText(modifierAndValue.aMod.stringValue);
				}
				break;
			}
			// The tier line under each fragment is built here, with the same guards as in the
			// override path.
			if (!isDummyAffix && (DescriptionParser.ShowAltInfos || DescriptionParser.AlwaysShowItemRolls))
			{
				NeuralActivityEnhancerParams enhancerParams = ((enhanceLevel <= 0) ? null : Singleton<ProcGenSoSingleton>.Instance.GetNeuralActivityEnhancerParams(enhanceLevel));
				int tierCount = GetAvailableTierCount(itemAffix, itemTier);
				// An out-of-range tier leaves this fragment without a range line, and the continue
				// also skips writtenFragmentCount++.
				if (affixData.affixTier >= itemAffix.affixTiers.Count)
				{
					continue;
				}
				int tierMin = itemAffix.affixTiers[affixData.affixTier].valueRanges[0].min;
				int tierMax = itemAffix.affixTiers[affixData.affixTier].valueRanges[0].max;
				ItemAffix.EnhanceMethod enhanceMethod = itemAffix.enhanceMethod;
				// Unlike the override path, mult-style enhancement is decided by this modifier's
				// own type.
				var (shownMin, shownMax) = GetEnhancedRange(enhanceMethod, tierMin, tierMax, GetEnhanceMult(enhancerParams, itemType), AffixInterpreter.IsAffixMult(modifierType));
				// The grey colour tag is opened before the switch below has decided whether a
				// range is shown. The first case group removes it again.
				text += "\n<color=#A6A6A6>";
				// Unique items show their fixed roll for this affix at the current enhance level,
				// with both ends equal, instead of the tier range. The casts require the unique
				// data to match the synapse or gear item type. Other item types keep the tier
				// range.
				if (!string.IsNullOrEmpty(uniqueItemId))
				{
					AffixData uniqueAffixData = null;
					if (itemType == GenericItem.eItemType.synapse)
					{
						UniqueSynapseData uniqueSynapseData = (UniqueSynapseData)gameDataDb.GetUniqueItemDataInstance(uniqueItemId);
						uniqueAffixData = uniqueSynapseData.GetAffixPerId(affixData.affixId, enhanceLevel);
					}
					else if (itemType == GenericItem.eItemType.gear)
					{
						UniqueGearData uniqueGearData = (UniqueGearData)gameDataDb.GetUniqueItemDataInstance(uniqueItemId);
						uniqueAffixData = uniqueGearData.GetAffixPerId(affixData.affixId, enhanceLevel);
					}
					if (uniqueAffixData != null && !CollectionsUtility.NullOrEmpty(uniqueAffixData.affixModifiers))
					{
						tierMin = uniqueAffixData.affixModifiers[0].chosenValue;
						tierMax = uniqueAffixData.affixModifiers[0].chosenValue;
						shownMin = tierMin;
						shownMax = tierMax;
					}
				}
				// With no enhancer, the shown range is the tier range, or the unique roll if one
				// replaced it above.
				if (enhancerParams == null)
				{
					shownMin = tierMin;
					shownMax = tierMax;
				}
				// tierLabel without a colon serves the tier-only output, and rangeLabel adds ": "
				// before a range.
				string tierLabel = "(Tier " + (affixData.affixTier + 1) + "/" + tierCount;
				string rangeLabel = tierLabel + ": ";
				switch (modifierType)
				{
				case AffixModifier.AffixModifierType.EffectModifierAddition:
				case AffixModifier.AffixModifierType.EffectModifierMultiplication:
				case AffixModifier.AffixModifierType.EffectModifierMultiplicationForFloatMults:
				case AffixModifier.AffixModifierType.EffectChangeOnApplicationDamageType:
				case AffixModifier.AffixModifierType.SummonAddPassiveEffect:
				case AffixModifier.AffixModifierType.SummonAddAutoCastOnSummoner:
					// Removes the colour tag appended just above, so these types get no empty grey
					// line. This relies on text ending with exactly that tag.
					text = text.Substring(0, text.Length - "\n<color=#A6A6A6>".Length);
					break;
				case AffixModifier.AffixModifierType.SynapseDisciplineCostReductionForEffect:
				case AffixModifier.AffixModifierType.SynapseSynapseDisciplineMult:
				case AffixModifier.AffixModifierType.SynapseDisciplineCostMultPerSlottedEffect:
				case AffixModifier.AffixModifierType.SynapseDiscCostReductionPerRange:
				case AffixModifier.AffixModifierType.SynapseDiscCostReductionAtZeroRange:
				case AffixModifier.AffixModifierType.SynapseDiscCostReductionWithAoe:
				case AffixModifier.AffixModifierType.SynapseDiscCostReductionWithSingleTarget:
					// Cost multipliers are shown as reductions, so the ends swap. For example, a
					// shown range of 80–90 prints "10 - 20".
					text = text + rangeLabel + (100 - shownMax) + " - " + (100 - shownMin) + ")</color>";
					break;
				case AffixModifier.AffixModifierType.SynapseSkillDisciplineMult:
					// The direction is chosen from shownMin alone, to match the _1 or _2 text
					// picked for the value.
					if (shownMin < 100)
					{
						text = text + rangeLabel + (100 - shownMax) + " - " + (100 - shownMin) + ")</color>";
					}
					else
					{
						text = text + rangeLabel + (shownMin - 100) + " - " + (shownMax - 100) + ")</color>";
					}
					break;
				case AffixModifier.AffixModifierType.EffectAttributeModAdd:
				case AffixModifier.AffixModifierType.SynapseFormEffectAttributeModMultPerEffect:
				case AffixModifier.AffixModifierType.EffectAttributeWithSuffixModMult:
				case AffixModifier.AffixModifierType.FormEffectAttributeWithSuffixModMult:
				case AffixModifier.AffixModifierType.SynapseFormEffectAttributeWithSuffixModMultPerEffect:
				case AffixModifier.AffixModifierType.AutoAttackEffectAttributeModAdd:
				case AffixModifier.AffixModifierType.EffectAttributeWithSuffixModAdd:
				case AffixModifier.AffixModifierType.SynapseEfficiencyEffectAttributeAdd:
				case AffixModifier.AffixModifierType.SkillAttributeModAdd:
				case AffixModifier.AffixModifierType.SkillAttributeWithSuffixModAdd:
				case AffixModifier.AffixModifierType.SkillAttributeWithSuffixModMult:
				case AffixModifier.AffixModifierType.GearAttributeAddWithSuffix:
				case AffixModifier.AffixModifierType.GearAttributeMultWithSuffix:
					// A raw range, a tier only, or a range less 100 is chosen by attribute id. For
					// example, 110–125 prints "10 - 25" in the default branch.
					if (RangedAttributes.Contains(modifierAndValue.aMod.stringValue))
					{
						text = text + rangeLabel + shownMin + " - " + shownMax + ")</color>";
					}
					else if (TierOnlyAttributes.Contains(modifierAndValue.aMod.stringValue) || modifierAndValue.aMod.stringValue.Contains("Restore ap on "))
					{
						text = text + tierLabel + ")</color>";
					}
					else
					{
						text = text + rangeLabel + (shownMin - 100) + " - " + (shownMax - 100) + ")</color>";
					}
					break;
				case AffixModifier.AffixModifierType.EffectAttributeModMult:
				case AffixModifier.AffixModifierType.SkillAttributeModMult:
					switch (modifierAndValue.aMod.stringValue)
					{
					case "Dmg mult per dist":
					case "Dmg mult per skill usage":
					{
						// The paired maximum has its own range at index 1 of the tier. It is
						// enhanced as a mult with the synapse multiplier whenever an enhancer
						// exists. For example, 105–110 and 150–200 print "5 - 10 | 50 - 100".
						int secondMin = itemAffix.affixTiers[affixData.affixTier].valueRanges[1].min;
						int secondMax = itemAffix.affixTiers[affixData.affixTier].valueRanges[1].max;
						var (secondShownMin, secondShownMax) = (enhancerParams != null) ? GetEnhancedRange(enhanceMethod, secondMin, secondMax, enhancerParams.mult, isMult: true) : (secondMin, secondMax);
						text = text + rangeLabel + (shownMin - 100) + " - " + (shownMax - 100) + " | " + (secondShownMin - 100) + " - " + (secondShownMax - 100) + ")</color>";
						break;
					}
					case "Thorn dmg % max hp":
					case "Ignores dmg res %":
						text = text + rangeLabel + shownMin + " - " + shownMax + ")</color>";
						break;
					case "Dmg mult per missing hp":
					case "Heal mult per missing hp":
						// These attributes are stored in thousandths, so 1500 prints as "1.50".
						text = text + rangeLabel + (shownMin * 0.001f).ToString("0.00") + " - " + (shownMax * 0.001f).ToString("0.00") + ")</color>";
						break;
					default:
						text = text + rangeLabel + (shownMin - 100) + " - " + (shownMax - 100) + ")</color>";
						break;
					}
					break;
				case AffixModifier.AffixModifierType.GearAttributeMult:
				case AffixModifier.AffixModifierType.SummonAttributeMult:
					// Each end is shown as its distance from 100. For example, 80–90 prints "20 -
					// 10", and 110–130 prints "10 - 30".
					text = text + rangeLabel + ((shownMin >= 100) ? (shownMin - 100) : (100 - shownMin)) + " - " + ((shownMax >= 100) ? (shownMax - 100) : (100 - shownMax)) + ")</color>";
					break;
				case AffixModifier.AffixModifierType.TextOnly:
					// Valued text affixes always show "Tier 1/1" and the chosen value at both
					// ends, whatever the real tier. Other TextOnly entries append nothing after
					// the opened tag.
					if (ValuedTextAffixes.Contains(modifierAndValue.aMod.stringValue))
					{
						text = text + "(Tier 1/1: " + modifierAndValue.chosenValue + " - " + modifierAndValue.chosenValue + ")</color>";
					}
					break;
				case AffixModifier.AffixModifierType.SynapseAddMinSkillCD:
					break;
				default:
					text = text + rangeLabel + shownMin + " - " + shownMax + ")</color>";
					break;
				}
				// The engraved label goes after the range, in italic grey.
				if (affixData.engraved)
				{
					text = text + " - <i><color=#A6A6A6>" + Singleton<LocUtility>.Instance.GetLocStringText("label_engraved") + "</color></i>";
				}
			}
			// Counted only for fragments that reach this point.
			writtenFragmentCount++;
		}
		return text;
	}

	private static int GetAvailableTierCount(ItemAffix itemAffix, Tier itemTier)
	{
		// Counts the tiers whose minTier enum value is at most two above the item's tier, capped
		// at the tier list length. For example, minTiers 0,1,3,5 with itemTier 1 give a limit of
		// 3, so 3 tiers.
		return Mathf.Min(itemAffix.affixTiers.Count, itemAffix.affixTiers.Where((AffixTier x) => (int)x.minTier <= (int)itemTier + 2).ToList().Count);
	}

	/// <summary>
	/// Synapses use the enhancer's mult and every other item type uses gearMult. A missing enhancer
	/// gives 1, which leaves values unchanged.
	/// </summary>
	private static float GetEnhanceMult(NeuralActivityEnhancerParams enhancerParams, GenericItem.eItemType itemType)
	{
		if (enhancerParams == null)
		{
			return 1f;
		}
		return (itemType == GenericItem.eItemType.synapse) ? enhancerParams.mult : enhancerParams.gearMult;
	}

	/// <summary>
	/// Every method except the default collapses the range to a single value. MaxRangeAndMult and
	/// Mult both scale from max: a mult affix scales only its excess over 100 (120 with mult 1.5
	/// gives 130), and any other affix scales the whole value (10 with 1.5 gives 15).
	/// MinRangeAndDivide scales min's shortfall below 100, so 80 with 1.5 gives 70.
	/// MaxRangeAndAddOne gives max+1.
	/// </summary>
	public static (int, int) GetEnhancedRange(ItemAffix.EnhanceMethod method, int min, int max, float mult = 1f, bool isMult = false)
	{
		switch (method)
		{
		case ItemAffix.EnhanceMethod.MaxRangeAndMult:
			if (isMult)
			{
				return (Mathf.RoundToInt(100f + (max - 100f) * mult), Mathf.RoundToInt(100f + (max - 100f) * mult));
			}
			return (Mathf.RoundToInt(max * mult), Mathf.RoundToInt(max * mult));
		case ItemAffix.EnhanceMethod.MinRangeAndDivide:
			return (Mathf.RoundToInt(100f - (100f - min) * mult), Mathf.RoundToInt(100f - (100f - min) * mult));
		case ItemAffix.EnhanceMethod.Mult:
			if (isMult)
			{
				return (Mathf.RoundToInt(100f + (max - 100f) * mult), Mathf.RoundToInt(100f + (max - 100f) * mult));
			}
			return (Mathf.RoundToInt(max * mult), Mathf.RoundToInt(max * mult));
		case ItemAffix.EnhanceMethod.MaxRangeAndAddOne:
			return (max + 1, max + 1);
		default:
			return (min, max);
		}
	}

	/// <summary>
	/// Same as the overload above, except that mult-style scaling is picked whenever max is above
	/// 100 instead of by a flag. For example, max 100 with mult 1.5 falls to the plain branch and
	/// gives 150.
	/// </summary>
	public static (int, int) GetEnhancedRange(ItemAffix.EnhanceMethod method, int min, int max, float mult = 1f)
	{
		switch (method)
		{
		case ItemAffix.EnhanceMethod.MaxRangeAndMult:
			if (max > 100f)
			{
				return (Mathf.RoundToInt(100f + (max - 100f) * mult), Mathf.RoundToInt(100f + (max - 100f) * mult));
			}
			return (Mathf.RoundToInt(max * mult), Mathf.RoundToInt(max * mult));
		case ItemAffix.EnhanceMethod.MinRangeAndDivide:
			return (Mathf.RoundToInt(100f - (100f - min) * mult), Mathf.RoundToInt(100f - (100f - min) * mult));
		case ItemAffix.EnhanceMethod.Mult:
			if (max > 100f)
			{
				return (Mathf.RoundToInt(100f + (max - 100f) * mult), Mathf.RoundToInt(100f + (max - 100f) * mult));
			}
			return (Mathf.RoundToInt(max * mult), Mathf.RoundToInt(max * mult));
		case ItemAffix.EnhanceMethod.MaxRangeAndAddOne:
			return (max + 1, max + 1);
		default:
			return (min, max);
		}
	}

	/// <summary>
	/// A fontSize of -1 means no size tag. Each attribute becomes one bullet line ending in "\n",
	/// after its key is split into a lookup id and an effect or condition name.
	/// </summary>
	public string ParseSkillAttributes(Skill skill, int fontSize = -1)
	{
		string text = "";
		if (fontSize != -1)
		{
			text = text + "<size=" + fontSize + ">";
		}
		foreach (string key in skill.SkillApplicationAttributes.skillAttributes.Keys)
		{
			int attributeValue = skill.SkillApplicationAttributes.skillAttributes[key];
			int secondaryValue = -1;
			string value = key;
			string secondaryString = "";
			if (key == "Dmg mult per dist")
			{
				// The paired maximum must be present in the attributes. It is passed less 100, so
				// 150 becomes 50.
				secondaryValue = skill.SkillApplicationAttributes.skillAttributes["Max dmg mult per dist"] - 100;
			}
			else if (key == "Dmg mult per skill usage")
			{
				secondaryValue = skill.SkillApplicationAttributes.skillAttributes["Max dmg mult per skill usage"] - 100;
			}
			else if (key.Contains("Damage mult on ") || key.Contains("Heal mult on ") || key.Contains("Shield mult on ") || key.Contains("Restore ap on ") || key.Contains("Auto-attack dmg mult on "))
			{
				// Splits the key after the first "on " into the prefix that ParseEffectAttribute
				// matches (for example "Damage mult on ") and the effect name in secondaryString.
				int splitIndex = key.IndexOf("on") + 3;
				if (splitIndex < key.Length)
				{
					secondaryString = key.Substring(splitIndex);
					value = key.Remove(splitIndex, secondaryString.Length);
				}
			}
			else if (key.Contains("Mult on "))
			{
				// Same split as above. The text before "Mult" is then also removed, so a key such
				// as "Power Mult on Burn" becomes id "Mult on " with "Burn" as the effect name.
				int splitIndex = key.IndexOf("on") + 3;
				if (splitIndex < key.Length)
				{
					secondaryString = key.Substring(splitIndex);
					value = key.Remove(splitIndex, secondaryString.Length);
					value = value.Remove(0, key.IndexOf("Mult"));
				}
			}
			else if (key.Contains("Damage mult if caster "))
			{
				// Splits after "caster " in the same way, leaving the condition in secondaryString.
				int splitIndex = key.IndexOf("caster") + 7;
				if (splitIndex < key.Length)
				{
					secondaryString = key.Substring(splitIndex);
					value = key.Remove(splitIndex, secondaryString.Length);
				}
			}
			// These keys store plain amounts, and the +100 cancels ParseEffectAttribute's
			// subtraction. For example, a stored 1 prints as 1.
			if (key.Contains("Reduce ap cost if max ap") || key.Contains("Reduce ap cost if max hp") || key.Contains("Reduce ap cost if awakened") || key.Contains("Restore cd if max ap") || key.Contains("Reduce ap cost under hp") || key.Contains("Skill chance spawn holy ground") || key.Contains("Reduce ap cost if max instability"))
			{
				attributeValue += 100;
			}
			// The sprite tag puts a bullet icon before each line.
			text = text + "<sprite name=\"AffixBulletPoint\"> " + ParseEffectAttribute(value, attributeValue, secondaryValue, secondaryString) + "\n";
		}
		if (fontSize != -1)
		{
			text += "</size>";
		}
		return text;
	}

	/// <summary>
	/// Wraps the dictionary overload in an optional size tag. A fontSize of -1 means no tag.
	/// </summary>
	public string ParseEffectAttributes(Effect effect, int fontSize = -1)
	{
		string text = "";
		if (fontSize != -1)
		{
			text = text + "<size=" + fontSize + ">";
		}
		text += ParseEffectAttributes(effect.EffectApplicationAttributes.effectAttributes);
		if (fontSize != -1)
		{
			text += "</size>";
		}
		return text;
	}

	/// <summary>
	/// Works the same way as the skill version, with two differences: the maximum entries get no
	/// line of their own because their base entry shows them, and different keys get the +100
	/// shift.
	/// </summary>
	public string ParseEffectAttributes(Dictionary<string, int> effectAttributes)
	{
		string text = "";
		foreach (string key in effectAttributes.Keys)
		{
			int attributeValue = effectAttributes[key];
			int secondaryValue = -1;
			string value = key;
			string secondaryString = "";
			if (key == "Dmg mult per dist")
			{
				// The matching maximum key must be present, and it is passed less 100.
				secondaryValue = effectAttributes["Max dmg mult per dist"] - 100;
			}
			else if (key == "Dmg mult per skill usage")
			{
				secondaryValue = effectAttributes["Max dmg mult per skill usage"] - 100;
			}
			else if (key.Contains("Damage mult on ") || key.Contains("Heal mult on ") || key.Contains("Shield mult on ") || key.Contains("Restore ap on ") || key.Contains("Auto-attack dmg mult on "))
			{
				int splitIndex = key.IndexOf("on") + 3;
				if (splitIndex < key.Length)
				{
					secondaryString = key.Substring(splitIndex);
					value = key.Remove(splitIndex, secondaryString.Length);
				}
			}
			else if (key.Contains("Mult on "))
			{
				int splitIndex = key.IndexOf("on") + 3;
				if (splitIndex < key.Length)
				{
					secondaryString = key.Substring(splitIndex);
					value = key.Remove(splitIndex, secondaryString.Length);
					value = value.Remove(0, key.IndexOf("Mult"));
				}
			}
			else if (key.Contains("Damage mult if caster "))
			{
				int splitIndex = key.IndexOf("caster") + 7;
				if (splitIndex < key.Length)
				{
					secondaryString = key.Substring(splitIndex);
					value = key.Remove(splitIndex, secondaryString.Length);
				}
			}
			if (key != "Max dmg mult per dist" && key != "Max dmg mult per skill usage")
			{
				// Per-kill restores store plain amounts, so 100 is added to cancel the subtraction
				// in ParseEffectAttribute.
				if (key.Contains("Restore cd per kill") || key.Contains("Restore ap per kill"))
				{
					attributeValue += 100;
				}
				text = text + "<sprite name=\"AffixBulletPoint\"> " + ParseEffectAttribute(value, attributeValue, secondaryValue, secondaryString) + "\n";
			}
		}
		return text;
	}

	/// <summary>
	/// value arrives on a scale where 100 is neutral and is turned into an offset first. The
	/// localization key is the id with its spaces removed, so "Push flat dmg" looks up
	/// "parseEffectAttr_Pushflatdmg". isDummy writes "x", or "y" for the secondary value.
	/// </summary>
	private string ParseEffectAttribute(string id, int value, int secondaryValue = -1, string secondaryString = "", bool isDummy = false)
	{
		value -= 100;
		string text = Singleton<LocUtility>.Instance.GetLocStringText("parseEffectAttr_" + id.Replace(" ", ""));
		switch (id)
		{
		case "Dmg mult per extra foe hit":
		case "Dmg mult on single target":
		case "Power mult on single target":
		case "Power mult per target hit":
		case "Dmg mult per inst cost":
		case "Dmg mult if no foe within 1":
		case "Dmg mult if out of los":
		case "Dmg mult per inst spent":
		case "Dmg mult per instability lvl":
		case "Melee dmg mult":
		case "Dmg mult per cd":
		case "Dmg mult per dot":
		case "Heal mult if shielded":
		case "Reduce ap cost under hp":
		case "Reduce ap cost if max hp":
		case "Reduce ap cost if max instability":
		case "Reduce ap cost if max ap":
		case "Restore cd if max ap":
		case "Reduce ap cost if awakened":
		case "Ap cost reduced by affliction stacks":
		case "Skill can be reused on kill":
		case "Damage multiplier for tick on application":
		case "Skill chance spawn holy ground":
		case "Push flat dmg":
		case "Pushed entity max hp dmg":
		case "Shield for each cleanse":
		case "Restore x ap on marked kill":
		case "Shield yourself shield allies":
		case "Shield per tile removed":
		case "Flat hp per tile removed":
		case "Enemy on cleared tile takes dmg":
		case "Swell after x tiles removed":
		case "Reducing cd to zero grants shield":
		case "Refund ap if at least x cd reach zero":
		case "Chance to reduce cd one more":
		case "Supercharge any effect":
		case "Supercharged skill cost x more":
		case "Supercharged skill cost x less":
		case "Dash chance to avoid tile effects":
		case "Disable dmg if resisted":
		case "Positive lasting grants overcharge against dmg":
		case "Effect summon has more hp":
		case "Awareness per tile removed":
		case "Movement bonus range if hasted":
		case "Restore ap if cleansed":
			// These ids print the offset value, so 125 is written as "25", and the sign comes
			// through unchanged.
			text = text.Replace("{value}", isDummy ? "x" : value.ToString());
			return text;
		case "Dmg mult per missing hp":
			// Undoes the offset and shows thousandths, so 1500 is written as "1.50".
			text = text.Replace("{value}", isDummy ? "x" : ((value + 100) * 0.001f).ToString("0.00"));
			return text;
		case "Dmg mult per dist":
		case "Dmg mult per skill usage":
			text = text.Replace("{value}", isDummy ? "x" : value.ToString());
			text = text.Replace("{secondaryValue}", isDummy ? "y" : secondaryValue.ToString());
			return text;
		case "Damage mult if caster ":
		case "Damage mult on ":
		case "Auto-attack dmg mult on ":
		case "Heal mult on ":
		case "Shield mult on ":
		case "Dmg mult while under ":
		case "Dmg mult with ":
			{
				// Uses the effect's localized label when one is found. "Instant damage" always
				// uses the strike label. If the lookup gives no text, the raw name from the key is
				// kept.
				string effectLabel = DescriptionParser.GetEffectInfo(secondaryString)?.effectLabel ?? "";
				effectLabel = ((!(secondaryString == "Instant damage")) ? Singleton<LocUtility>.Instance.GetLocStringText(effectLabel) : Singleton<LocUtility>.Instance.GetLocStringText("label_Strike"));
				if (!string.IsNullOrEmpty(effectLabel))
				{
					secondaryString = effectLabel;
				}
				text = text.Replace("{value}", isDummy ? "x" : value.ToString());
				text = text.Replace("{secondaryString}", secondaryString);
				return text;
			}
		case "Ignores dmg res %":
			// Restores the original value, because this attribute is stored as a plain percentage.
			text = text.Replace("{value}", isDummy ? "x" : (value + 100).ToString());
			return text;
		case "Heal mult per missing hp":
			text = text.Replace("{value}", isDummy ? "x" : ((value + 100) * 0.001f).ToString("0.00"));
			return text;
		case "Mult":
		case "Explosive dmg mult on push":
		case "Thorn dmg mult":
		case "Mult if target is not caster":
		case "Restore ap":
		case "Restore ap per kill":
		case "Restore cd per kill":
		case "Mult awareness on kill":
		case "Skill power mult per 500 hp":
		case "Skill power mult per alert or unyielding turns":
		case "Skill power mult per tile moved to":
		case "Skill power mult if awakened":
		case "Heal gives shield":
		case "Overcharge on expiration":
		case "Shield on expiration":
			// The absolute value is printed, so 80 and 120 both become "20". The direction has to
			// come from the localized template.
			text = text.Replace("{value}", isDummy ? "x" : Mathf.Abs(value).ToString());
			return text;
		case "Mult on ":
		case "Restore ap on ":
			{
				string effectLabel = DescriptionParser.GetEffectInfo(secondaryString)?.effectLabel ?? "";
				effectLabel = Singleton<LocUtility>.Instance.GetLocStringText(effectLabel);
				if (!string.IsNullOrEmpty(effectLabel))
				{
					secondaryString = effectLabel;
				}
				// A value still above 100 after the first subtraction is reduced again. For
				// example, an input of 250 becomes 150 and then 50.
				if (value > 100)
				{
					value -= 100;
				}
				text = text.Replace("{value}", isDummy ? "x" : Mathf.Abs(value).ToString());
				text = text.Replace("{secondaryString}", secondaryString);
				return text;
			}
		case "Thorn dmg % max hp":
			// Restores the original stored value and prints it without a sign.
			text = text.Replace("{value}", isDummy ? "x" : Mathf.Abs(value + 100).ToString());
			return text;
		// Flag attributes have no number, and their template is returned as it is.
		case "Ignores reflection":
		case "Explosives goes through":
		case "Dash goes through entities":
		case "Restored ap can overflow":
		case "Instant kill ally summons":
			return text;
		default:
			// Other ids return their localized text when CollectionsUtility.NullOrEmpty reports it
			// as non-empty, and the fixed error text otherwise.
			if (!CollectionsUtility.NullOrEmpty(text))
			{
				return text;
			}
			return "ERROR, UNKNOWN EFFECT ATTRIBUTE TYPE";
		}
	}
}
