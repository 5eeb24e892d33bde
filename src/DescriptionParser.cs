/*
 * Turns game data such as effects, skills, persistent status effects, passive modifiers, affixes
 * and assorted enums into localized TextMeshPro rich-text strings for tooltips and menus. Awake
 * fills static color and prefix tables and static database references, so the static helpers
 * (ColoredText, GetDamageText, GetAttributeInfo and the rest) work only after some instance's
 * Awake has run. ParseEffect and ParsePersistentEffect follow one pattern: fetch a localized
 * template keyed by the effect's MethodName, then replace placeholders such as {colorCode},
 * {value} and {duration} with colors and with numbers read from modifiers or from the live entity.
 * Affix text is handed to AffixDescriptionParser, and persistent effects that name a caster need
 * InitializeTranspositionManagers to have been called first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Transposition.MapEditor;
using Mitevel.TurnBasedEncounter;
using Mitevel.Collections;

public partial class DescriptionParser : MonoBehaviour
{
    /// <summary>
    /// Source of every color code placed in _colors during Awake. It must be assigned in the
    /// inspector, because every entry of the color table reads a field from it.
    /// </summary>
    [SerializeField]
    private UIGraphicsScriptableObject _uiGraphicsSo;
    
    /// <summary>
    /// Layout constants used by ParseSkill and ParseEffect: a four-space indent and a CRLF line
    /// break placed between sections of a description.
    /// </summary>
    const string TAB = "    ";
    const string NEWLINE = "\r\n";
    
    /// <summary>
    /// Static so that static helpers such as ParseEffectMethod and GetAttributeInfo can reach it.
    /// It is written by Awake, so the most recent instance to wake decides which database they use.
    /// </summary>
    private static GameDataDatabase _gameDataDb;
    /// <summary>
    /// Game state used to read the player character's attributes, for example Discipline for
    /// "Unbending discipline" and Phantom duration for summons.
    /// </summary>
    private GameState _gameState;
    
    /// <summary>
    /// Receives all affix and effect-attribute formatting for effects, skills and items. It is
    /// created in Awake and used by ParseEffect, ParseSkill, ParseSkillAffixes, ParseEffectAffixes
    /// and the item affix methods.
    /// </summary>
    private AffixDescriptionParser _affixDescriptionParser;
    /// <summary>
    /// Null until InitializeTranspositionManagers runs. Oppress and Hyper-empathy in
    /// ParsePersistentEffect append "ERROR" while it is null, and Taunt reads it directly to
    /// resolve the caster's name.
    /// </summary>
    private TurnBasedEncounterManager _tbeManager;

    /// <summary>
    /// Maps each DescColorType to the color code that ColoredText places after "&lt;color=#".
    /// Several keys share one source color; Damage, Enemy and Debuff all read highlightPink. Any
    /// DescColorType looked up but missing here makes the dictionary indexer throw
    /// KeyNotFoundException.
    /// </summary>
    private static Dictionary<DescColorType, string> _colors;
    /// <summary>
    /// Labels returned by GetSynapseTypePrefix. Only the three synapse types filled in Awake have
    /// an entry.
    /// </summary>
    private static Dictionary<SynapseType, string> _synapseTypePrefixes;
    
    /// <summary>
    /// Static display toggles, so one value is shared by every instance and every caller.
    /// </summary>
    public static bool ShowAltInfos = false;
    public static bool AlwaysShowItemRolls = false;
    public static bool ShowAvailableAffixes = false;

    #region Descriptions
    /// <summary>
    /// Unity calls this before the parser is used. It builds the affix parser, finds the database
    /// and game state with FindObjectOfType, which returns null if no such object is active, and
    /// refills both static tables. The tables are static, so a second instance waking later
    /// replaces them.
    /// </summary>
    void Awake()
    {
        _affixDescriptionParser = new AffixDescriptionParser();

        _gameDataDb = FindObjectOfType<GameDataDatabase>();
        _gameState = FindObjectOfType<GameState>();

        // Each entry converts a color from the graphics asset into a code string through
        // GetColorCode. The dictionary initializer adds keys one by one, so listing the same key
        // twice would throw during Awake.
        _colors = new Dictionary<DescColorType, string>
        {
            {DescColorType.Gameplay, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.chargedInstant)},
            {DescColorType.Damage, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.highlightPink)},
            {DescColorType.Healing, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.positiveGreen)},
            {DescColorType.Enemy, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.highlightPink)},
            {DescColorType.Ally, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.positiveGreen)},
            {DescColorType.Self, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.titleWhite)},
            {DescColorType.Tile, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.highlightBlue)},
            {DescColorType.Awareness, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.highlightBlue)},
            {DescColorType.Debuff, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.highlightPink)},
            {DescColorType.damagePain, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.painDamageColor)},
            {DescColorType.damageFear, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.fearDamageColor)},
            {DescColorType.damageGrief, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.griefDamageColor)},
            {DescColorType.damagePure, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.pureDamageColor)},
            {DescColorType.normal, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.normalGrey)},
            {DescColorType.uncommon, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.uncommonGreen)},
            {DescColorType.rare, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.rareBlue)},
            {DescColorType.epic, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.epicPurple)},
            {DescColorType.legendary, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.legendaryGold)},
            {DescColorType.neutral, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.neutralYellow)},
            {DescColorType.grey, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.labelGrey)},
            {DescColorType.gradeSpecial, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.synapseDiscCostGradeSpecial)},
            {DescColorType.gradeS, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.synapseDiscCostGradeS)},
            {DescColorType.gradeA, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.synapseDiscCostGradeA)},
            {DescColorType.gradeB, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.synapseDiscCostGradeB)},
            {DescColorType.gradeC, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.synapseDiscCostGradeC)},
            {DescColorType.gradeD, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.synapseDiscCostGradeD)},
            {DescColorType.gradeE, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.synapseDiscCostGradeE)},
            {DescColorType.gradeF, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.synapseDiscCostGradeF)},
            {DescColorType.hp, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.hpColor)},
            {DescColorType.instability, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.instabilityRed)},
            {DescColorType.white, _uiGraphicsSo.GetColorCode(_uiGraphicsSo.titleWhite)},
        };

        // Fixed English prefixes for the three synapse types. Any other SynapseType value has no
        // entry here.
        _synapseTypePrefixes = new Dictionary<SynapseType, string>
        {
            {SynapseType.FORM, "Form: "},
            {SynapseType.EFFECT, "Effect: "},
            {SynapseType.EFFICIENCY, "Efficiency: "}
        };
    }

    /// <summary>
    /// Stores the encounter manager that ParsePersistentEffect uses to turn source ids into caster
    /// entities. Call it once an encounter exists and before any persistent Oppress, Hyper-empathy
    /// or Taunt text is built.
    /// </summary>
    public void InitializeTranspositionManagers(TurnBasedEncounterManager tbeManager)
    {
        _tbeManager = tbeManager;
    }
    
    /// <summary>
    /// Builds the tooltip text for one effect. optionalTargetType left at its default of 0 means
    /// the effect's own TargetType is used. showAffix appends effect-attribute text at
    /// affixFontSize, or at 32 when that is 0 or less. showTargetTypes appends a "Targets" line.
    /// containingSkill is read only by the Summoning case, which also turns the target line off.
    /// </summary>
    public string ParseEffect(Effect effect, EffectTargetType optionalTargetType = default, bool showAffix = false, int affixFontSize = 0, bool showTargetTypes = true, Skill containingSkill = null)
    {
        // A null effect yields an empty string instead of throwing, so callers can pass missing
        // effects straight through.
        var desc = "";
        if (effect == null)
        {
            return desc;
        }
        
        // Shared accumulators for the switch below. durationValue sums integral modifier values
        // and floatValue sums fractional ones. Cases that need more than one total reset
        // floatValue to 0 between sums.
        var durationValue = (long) 0.0;
        var floatValue = (float) 0.0;
        // Both lists start empty so that every variable is definitely assigned. The cases that use
        // them replace them with lists returned by the effect.
        var itemizableModifiers = new List<Modifier>();
        var instantModifiers = new List<Modifier>();

        // Template key is "parseEffect_" plus the method name. Every Replace below uses ?. so a
        // null template stays null instead of throwing, and the later += concatenations treat a
        // null string as empty.
        desc = Singleton<LocUtility>.Instance.GetLocStringText("parseEffect_" + effect.MethodName);
        
        // Each case fills the placeholders its template expects. A MethodName that no case lists
        // keeps the template exactly as it was fetched.
        switch (effect.MethodName)
        {
            // These methods need only the general gameplay color; their templates carry no
            // numbers.
            case "Force field":
            case "Effect aura tenacious":
            case "Effect aura thorns":
            case "Effect aura berserk":
            case "Summoned":
            case "On death push":
            case "Tenacious":
            case "Light-footed":
            case "Teleport":
            case "Position swap":
            case "Decontaminate":
            case "Fortify":
            case "Recuperate":
            case "Therapy":
            case "Cleanse":
            case "Sludge":
            case "Dash":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                break;
            // Debuff-colored templates with no value.
            case "Effect aura dmg down":
            case "Time bomb stun":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                break;
            
            // Pain-typed on-death and trigger effects take the pain damage color, which keeps them
            // visually tied to GetDamageText's pain output.
            case "On death pain dmg":
            case "On death bleed":
            case "On death fracture":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.damagePain]);
                break;
            
            case "On death fear dmg":
            case "Oppress on hit":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.damageFear]);
                break;
            
            case "On death grief dmg":
            case "On death poison":
            case "On death toxic":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.damageGrief]);
                break;
            
            case "Rebirth":
            case "Clear water":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                break;
            
            case "Doom":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Enemy]);
                break;
            
            // These three templates show only a duration and get no color substitution.
            case "Furtive":
            case "Taunt":
            case "Immaterial":
                // ParseEffectDuration turns -1 into "-" and logs an error for 0 or other
                // negatives, returning an empty string in that case.
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;
            
            // Gameplay color plus duration for each of these control and state effects.
            case "Stun":
            case "Dormant":
            case "Unyielding":
            case "Silence":
            case "Vocal":
            case "Disarm":
            case "Deft":
            case "Root":
            case "Swift":
            case "Numb":
            case "Alert":
            case "Double next move":
            case "Shadowed":
            case "Reflective":
            case "Fleeting":
            case "Mark":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Reads the first two duration modifiers of attribute "Shield" as the low and high
            // ends of a range. The effect must carry at least two, or indexing the list throws
            // ArgumentOutOfRangeException.
            case "Shield":
                itemizableModifiers = effect.GetDurationModifiers("Shield");
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{valueMin}", itemizableModifiers[0].Value.ToString());
                desc = desc?.Replace("{valueMax}", itemizableModifiers[1].Value.ToString());
                break;

            // Sums every "Damage multiplier" duration modifier and shows the gain as a percentage.
            // Example: a single modifier of 1.25 gives (1.25 - 1) * 100 = 25, and "N0" prints it
            // with no decimals and culture-specific grouping.
            case "Damage up":
                foreach (var dmgMult in effect.GetDurationModifiers("Damage multiplier"))
                {
                    floatValue += (float) dmgMult.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{value}", ((floatValue - 1f) * 100f).ToString("N0"));
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Damage reduction modifiers are summed and printed as they are, so two modifiers of
            // 10 and 5 show 15.
            case "Damage reduction up":
                foreach (var dmgRed in effect.GetDurationModifiers("Damage reduction"))
                {
                    floatValue += (float) dmgRed.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{value}", floatValue.ToString("N0"));
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Each multiplier contributes its shortfall from 1. Example: 0.8 adds 0.2, and 0.2 *
            // 100 is rounded by Mathf.RoundToInt, so float noise such as 20.000002 still prints
            // 20.
            case "Damage down":
                foreach (var dmgMult in effect.GetDurationModifiers("Damage multiplier"))
                {
                    floatValue += 1f - (float) dmgMult.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                desc = desc?.Replace("{value}", Mathf.RoundToInt(floatValue * 100f).ToString("N0"));
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // The summed reduction is negated before printing, so a modifier of -10 reads as 10.
            case "Damage reduction down":
                foreach (var dmgRed in effect.GetDurationModifiers("Damage reduction"))
                {
                    floatValue += (float) dmgRed.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                desc = desc?.Replace("{value}", (-floatValue).ToString("N0"));
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Values are cast to long and summed, so the healing change is printed as a whole
            // number.
            case "Healing up":
                foreach (var health in effect.GetDurationModifiers("Healing multiplier"))
                {
                    durationValue += (long) health.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{value}", durationValue.ToString());
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Mathf.Abs turns a summed -30 into 30, leaving the sign for the template wording to
            // convey.
            case "Healing down":
                foreach (var health in effect.GetDurationModifiers("Healing multiplier"))
                {
                    durationValue += (long) health.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                desc = desc?.Replace("{value}", Mathf.Abs(durationValue).ToString());
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Same arithmetic as "Damage up" applied to "DoT multiplier": 1.4 becomes (1.4 - 1) *
            // 100 = 40.
            case "DoT up":
                foreach (var affMult in effect.GetDurationModifiers("DoT multiplier"))
                {
                    floatValue += (float) affMult.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{value}", ((floatValue - 1f) * 100f).ToString("N0"));
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // The shortfall is turned into a percentage inside the loop and the total is then
            // negated. Example: one modifier of 0.7 adds (1 - 0.7) * 100 = 30, and -30 is what
            // gets formatted.
            case "DoT down":
                foreach (var affMult in effect.GetDurationModifiers("DoT multiplier"))
                {
                    floatValue += (1f - (float) affMult.Value) * 100f;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                desc = desc?.Replace("{value}", (-floatValue).ToString("N0"));
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Affliction resistance modifiers are summed and printed directly with "N0".
            case "DoT res up":
                foreach (var affRes in effect.GetDurationModifiers("Affliction res"))
                {
                    floatValue += (float) affRes.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{value}", floatValue.ToString("N0"));
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Same sum as "DoT res up", printed negated, so -15 reads as 15.
            case "DoT res down":
                foreach (var affRes in effect.GetDurationModifiers("Affliction res"))
                {
                    floatValue += (float) affRes.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                desc = desc?.Replace("{value}", (-floatValue).ToString("N0"));
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Each value is cast to long before being added to the float total, so any fractional
            // part of a move-speed modifier is dropped. The total prints with the default float
            // ToString.
            case "Mspd up":
                foreach (var move in effect.GetDurationModifiers("Move speed"))
                {
                    floatValue += (long) move.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{value}", floatValue.ToString());
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            case "Mspd down":
                foreach (var move in effect.GetDurationModifiers("Move speed"))
                {
                    floatValue += (long) move.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                desc = desc?.Replace("{value}", floatValue.ToString());
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Shows two numbers: the damage gain from summed "Damage multiplier" values and, as
            // value2, (1 - summed reduction) * 100. Example: a multiplier of 1.5 gives 50, and a
            // reduction sum of 0.25 gives 75.
            case "Berzerk":
                foreach (var dmgMult in effect.GetDurationModifiers("Damage multiplier"))
                {
                    floatValue += (float) dmgMult.Value;
                }
                // Declared with var inside this switch section. C# gives every section of a switch
                // one shared scope, which is why the Trance case below assigns dmgFloat without
                // declaring it.
                var dmgFloat = 0f;
                foreach (var dmgRed in effect.GetDurationModifiers("Damage reduction"))
                {
                    dmgFloat += (float) dmgRed.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                desc = desc?.Replace("{colorCode3}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{value}", ((floatValue - 1f) * 100f).ToString("N0"));
                desc = desc?.Replace("{value2}", ((1f - dmgFloat) * 100f).ToString("N0"));
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Same layout as Berzerk, but value comes from "DoT multiplier" instead of "Damage
            // multiplier".
            case "Trance":
                foreach (var dmgMult in effect.GetDurationModifiers("DoT multiplier"))
                {
                    floatValue += (float) dmgMult.Value;
                }
                dmgFloat = 0f;
                foreach (var dmgRed in effect.GetDurationModifiers("Damage reduction"))
                {
                    dmgFloat += (float) dmgRed.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                desc = desc?.Replace("{colorCode3}", _colors[DescColorType.Gameplay]);
                
                desc = desc?.Replace("{value}", ((floatValue - 1f) * 100f).ToString("N0"));
                desc = desc?.Replace("{value2}", ((1f - dmgFloat) * 100f).ToString("N0"));
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Two independent percentages. floatValue is reset to 0 after the healing sum so the
            // shielding total does not include it: healing 1.2 and shielding 1.3 give 20 and 30.
            case "Avatar":
                foreach (var healMult in effect.GetDurationModifiers("Healing multiplier"))
                {
                    floatValue += (float) healMult.Value;
                }
                desc = desc?.Replace("{value}", ((floatValue - 1f) * 100f).ToString("N0"));
                floatValue = 0f;
                foreach (var shldMult in effect.GetDurationModifiers("Shielding multiplier"))
                {
                    floatValue += (float) shldMult.Value;
                }
                desc = desc?.Replace("{value2}", ((floatValue - 1f) * 100f).ToString("N0"));
                
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{colorCode3}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;
            
            // Only the damage gain is numeric; the three color slots are still filled because the
            // template uses them.
            case "Apotheosis":
                foreach (var dmgMult in effect.GetDurationModifiers("Damage multiplier"))
                {
                    floatValue += (float) dmgMult.Value;
                }
                desc = desc?.Replace("{value}", ((floatValue - 1f) * 100f).ToString("N0"));
                
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{colorCode3}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Four sums, each reset before the next. value and value2 are gains over 1, while
            // value3 and value4 use 1 minus the sum. Example: a damage multiplier of 0.9 gives
            // value3 = 10.
            case "Shelter":
                foreach (var dmgRed in effect.GetDurationModifiers("Damage reduction"))
                {
                    floatValue += (float) dmgRed.Value;
                }
                desc = desc?.Replace("{value}", ((floatValue - 1f) * 100f).ToString("N0"));
                floatValue = 0f;
                foreach (var shldMult in effect.GetDurationModifiers("Shielding multiplier"))
                {
                    floatValue += (float) shldMult.Value;
                }
                desc = desc?.Replace("{value2}", ((floatValue - 1f) * 100f).ToString("N0"));
                floatValue = 0f;
                foreach (var dmgMult in effect.GetDurationModifiers("Damage multiplier"))
                {
                    floatValue += (float) dmgMult.Value;
                }
                desc = desc?.Replace("{value3}", ((1f - floatValue) * 100f).ToString("N0"));
                floatValue = 0f;
                foreach (var affMult in effect.GetDurationModifiers("DoT multiplier"))
                {
                    floatValue += (float) affMult.Value;
                }
                desc = desc?.Replace("{value4}", ((1f - floatValue) * 100f).ToString("N0"));
                
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Enemy]);
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;
            
            // Discards the localized template and builds English text, coloring each skill id and
            // joining them with ", ". Two modifiers "A" and "B" give "Casts A, B at the end of the
            // effect".
            case "Cast skill on end":
                desc = "Casts ";
                
                instantModifiers = effect.GetOnEndingModifiers("Cast skill");
                for (var i = 0; i < instantModifiers.Count; i++)
                {
                    desc += ColoredText((string) instantModifiers[i].Value);
                    if (i < instantModifiers.Count - 1) desc += ", ";
                }
                
                desc += " at the end of the effect";
                break;
            
            // Sums every "Shield" duration modifier into one barrier amount.
            case "Barrier":
                foreach (var barrier in effect.GetDurationModifiers("Shield"))
                {
                    durationValue += (long) barrier.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{value}", durationValue.ToString());
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Unlike Berzerk, this case puts no duration into the text. multValue is kept apart
            // from floatValue so value2 is computed only from the damage multipliers.
            case "Cover":
                foreach (var dmgRed in effect.GetDurationModifiers("Damage reduction"))
                {
                    floatValue += (float) dmgRed.Value;
                }
                desc = desc?.Replace("{value}", ((floatValue - 1f) * 100f).ToString("N0"));
                var multValue = 0f;
                foreach (var dmgMult in effect.GetDurationModifiers("Damage multiplier"))
                {
                    multValue += (float) dmgMult.Value;
                }
                desc = desc?.Replace("{value2}", ((1f - multValue) * 100f).ToString("N0"));
                
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                desc = desc?.Replace("{colorCode3}", _colors[DescColorType.Gameplay]);
                break;

            // Thorned, Vengeful and Rhytmic each sum one integral duration attribute and pair a
            // gameplay color with a damage or gameplay second color.
            case "Thorned":
                foreach (var thorn in effect.GetDurationModifiers("Thorned"))
                {
                    durationValue += (long) thorn.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.damagePure]);
                desc = desc?.Replace("{value}", durationValue.ToString("N0"));
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            case "Vengeful":
                foreach (var vengeful in effect.GetDurationModifiers("Vengeful"))
                {
                    durationValue += (long) vengeful.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.damagePain]);
                desc = desc?.Replace("{value}", durationValue.ToString("N0"));
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            case "Rhytmic":
                foreach (var rhytm in effect.GetDurationModifiers("Available instants"))
                {
                    durationValue += (long) rhytm.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{value}", durationValue.ToString());
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Grief-colored range from the first two on-tick "Hp" modifiers. Fewer than two
            // modifiers makes the indexer throw.
            case "Poison":
            case "Toxic":
                itemizableModifiers = effect.GetOnTickModifiers("Hp");
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.damageGrief]);
                desc = desc?.Replace("{valueMin}", itemizableModifiers[0].Value.ToString());
                desc = desc?.Replace("{valueMax}", itemizableModifiers[1].Value.ToString());
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Same two-value range as Poison, in the pain color.
            case "Bleed":
            case "Fracture":
                itemizableModifiers = effect.GetOnTickModifiers("Hp");
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.damagePain]);
                desc = desc?.Replace("{valueMin}", itemizableModifiers[0].Value.ToString());
                desc = desc?.Replace("{valueMax}", itemizableModifiers[1].Value.ToString());
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            case "Oppress":
                itemizableModifiers = effect.GetOnTickModifiers("Hp");
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.damageFear]);
                desc = desc?.Replace("{valueMin}", itemizableModifiers[0].Value.ToString());
                desc = desc?.Replace("{valueMax}", itemizableModifiers[1].Value.ToString());
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Reads "Hp percent" on-tick modifiers instead of "Hp", so the two numbers are
            // percentages rather than flat amounts.
            case "Hyper-empathy":
                itemizableModifiers = effect.GetOnTickModifiers("Hp percent");
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.damageFear]);
                desc = desc?.Replace("{valueMin}", itemizableModifiers[0].Value.ToString());
                desc = desc?.Replace("{valueMax}", itemizableModifiers[1].Value.ToString());
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Regen sums every on-tick "Hp" modifier into one per-tick value.
            case "Regen":
                foreach (var regen in effect.GetOnTickModifiers("Hp"))
                {
                    durationValue += (long) regen.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{value}", durationValue.ToString());
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Sums the on-tick "Available instants" modifiers into the per-tick amount shown.
            case "Awake":
                foreach (var inst in effect.GetOnTickModifiers("Available instants"))
                {
                    durationValue += (long) inst.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{value}", durationValue.ToString());
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            case "Daze":
                foreach (var daze in effect.GetDurationModifiers("Daze"))
                {
                    durationValue += (long) daze.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Enemy]);
                desc = desc?.Replace("{value}", durationValue.ToString());
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;
            
            // Takes two separate on-tick values, not a min/max range, and fills four color slots.
            // At least two "Hp" on-tick modifiers must exist.
            case "Foul ground":
                itemizableModifiers = effect.GetOnTickModifiers("Hp");
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Ally]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.damagePure]);
                desc = desc?.Replace("{colorCode3}", _colors[DescColorType.Enemy]);
                desc = desc?.Replace("{colorCode4}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{value}", itemizableModifiers[0].Value.ToString());
                desc = desc?.Replace("{value2}", itemizableModifiers[1].Value.ToString());
                break;
            
            case "Silent melody":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Ally]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                break;
            
            // Only the first "Hp" modifier is read; value2 is always the literal 10.
            case "Fiery ground":
            case "Holy ground":
                itemizableModifiers = effect.GetOnTickModifiers("Hp");
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.damagePure]);
                desc = desc?.Replace("{value}", itemizableModifiers[0].Value.ToString());
                desc = desc?.Replace("{value2}", 10.ToString());
                break;
                
            case "Haze":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Ally]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                desc = desc?.Replace("{colorCode3}", _colors[DescColorType.Enemy]);
                desc = desc?.Replace("{colorCode4}", _colors[DescColorType.Gameplay]);
                break;
            
            case "Thick haze":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Ally]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                desc = desc?.Replace("{colorCode3}", _colors[DescColorType.Enemy]);
                desc = desc?.Replace("{colorCode4}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{colorCode5}", _colors[DescColorType.Healing]);
                break;
            
            case "Corruption":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Ally]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                break;
            
            // The damage type is stored as a number in the first "Dmg type" modifier and cast to
            // DamageType. When there is no "Count" modifier the hit count is 1; otherwise count is
            // a long taken from the first one.
            case "Instant damage":
                itemizableModifiers = effect.GetOnApplicationModifiers("Hp");
                var dealtDmgType = (DamageType) (long)effect.GetOnApplicationModifiers("Dmg type")[0].Value;
                var count = effect.GetOnApplicationModifiers("Count").NullOrEmpty() ? 1 : (long) effect.GetOnApplicationModifiers("Count")[0].Value;
                if (count == 1)
                {
                    // With one "Hp" modifier the same value is passed twice, so GetDamageText
                    // prints a range such as "50-50". With two it prints "50-80".
                    desc = desc?.Replace("{value}", GetDamageText(dealtDmgType, (long) itemizableModifiers[0].Value, itemizableModifiers.Count > 1 ? (long) itemizableModifiers[1].Value : (long) itemizableModifiers[0].Value));
                }
                else
                {
                    // For several hits the "multi" template replaces the original one, and each
                    // total is split by long integer division. Example: 100 and 130 over 3 hits
                    // give 33 and 43 per hit, and value2 shows 3.
                    desc = Singleton<LocUtility>.Instance.GetLocStringText("parseEffect_Instant damage multi");
                    var aoePart = (long) itemizableModifiers[0].Value / count;
                    var avsPart = itemizableModifiers.Count > 1 ? (long) itemizableModifiers[1].Value / count : aoePart;
                    desc = desc?.Replace("{value}", GetDamageText(dealtDmgType, aoePart, avsPart));
                    desc = desc?.Replace("{value2}", count.ToString());
                }

                break;

            // Instant heal needs two "Hp" application modifiers for its min and max.
            case "Instant heal":
                itemizableModifiers = effect.GetOnApplicationModifiers("Hp");
                desc = desc?.Replace("{valueMin}", itemizableModifiers[0].Value.ToString());
                desc = desc?.Replace("{valueMax}", itemizableModifiers[1].Value.ToString());
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                break;

            // Expects three "Hp" modifiers: the first two form the damage range and the third goes
            // into value2.
            case "Instant lifesteal":
                itemizableModifiers = effect.GetOnApplicationModifiers("Hp");
                var stoleDmgType = (DamageType) (long)effect.GetOnApplicationModifiers("Dmg type")[0].Value;
                desc = desc?.Replace("{value}", GetDamageText(stoleDmgType, (long) itemizableModifiers[0].Value, (long) itemizableModifiers[1].Value));
                desc = desc?.Replace("{value2}", itemizableModifiers[2].Value.ToString());
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                break;
            
            // Value is the first "Hp percent" application modifier truncated to a whole number.
            // The color follows the damage type; a type not listed in the inner switch leaves
            // {colorCode} untouched.
            case "Blood burst":
            case "Shield bash":
                itemizableModifiers = effect.GetOnApplicationModifiers("Hp percent");
                var dmgType = (DamageType) (long)effect.GetOnApplicationModifiers("Dmg type")[0].Value;
                desc = desc?.Replace("{value2}", GetDamageTypeText(dmgType));
                desc = desc?.Replace("{value}", ((long) itemizableModifiers[0].Value).ToString());
                switch (dmgType)
                {
                    case DamageType.pain:
                        desc = desc?.Replace("{colorCode}", _colors[DescColorType.damagePain]);
                        break;
                    case DamageType.fear:
                        desc = desc?.Replace("{colorCode}", _colors[DescColorType.damageFear]);
                        break;
                    case DamageType.grief:
                        desc = desc?.Replace("{colorCode}", _colors[DescColorType.damageGrief]);
                        break;
                    case DamageType.pure:
                        desc = desc?.Replace("{colorCode}", _colors[DescColorType.damagePure]);
                        break;
                    case DamageType.unknown:
                        desc = desc?.Replace("{colorCode}", _colors[DescColorType.white]);
                        break;
                }
                break;

            // The percentage comes from a duration modifier, while the damage type still comes
            // from the on-application "Dmg type" modifier. The color rules match Blood burst.
            case "Shriek":
                itemizableModifiers = effect.GetDurationModifiers("Hp percent");
                dmgType = (DamageType) (long)effect.GetOnApplicationModifiers("Dmg type")[0].Value;
                desc = desc?.Replace("{value2}", GetDamageTypeText(dmgType));
                desc = desc?.Replace("{value}", ((long) itemizableModifiers[0].Value).ToString());
                switch (dmgType)
                {
                    case DamageType.pain:
                        desc = desc?.Replace("{colorCode}", _colors[DescColorType.damagePain]);
                        break;
                    case DamageType.fear:
                        desc = desc?.Replace("{colorCode}", _colors[DescColorType.damageFear]);
                        break;
                    case DamageType.grief:
                        desc = desc?.Replace("{colorCode}", _colors[DescColorType.damageGrief]);
                        break;
                    case DamageType.pure:
                        desc = desc?.Replace("{colorCode}", _colors[DescColorType.damagePure]);
                        break;
                    case DamageType.unknown:
                        desc = desc?.Replace("{colorCode}", _colors[DescColorType.white]);
                        break;
                }

                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;

            // Shows the first "Hp percent" duration modifier as a whole number together with the
            // duration.
            case "Analysis":
                itemizableModifiers = effect.GetDurationModifiers("Hp percent");
                desc = desc?.Replace("{value}", ((long) itemizableModifiers[0].Value).ToString());
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{duration}", ParseEffectDuration(effect.Duration));
                break;
            
            // GetDamageText gets no second value, so its default of -1 prints a single number
            // rather than a range.
            case "Explode poison":
                itemizableModifiers = effect.GetOnApplicationModifiers("Hp");
                var explodedDmgType = (DamageType) (long)effect.GetOnApplicationModifiers("Dmg type")[0].Value;
                desc = desc?.Replace("{value}", GetDamageText(explodedDmgType, (long) itemizableModifiers[0].Value));
                break;

            // Sums every "Charged instants" application modifier.
            case "Charge":
                foreach (var mark in effect.GetOnApplicationModifiers("Charged instants"))
                {
                    durationValue += (long) mark.Value;
                }
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{value}", durationValue.ToString());
                break;

            // Reduce cds, Restore AP and the two cases after them read the first one or two
            // application modifiers directly; a missing modifier makes the indexer throw.
            case "Reduce cds":
                itemizableModifiers = effect.GetOnApplicationModifiers("Reduce cds");
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{value}", itemizableModifiers[0].Value.ToString());
                break;

            case "Shed skin":
                itemizableModifiers = effect.GetOnApplicationModifiers("Hp");
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{value}", itemizableModifiers[0].Value.ToString());
                break;

            // The sign of the first "Move" modifier selects the template. Positive values use the
            // pull text; zero or negative values use the push text with the sign flipped, so -2 is
            // shown as a push of 2.
            case "Push pull":
                var moveMod = (long) effect.GetOnApplicationModifiers("Move")[0].Value;
                if (moveMod > 0)
                {
                    desc = Singleton<LocUtility>.Instance.GetLocStringText("parseEffect_Pull");
                    desc = desc?.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                    desc = desc?.Replace("{value}", moveMod.ToString());
                }
                else
                {
                    desc = Singleton<LocUtility>.Instance.GetLocStringText("parseEffect_Push");
                    desc = desc?.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                    desc = desc?.Replace("{value}", (-1L * moveMod).ToString());
                }
                break;

            case "Restore AP":
                itemizableModifiers = effect.GetOnApplicationModifiers("Available instants");
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{value}", itemizableModifiers[0].Value.ToString());
                break;
            
            case "Restore ap cost plus":
                itemizableModifiers = effect.GetOnApplicationModifiers("Available instants");
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{value}", itemizableModifiers[0].Value.ToString());
                desc = desc?.Replace("{value2}", itemizableModifiers[1].Value.ToString());
                break;

            case "All in":
                itemizableModifiers = effect.GetOnApplicationModifiers("Available instants");
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                desc = desc?.Replace("{value}", itemizableModifiers[0].Value.ToString());
                break;

            case "Carcass":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Ally]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                desc = desc?.Replace("{colorCode3}", _colors[DescColorType.Enemy]);
                desc = desc?.Replace("{colorCode4}", _colors[DescColorType.Healing]);
                break;

            case "Tearpool":
                desc = desc?.Replace("{colorCode}", _colors[DescColorType.Enemy]);
                desc = desc?.Replace("{colorCode2}", _colors[DescColorType.Healing]);
                desc = desc?.Replace("{colorCode3}", _colors[DescColorType.Gameplay]);
                desc = desc?.Replace("{colorCode4}", _colors[DescColorType.neutral]);
                desc = desc?.Replace("{colorCode5}", _colors[DescColorType.Debuff]);
                break;

            // Only the "Flow" and "Flow_AllyOnly" tile effects swap in their own template; any
            // other tile effect keeps the template fetched at the top.
            case "Create tile effect":
                var tileEffect = (string) effect.GetOnApplicationModifiers("Tile effect")[0].Value;
                if (tileEffect == "Flow" || tileEffect == "Flow_AllyOnly")
                {
                    desc = Singleton<LocUtility>.Instance.GetLocStringText("parseEffect_Create tile effectFlow");
                    desc = desc?.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                }
                break;

            // Stacks come from the player character's Discipline attribute, not from the effect.
            // Example: max 20000 and current 8000 give floor(12000 / 5000) = 2.
            case "Unbending discipline":
                var disciplineStacks = Mathf.FloorToInt((_gameState.characterState.characterData.ActualEntity.GetAttribute("Discipline").MaxValue - _gameState.characterState.characterData.ActualEntity.GetAttribute("Discipline").CurrentValue) / 5000f);
                desc = desc?.Replace("{value}", disciplineStacks.ToString());
                break;
            
            // Summon text replaces the target list. Without custom summon parameters on the
            // containing skill, the summoned id is read from "Summon entity", or from "Summon
            // actor" when the first list is empty.
            case "Summoning":
                showTargetTypes = false;
                
                if (containingSkill?.SkillCustomSummonParameters == null)
                {
                    var dur = effect.GetOnApplicationModifiers("Summon entity");
                    var isActor = false;
                    if (dur.NullOrEmpty())
                    {
                        dur = effect.GetOnApplicationModifiers("Summon actor");
                        isActor = true;
                    }
                    var entityId = (string) dur[0].Value;
                    var entity = isActor ? _gameDataDb.GetActorInstance(entityId) : _gameDataDb.GetEntityInstance(entityId);
                    // The displayed lifetime comes from the player's "Phantom duration" attribute,
                    // not from the effect. The break inside this if leaves the Summoning case
                    // early.
                    var entDuration = _gameState.characterState.characterData.ActualEntity.GetAttribute("Phantom duration").CurrentValue;
                    desc = Singleton<LocUtility>.Instance.GetLocStringText("parseEffect_SummoningPhantom");
                    desc = desc?.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                    desc = desc?.Replace("{value}", entity.Name);
                    desc = desc?.Replace("{value2}", entDuration.ToString());
                    break;
                }
            
                // With custom parameters the summon id is resolved as an actor when the database
                // has one of that id, otherwise as an entity.
                Skill skillOnDeath = null;
                TranspositionEntity bodyEntity = null;
                if (_gameDataDb.ExistsActor(containingSkill.SkillCustomSummonParameters.summonId))
                {
                    bodyEntity = _gameDataDb.GetActorInstance(containingSkill.SkillCustomSummonParameters.summonId);
                    // For actors, the skill described is the first one whose AI goal is not
                    // STOCKPILE; List.Find returns null when none matches.
                    skillOnDeath = ((TranspositionActor) bodyEntity).GetSkills().Find(
                         x => x.SkillAIInformation.SkillAiGoal != AIGoal.STOCKPILE);
                }
                else
                {
                    bodyEntity = _gameDataDb.GetEntityInstance(containingSkill.SkillCustomSummonParameters.summonId);
                    // Entities name their described skill through OnDeathSkillId.
                    skillOnDeath = _gameDataDb.GetSkillInstance(bodyEntity.OnDeathSkillId);
                }
                
                // Impulse-tagged bodies get their own template. These Replace calls use plain .
                // rather than ?., so a missing template throws here instead of yielding null.
                if ((bodyEntity.Tags & TranspositionEntity.EntityTags.impulse) != 0)
                {
                    desc = Singleton<LocUtility>.Instance.GetLocStringText("parseEffect_SummoningImpulse");
                    desc = desc.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                }
                else
                {
                    desc = desc.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                    desc = desc.Replace("{value}", bodyEntity.Name);
                    desc = desc.Replace("{value2}", containingSkill.SkillCustomSummonParameters.summonDurationOverride.ToString());
                    // A positive AP cost override wins; zero or less falls back to the described
                    // skill's InstantCost. Example: override 0 and InstantCost 2 give 2. The value
                    // is shown only when the skill has no casting delay.
                    var actualSummonCost = containingSkill.SkillCustomSummonParameters.summonSkillApCostOverride > 0
                        ? containingSkill.SkillCustomSummonParameters.summonSkillApCostOverride
                        : skillOnDeath.InstantCost;
                    // A positive casting delay shows the delay in turns; a zero delay shows the AP
                    // cost instead. Both sentences name the described skill.
                    if (skillOnDeath.CastingDelay > 0)
                    {
                        var charge = Singleton<LocUtility>.Instance.GetLocStringText(
                            "parseEffect_SummoningCastingDelayNot0");
                        charge = charge.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                        charge = charge.Replace("{value}", skillOnDeath.CastingDelay.ToString());
                        charge = charge.Replace("{value2}", skillOnDeath.Name);
                        desc += charge;
                    }
                    else
                    {
                        var charge = Singleton<LocUtility>.Instance.GetLocStringText(
                            "parseEffect_SummoningCastingDelay0");
                        charge = charge.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                        charge = charge.Replace("{value}", actualSummonCost.ToString());
                        charge = charge.Replace("{value2}", skillOnDeath.Name);
                        desc += charge;
                    }
                }
                // Immobile non-impulse summons get the immobile sentence, mobile non-impulse
                // summons get a targeting sentence, and impulses get neither.
                if ((bodyEntity.Tags & TranspositionEntity.EntityTags.immobile) != 0 && (bodyEntity.Tags & TranspositionEntity.EntityTags.impulse) == 0)
                {
                    desc += Singleton<LocUtility>.Instance.GetLocStringText("parseEffect_SummoningImmobile");
                } else if ((bodyEntity.Tags & TranspositionEntity.EntityTags.impulse) == 0)
                {
                    string targeting;
                    // The team constraint override picks which localized targeting phrase, and
                    // which color, goes into the mobile sentence; any value other than allies,
                    // enemies or player uses the default two-color phrase.
                    switch (containingSkill.SkillCustomSummonParameters.aiTargetTeamConstraintOverride)
                    {
                        case Condition.eTeam.allies:
                            targeting = Singleton<LocUtility>.Instance.GetLocStringText("targetingConstraint_Allies")
                                .Replace("{colorCode}", _colors[DescColorType.Ally]);
                            break;
                        case Condition.eTeam.enemies:
                            targeting = Singleton<LocUtility>.Instance.GetLocStringText("targetingConstraint_Enemies")
                                .Replace("{colorCode}", _colors[DescColorType.Enemy]);
                            break;
                        case Condition.eTeam.player:
                            targeting = Singleton<LocUtility>.Instance.GetLocStringText("targetingConstraint_You")
                                .Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                            break;
                        default:
                            targeting = Singleton<LocUtility>.Instance.GetLocStringText("targetingConstraint_Default")
                                .Replace("{colorCode}", _colors[DescColorType.Ally])
                                .Replace("{colorCode2}", _colors[DescColorType.Enemy]);
                            break;
                    }

                    desc += Singleton<LocUtility>.Instance.GetLocStringText("parseEffect_SummoningMobile")
                        .Replace("{value}", targeting);
                }
                break;
        }

        // The flag checks are independent, so several groups can appear. Enemies, allies and self
        // are separated by ", ", while the tile text is appended with no separator. Example:
        // FOE|ALLY gives "Enemies, Allies".
        if (showTargetTypes) // add target type at the end
        {
            desc += NEWLINE + Singleton<LocUtility>.Instance.GetLocStringText("parseEffectLabel_Targets") + " ";
            // Zero means the caller left optionalTargetType at its default, so the effect's own
            // TargetType is used.
            var targetType = optionalTargetType == 0 ? effect.TargetType : optionalTargetType;
            var writtenSomething = false;
            if ((targetType & EffectTargetType.FOE) != 0)
            {
                writtenSomething = true;
                desc += Singleton<LocUtility>.Instance.GetLocStringText("targetingConstraint_Enemies")
                    .Replace("{colorCode}", _colors[DescColorType.Enemy]);
            }
            
            if ((targetType & EffectTargetType.ALLY) != 0)
            {
                if (writtenSomething)
                {
                    desc += ", ";
                }

                writtenSomething = true;
                desc += Singleton<LocUtility>.Instance.GetLocStringText("targetingConstraint_Allies")
                    .Replace("{colorCode}", _colors[DescColorType.Ally]);
            }

            if ((targetType & EffectTargetType.CASTER) != 0)
            {
                if (writtenSomething)
                {
                    desc += ", ";
                }

                writtenSomething = true;
                desc += Singleton<LocUtility>.Instance.GetLocStringText("targetingConstraint_Self")
                    .Replace("{colorCode}", _colors[DescColorType.Self]);
            }

            if ((targetType & EffectTargetType.TILE) != 0)
            {
                desc += Singleton<LocUtility>.Instance.GetLocStringText("targetingConstraint_EmptyTile")
                    .Replace("{colorCode}", _colors[DescColorType.Tile]);
            }
        }

        // Affix text is added only when the effect has at least one application attribute. A font
        // size of 0 or less falls back to 32.
        if (showAffix && effect.EffectApplicationAttributes.effectAttributes != null && effect.EffectApplicationAttributes.effectAttributes.Keys.Count > 0)
        {
            desc += NEWLINE;
            desc += _affixDescriptionParser.ParseEffectAttributes(effect, affixFontSize > 0 ? affixFontSize : 32);
        }

        return desc;
    }

    /// <summary>
    /// Each part is a bullet line ending in "\n", added in this order: skill attributes (at font
    /// size -1), shadow chance, summon passive-effect overrides, summon additive attributes, summon
    /// multiplicative attributes. A skill with none of them gives "".
    /// </summary>
    public string ParseSkillAffixes(Skill skill)
    {
        var result = "";
        if (skill.SkillApplicationAttributes.skillAttributes != null && skill.SkillApplicationAttributes.skillAttributes.Keys.Count > 0)
        {
            result += _affixDescriptionParser.ParseSkillAttributes(skill, -1);
        }

        // ShadowChance is formatted with "N0", so fractional chances are rounded for display.
        if (skill.ShadowChance > 0)
        {
            result += "<sprite name=\"AffixBulletPoint\"> " + 
                      Singleton<LocUtility>.Instance.GetLocStringText("affixModType_40").Replace("{value}", skill.ShadowChance.ToString("N0"))
                      + "\n";
        }
        
        if (skill.SkillCustomSummonParameters != null)
        {
            if (!skill.SkillCustomSummonParameters.summonPassiveEffectsOverride.NullOrEmpty())
            {
                // One bullet per overriding passive effect id, naming the effect through
                // ParseEffectMethod. Each id must exist in the database, because its MethodName is
                // read directly.
                foreach (var effId in skill.SkillCustomSummonParameters.summonPassiveEffectsOverride)
                {
                    var loc = Singleton<LocUtility>.Instance.GetLocStringText("affixModType_28");
                    result += "<sprite name=\"AffixBulletPoint\"> " + 
                              loc.Replace("{effectLabel}", ColoredText(ParseEffectMethod(_gameDataDb.GetEffectInstance(effId).MethodName)))
                              + "\n";
                }
            }
            
            if (!skill.SkillCustomSummonParameters.summonAddAttributes.NullOrEmpty())
            {
                foreach (var addMod in skill.SkillCustomSummonParameters.summonAddAttributes)
                {
                    // GetAttributeInfo returns null for unknown keys, and its fields are read
                    // right away, so every key here needs attribute info in the database.
                    var attInfo = GetAttributeInfo(addMod.Key);
                    // Negative values keep their own minus sign and every other value gets "+": 5
                    // gives "+5", 0 gives "+0", -3 gives "-3". Numerical attributes get a space
                    // after the number, all other value types get "% ".
                    result += "<sprite name=\"AffixBulletPoint\"> " + 
                              (addMod.Value < 0 ? addMod.Value.ToString() : "+" + addMod.Value) +
                              (attInfo.attributeValueType == Mitevel.Attribute.ValueType.Numerical ? " " : "% ") + 
                              Singleton<LocUtility>.Instance.GetLocStringText(attInfo.gearMenuLabel)
                              + "\n";
                }
            }
            
            if (!skill.SkillCustomSummonParameters.summonMultAttributes.NullOrEmpty())
            {
                foreach (var multMod in skill.SkillCustomSummonParameters.summonMultAttributes)
                {
                    var attInfo = GetAttributeInfo(multMod.Key);
                    // Multipliers are percentages of 100. Values under 100 use the decrease text
                    // with 100 - value (80 gives 20); 100 or more use the increase text with value
                    // - 100 (130 gives 30, 100 gives 0).
                    if (multMod.Value < 100)
                    {
                        result += "<sprite name=\"AffixBulletPoint\"> " +
                                  Singleton<LocUtility>.Instance.GetLocStringText("affixModType_32_1")
                                      .Replace("{value}", (100 - multMod.Value).ToString("N0"))
                                      .Replace("{attInfoLabel}", Singleton<LocUtility>.Instance.GetLocStringText(attInfo.gearMenuLabel))
                                  + "\n";
                    }
                    else
                    {
                        result += "<sprite name=\"AffixBulletPoint\"> " +
                                  Singleton<LocUtility>.Instance.GetLocStringText("affixModType_32_2")
                                      .Replace("{value}", (multMod.Value-100).ToString("N0"))
                                      .Replace("{attInfoLabel}", Singleton<LocUtility>.Instance.GetLocStringText(attInfo.gearMenuLabel))
                                  + "\n";
                    }
                }
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Returns only the effect-attribute text at font size -1, or "" when the effect has no
    /// application attributes.
    /// </summary>
    public string ParseEffectAffixes(Effect effect)
    {
        if (effect.EffectApplicationAttributes.effectAttributes != null && effect.EffectApplicationAttributes.effectAttributes.Keys.Count > 0)
        {
            return _affixDescriptionParser.ParseEffectAttributes(effect, -1);
        }

        return "";
    }
    
    /// <summary>
    /// Builds an English skill overview: optional awareness cost block, cost, cooldown and range on
    /// one tab-separated line, the skill description, then an "Effects:" list. A null skill gives
    /// "".
    /// </summary>
    public string ParseSkill(Skill skill)
    {
        if (skill == null)
        {
            return "";
        }
        
        var desc = "";
        // The awareness block appears only for a positive AwarenessCost and is bold and
        // awareness-colored.
        if (skill.AwarenessCost > 0)
        {
            desc += "<b>" + ColoredText("Awareness cost: " + skill.AwarenessCost, DescColorType.Awareness) + "</b>\n";
            desc += ColoredText("(Awareness is a limited resource, you won't be able to spam this skill at will)", DescColorType.Awareness) + "\n\n";
        }

        desc += "Cost: " + ColoredText(skill.InstantCost.ToString()) + TAB;
        desc += "Cooldown: " + ColoredText(skill.Cooldown.ToString()) + TAB;
        var range = ParseSkillRange(skill);
        desc += "Range: " + ColoredText(range)  + "\r\n\r\n";
        desc += skill.Description + "\r\n\r\n";
        desc += "Effects:\r\n";

        // Casting delay and the unobstructed requirement are listed as indented lines before the
        // per-effect entries.
        if (skill.CastingDelay > 0)
        {
            desc += TAB + ColoredText("Charges for " + skill.CastingDelay + " turn") + NEWLINE;
        }

        if (skill.DoesRequireUnobstructed)
        {
            desc += TAB + ColoredText("Blocked by decors") + NEWLINE;
        }

        for (var i = 0; i < skill.Effects.Count; i++)
        {
            Effect effect = skill.Effects[i];

            // showAffix is false, so this effect's affix text is appended below.
            desc += "    - " + ParseEffect(effect, showAffix: false);
           // This adds the same font-size-32 attribute text that ParseEffect would add with
           // showAffix, placed after the target line ParseEffect has already appended.
           if (effect.EffectApplicationAttributes.effectAttributes != null && effect.EffectApplicationAttributes.effectAttributes.Keys.Count > 0)
           {
               desc += NEWLINE;
               desc += _affixDescriptionParser.ParseEffectAttributes(effect, 32);
           }

            // Each effect entry ends with its own line break, so the list always ends in NEWLINE
            // when the skill has effects.
            desc += NEWLINE;
        }

        return desc;
    }

    /// <summary>
    /// Static so UI code can show range without an instance, but it reads nothing from the static
    /// tables. An orientation-following area reports its row count minus the center's x: 5 rows
    /// with center x 2 gives "3".
    /// </summary>
    public static string ParseSkillRange(Skill skill)
    {
        if (skill.DoesAoeFollowOrientation)
        {
            return (skill.AreaOfEffect.AOEMatrix.GetLength(0) - skill.AreaOfEffect.Center.x).ToString();
        }

        // A range of exactly 99 is shown as "omni"; any other range prints as its number.
        if (skill.Range == 99)
        {
            return "omni";
        }

        return skill.Range.ToString();
    }

    /// <summary>
    /// Positive durations print as numbers and -1 prints "-". Zero or any other negative value logs
    /// an error and returns an empty string, which leaves a gap in the text.
    /// </summary>
    public string ParseEffectDuration(int value)
    {
        if (value > 0)
        {
            return value.ToString();
        }
        
        if (value == -1)
        {
            return ("-");
        }
        
        WLog.LogError("Wrong value (" + value + ") in parse effect duration", WLog.LogLevel.fundamental);
        return "";
    }

    /// <summary>
    /// Key is "effectInfoPersLabel_" plus the effect info id with spaces removed, so "Damage up"
    /// becomes "effectInfoPersLabel_Damageup". GetEffectInfo must know the MethodName.
    /// </summary>
    public string ParsePersistentEffectName(Effect effect)
    {
        return Singleton<LocUtility>.Instance.GetLocStringText("effectInfoPersLabel_" + _gameDataDb.GetEffectInfo(effect.MethodName).Id.Replace(" ", ""));
    }
    
    /// <summary>
    /// Adds a stack count to the effect's persistent name when more than one source has stacked it
    /// on the entity. The lookup chain matches the one at the top of ParsePersistentEffect.
    /// </summary>
    public string ParsePersistentEffectNameWithStacks(Effect effect, TranspositionEntity entity)
    {
        IntEffectAttribute parentAttribute = null;
        // Nullable<EffectPackage> marks whether the entity has a lasting effect under this tag; an
        // absent tag leaves it null and the count at 0.
        EffectPackage? nullable = new EffectPackage?();
        if (entity.StatusComponent.ActiveLastingEffects.ContainsKey(effect.Tag))
        {
            nullable = new EffectPackage?(entity.StatusComponent.ActiveLastingEffects[effect.Tag]);
        }

        if (nullable != null && !string.IsNullOrEmpty(nullable.Value.EffectAttributeId))
        {
            // The indexer needs the attribute id to be present in EffectAttributes. The exact
            // GetType comparison skips subclasses of IntEffectAttribute, leaving the count at 0
            // for them.
            var effectAttribute = entity.StatusComponent.EffectAttributes[nullable.Value.EffectAttributeId];
            if (effectAttribute.GetType() == typeof(IntEffectAttribute))
            {
                parentAttribute = (IntEffectAttribute) effectAttribute;
            }
        }

        var sourceStackCount = parentAttribute?.GetSourceStackCount(effect.Tag) ?? 0;
        // Counts of 0 or 1 give the plain name; 3 gives "Name (3)".
        if (sourceStackCount < 2) return ParsePersistentEffectName(effect);
        return ParsePersistentEffectName(effect) + " (" + sourceStackCount + ")";
    }

    /// <summary>
    /// Describes an effect already applied to an entity. Most numbers come from the entity's live
    /// attributes or status component rather than from the effect's modifiers. The template key is
    /// "parsePersEffect_" plus MethodName, followed by optional stacks, duration and aura suffixes.
    /// </summary>
    public string ParsePersistentEffect(Effect effect, TranspositionEntity entity)
    {
        string result = "";
        var intermValue = (long) 0;
        var floatValue = (float) 0;
        // Chooses between the two duration suffixes at the end: true uses
        // "parsePersEffectDuration", false uses "parsePersEffectDurationFor".
        var oneOrDuration = false;
        
        IntEffectAttribute parentAttribute = null;
        EffectPackage? nullable = new EffectPackage?();
        if (entity.StatusComponent.ActiveLastingEffects.ContainsKey(effect.Tag))
        {
            nullable = new EffectPackage?(entity.StatusComponent.ActiveLastingEffects[effect.Tag]);
        }

        if (nullable != null && !string.IsNullOrEmpty(nullable.Value.EffectAttributeId))
        {
            var effectAttribute = entity.StatusComponent.EffectAttributes[nullable.Value.EffectAttributeId];
            if (effectAttribute.GetType() == typeof(IntEffectAttribute))
            {
                parentAttribute = (IntEffectAttribute) effectAttribute;
            }
        }

        // Same source stack count as ParsePersistentEffectNameWithStacks; it is used later to
        // append the stacks suffix.
        var sourceStackCount = parentAttribute?.GetSourceStackCount(effect.Tag) ?? 0;
        
        // Unlike ParseEffect, these Replace calls use plain ., so a missing template throws
        // instead of producing null.
        result = Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffect_" + effect.MethodName);
        switch (effect.MethodName)
        {
            // These templates need no substitution; only the choice of duration wording changes.
            case "Time bomb kill":
            case "Fading away":
                oneOrDuration = true;
                break;
            
            // Gameplay-colored states whose templates carry only a color placeholder.
            case "Stun":
            case "Unyielding":
            case "Silence":
            case "Vocal":
            case "Deft":
            case "Disarm":
            case "Root":
            case "Ground":
            case "Swift":
            case "Numb":
            case "Alert":
            case "Dormant":
            case "Towering":
            case "Double next move":
            case "On death push":
            case "Shadowed":
            case "Force field":
            case "Camouflage":
            case "Fireproof":
            case "Locked":
            case "Memory holder":
            case "Focus":
            case "Deception":
            case "Soul screened":
            case "On the watch":
            case "Concealed":
            case "Mark":
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                break;

            case "Sticky bomb pain dmg":
            case "Pain res up":
            case "On death pain dmg":
                result = result.Replace("{colorCode}", _colors[DescColorType.damagePain]);
                break;

            case "On death fear dmg":
            case "Fear res up":
            case "Oppress on hit":
            case "Hyper-empathy on hit":
                result = result.Replace("{colorCode}", _colors[DescColorType.damageFear]);
                break;

            case "On death grief dmg":
            case "Grief res up":
                result = result.Replace("{colorCode}", _colors[DescColorType.damageGrief]);
                break;

            case "Tenacious":
            case "Trail fiery ground":
            case "Trail foul ground":
                result = result.Replace("{colorCode}", _colors[DescColorType.damagePure]);
                break;

            // On-hit, on-death, trail and other harmful triggers share the debuff color.
            case "On death poison":
            case "On death bleed":
            case "On death fracture":
            case "On death toxic":
            case "On death slow":
            case "On death debuff":
            case "Provoke":
            case "Poison on hit":
            case "Toxic on hit":
            case "Bleed on hit":
            case "Fracture on hit":
            case "Break on hit":
            case "Blunt on hit":
            case "Vulnerability on hit":
            case "Silence on hit":
            case "Disarm on hit":
            case "Root on hit":
            case "Numb on hit":
            case "Push on hit":
            case "Doom on hit":
            case "Slow on hit":
            case "Stun on hit":
            case "Doomcaster":
            case "Corruption":
            case "Trail tearpool":
            case "Trail corruption":
            case "Trail haze":
            case "Trail sludge":
            case "Trail mines":
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                break;

            case "On death heal":
            case "On death swell":
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                break;

            // These cases set both a color and the oneOrDuration flag so the first duration
            // template is used.
            case "Fleeting":
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                oneOrDuration = true;
                break;
            case "Rebirth":
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                oneOrDuration = true;
                break;
            
            case "Doom":
            case "Time bomb stun":
            case "All in":
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                oneOrDuration = true;
                break;

            // Resurrection sickness shows a value stored on the entity's status component.
            case "Resurrection sickness":
                result = result.Replace("{value}", entity.StatusComponent.ResurrectionSicknessValue.ToString());
                break;

            case "Slumber":
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{colorCode2}", _colors[DescColorType.Healing]);
                break;

            // Daze still sums the effect's own "Daze" duration modifiers instead of reading the
            // entity.
            case "Daze":
                foreach (var daze in effect.GetDurationModifiers("Daze"))
                {
                    intermValue += (long) daze.Value;
                }
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", intermValue.ToString());
                break;

            // Shows the entity's whole current Shield attribute, which may include shield from
            // other sources.
            case "Shield":
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{value}", entity.GetAttribute("Shield").CurrentValue.ToString());
                break;

            // GetMultiplicativeModifier(effect.Tag) gives only this effect's factor on the
            // attribute. A factor of 1.3 shows 30; Damage down with 0.75 shows 25.
            case "Damage up":
                floatValue = entity.GetAttribute("Damage multiplier").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{value}", Mathf.RoundToInt((floatValue - 1f) * 100f).ToString());
                break;

            case "Damage down":
                floatValue = entity.GetAttribute("Damage multiplier").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                result = result.Replace("{value}", Mathf.RoundToInt((1f - floatValue) * 100f).ToString());
                break;

            // Additive reductions are rounded to whole numbers; the "down" variant negates first,
            // so -12.4 shows 12.
            case "Damage reduction up":
                floatValue = entity.GetAttribute("Damage reduction").GetAdditiveModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{value}", Mathf.RoundToInt(floatValue).ToString());
                break;

            case "Damage reduction down":
                floatValue = entity.GetAttribute("Damage reduction").GetAdditiveModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                result = result.Replace("{value}", Mathf.RoundToInt(-floatValue).ToString());
                break;

            // Healing up prints the absolute additive modifier, while Healing down prints it with
            // its sign.
            case "Healing up":
                intermValue = entity.GetAttribute("Healing multiplier").GetAdditiveModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{value}", Mathf.Abs(intermValue).ToString());
                break;

            case "Healing down":
                intermValue = entity.GetAttribute("Healing multiplier").GetAdditiveModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                result = result.Replace("{value}", intermValue.ToString());
                break;

            case "DoT up":
                floatValue = entity.GetAttribute("DoT multiplier").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{value}", Mathf.RoundToInt((floatValue - 1f) * 100f).ToString());
                break;

            case "DoT down":
                floatValue = entity.GetAttribute("DoT multiplier").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                result = result.Replace("{value}", Mathf.RoundToInt((1f - floatValue) * 100f).ToString());
                break;

            case "DoT res up":
                floatValue = entity.GetAttribute("Affliction res").GetAdditiveModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{value}", Mathf.RoundToInt(floatValue).ToString());
                break;

            case "DoT res down":
                floatValue = entity.GetAttribute("Affliction res").GetAdditiveModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                result = result.Replace("{value}", Mathf.RoundToInt(-floatValue).ToString());
                break;

            // Reach falls back to 0 when the effect has no "Interaction range" duration modifier.
            case "Reach":
                var reachMods = effect.GetDurationModifiers("Interaction range");
                if (reachMods != null && reachMods.Count > 0)
                {
                    intermValue = (long) reachMods[0].Value;
                }
                result = result.Replace("{value}", intermValue.ToString());
                break;
            
            // Each damage-over-time effect reads this source's current value from the entity's
            // IntEffectAttribute of the same name. The key must exist and hold that type, or the
            // indexer or cast throws.
            case "Poison":
                intermValue = ((IntEffectAttribute)entity.StatusComponent.EffectAttributes["Poison"]).GetSourceValue(effect.Tag);
                result = result.Replace("{value}", GetDamageText(DamageType.grief, intermValue));
                break;

            case "Toxic":
                intermValue = ((IntEffectAttribute)entity.StatusComponent.EffectAttributes["Toxic"]).GetSourceValue(effect.Tag);
                result = result.Replace("{value}", GetDamageText(DamageType.grief, intermValue));
                break;

            case "Bleed":
                intermValue = ((IntEffectAttribute)entity.StatusComponent.EffectAttributes["Bleed"]).GetSourceValue(effect.Tag);
                result = result.Replace("{value}", GetDamageText(DamageType.pain, intermValue));
                break;

            case "Fracture":
                intermValue = ((IntEffectAttribute)entity.StatusComponent.EffectAttributes["Fracture"]).GetSourceValue(effect.Tag);
                result = result.Replace("{value}", GetDamageText(DamageType.pain, intermValue));
                break;

            // Lists the caster and fear damage for the first source only, because the loop breaks
            // after one pass. It also writes the source count to the Unity console on each call.
            case "Oppress":
                var oppressAttribute = (IntEffectAttribute) entity.StatusComponent.EffectAttributes["Oppress"];
                if (_tbeManager != null)
                {
                    UnityEngine.Debug.Log("oppressAttribute.Sources.Count = " + oppressAttribute.Sources.Count);
                    foreach (var source in oppressAttribute.Sources.Keys)
                    {
                        var loopResult = Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffectOppressLoop");
                        intermValue = oppressAttribute.Sources[source].CurrentTotalValue;
                        // The source key is parsed back into an EntityID and resolved through the
                        // encounter manager to get the caster's name.
                        var caster = _tbeManager.GetEntity(EntityID.FromString(source));
                        loopResult = loopResult.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                        loopResult = loopResult.Replace("{casterName}", caster.Name);
                        loopResult = loopResult.Replace("{value}", GetDamageText(DamageType.fear, intermValue));
                        result += loopResult;
                        break;
                    }
                }
                else
                {
                    // Without an encounter manager no caster can be resolved, so the literal text
                    // "ERROR" is appended.
                    result += "ERROR";
                }
                break;

            // Same first-source-only pattern as Oppress; the value is the source's total printed
            // with the default float ToString.
            case "Hyper-empathy":
                var hyperAttribute = (IntEffectAttribute) entity.StatusComponent.EffectAttributes["Hyper-empathy"];
                if (_tbeManager != null)
                {

                    foreach (var source in hyperAttribute.Sources.Keys)
                    {
                        var loopResult = Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffectHyper-empathyLoop");
                        floatValue = hyperAttribute.Sources[source].CurrentTotalValue;
                        var caster = _tbeManager.GetEntity(EntityID.FromString(source));
                        loopResult = loopResult.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                        loopResult = loopResult.Replace("{colorCode2}", _colors[DescColorType.damageFear]);
                        loopResult = loopResult.Replace("{casterName}", caster.Name);
                        loopResult = loopResult.Replace("{value}", floatValue.ToString());
                        result += loopResult;
                        break;
                    }
                }
                else
                {
                    result += "ERROR";
                }
                break;

            // Always reads the live Regen amount. When the effect also has an on-tick "Hp percent"
            // modifier, the percent template replaces the default one, with the percentage as
            // value and the live amount as value2.
            case "Regen":
                intermValue = ((IntEffectAttribute)entity.StatusComponent.EffectAttributes["Regen"]).GetSourceValue(effect.Tag);
                var percentMods = effect.GetOnTickModifiers("Hp percent");
                if (percentMods != null && percentMods.Count > 0)
                {
                    result = Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffectRegenPercent");
                    result = result.Replace("{value}", ((long) percentMods[0].Value).ToString());
                    result = result.Replace("{value2}", intermValue.ToString());
                }
                else
                {
                    result = result.Replace("{value}", intermValue.ToString());
                }
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                break;

            // Move speed change is this effect's additive part, printed with its sign.
            case "Mspd up":
                floatValue = entity.GetAttribute("Move speed").GetAdditiveModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{value}", floatValue.ToString());
                break;

            case "Mspd down":
                floatValue = entity.GetAttribute("Move speed").GetAdditiveModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                result = result.Replace("{value}", floatValue.ToString());
                break;

            // Both numbers come from this effect's multiplicative factors: damage 1.5 shows 50,
            // and a damage-reduction factor of 0.75 shows 25 through (1 - factor) * 100.
            case "Berzerk":
                floatValue = entity.GetAttribute("Damage multiplier").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{value}", Mathf.RoundToInt((floatValue-1f)*100f).ToString());
                floatValue = entity.GetAttribute("Damage reduction").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                result = result.Replace("{colorCode3}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value2}", Mathf.RoundToInt((1f - floatValue)*100f).ToString());
                break;

            // Same arithmetic as Berzerk, but the template has no third color slot.
            case "Panicked":
                floatValue = entity.GetAttribute("Damage multiplier").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{value}", Mathf.RoundToInt((floatValue-1f)*100f).ToString());
                floatValue = entity.GetAttribute("Damage reduction").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                result = result.Replace("{value2}", Mathf.RoundToInt((1f - floatValue)*100f).ToString());
                break;

            case "Trance":
                floatValue = entity.GetAttribute("DoT multiplier").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{value}", Mathf.RoundToInt((floatValue-1f)*100f).ToString());
                floatValue = entity.GetAttribute("Damage reduction").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                result = result.Replace("{colorCode3}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value2}", Mathf.RoundToInt((1f - floatValue)*100f).ToString());
                break;

            case "Avatar":
                floatValue = entity.GetAttribute("Healing multiplier").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{value}", Mathf.RoundToInt((floatValue-1f)*100f).ToString());
                floatValue = entity.GetAttribute("Shielding multiplier").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{colorCode2}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value2}", Mathf.RoundToInt((floatValue-1f)*100f).ToString());
                break;
            
            // Unlike its neighbours this case sums the effect's own "Damage multiplier" modifiers,
            // in the same way ParseEffect does.
            case "Apotheosis":
                floatValue = 0f;
                foreach (var dmgMult in effect.GetDurationModifiers("Damage multiplier"))
                {
                    floatValue += (float) dmgMult.Value;
                }
                result = result.Replace("{value}", ((floatValue - 1f) * 100f).ToString("N0"));
                
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{colorCode2}", _colors[DescColorType.Healing]);
                result = result.Replace("{colorCode3}", _colors[DescColorType.Gameplay]);
                break;

            // Four factors are each rounded before "N0" formatting. value and value2 are gains
            // over 1, while value3 and value4 are shortfalls below 1.
            case "Shelter":
                floatValue = entity.GetAttribute("Damage reduction").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{value}", Mathf.RoundToInt((floatValue-1f)*100f).ToString("N0"));
                floatValue = entity.GetAttribute("Shielding multiplier").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{value2}", Mathf.RoundToInt((floatValue-1f)*100f).ToString("N0"));
                floatValue = entity.GetAttribute("Damage multiplier").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{value3}", Mathf.RoundToInt((1f - floatValue) * 100f).ToString("N0"));
                floatValue = entity.GetAttribute("DoT multiplier").GetMultiplicativeModifier(effect.Tag);
                result = result.Replace("{value4}", Mathf.RoundToInt((1f - floatValue) * 100f).ToString("N0"));
                
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                break;
            
            // Appends to the fetched template rather than replacing it, giving "... Will cast A, B
            // in " followed by the duration suffix, since oneOrDuration is set.
            case "Cast skill on end":
                result += "Will cast ";
                
                var instantModifiers = effect.GetOnEndingModifiers("Cast skill");
                for (var i = 0; i < instantModifiers.Count; i++)
                {
                    result += ColoredText((string) instantModifiers[i].Value);
                    if (i < instantModifiers.Count - 1) result += ", ";
                }
                
                result += " in ";
                
                oneOrDuration = true;
                break;

            // A barrier value of -1 selects the full-block template; any other value, such as 40,
            // uses the partial template with that number.
            case "Barrier":
                intermValue = entity.StatusComponent.BarrierValue;
                if (intermValue == -1)
                {
                    result = Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffectBarrierFullBlock");
                }
                else
                {
                    result = Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffectBarrierPartialBlock");
                    result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                    result = result.Replace("{value}", intermValue.ToString());
                }
                
                break;
            
            // The taunting caster is the first source of the entity's "Taunted" attribute. The id
            // is resolved through _tbeManager, so this case needs InitializeTranspositionManagers
            // to have run.
            case "Taunt":
                var casterId = EntityID.FromString(((BoolEffectAttribute) entity.StatusComponent.EffectAttributes["Taunted"]).Sources[0]);
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                
                result = result.Replace("{value}", _tbeManager.GetEntity(casterId).Name);
                break;

            // Same stack formula as ParseEffect: floor((max - current Discipline) / 5000) taken
            // from the player character.
            case "Unbending discipline":
                int stacks = Mathf.FloorToInt( (_gameState.characterState.characterData.ActualEntity.GetAttribute("Discipline").MaxValue - _gameState.characterState.characterData.ActualEntity.GetAttribute("Discipline").CurrentValue )/5000f );
                result = result.Replace("{value}", stacks.ToString());
            break;
            
            // Limitless shows its stored value times 5, so 3 gives 15.
            case "Limitless":
                result = result.Replace("{value}", (entity.StatusComponent.LimitlessValue*5).ToString());
                break;
                
            // Patience values are scaled and floored: an HP value of 0.456 gives 45, and a power
            // value of 7.5 gives 15.
            case "Patience hp":
                result = result.Replace("{value}", Mathf.FloorToInt(entity.StatusComponent.PatienceHPValue*100).ToString());
                break;
                
            case "Patience power":
                result = result.Replace("{value}", Mathf.FloorToInt(entity.StatusComponent.PatiencePowerValue*2).ToString());
                break;
                
            // Frenzy shows its stored value doubled.
            case "Frenzy":
                result = result.Replace("{value}", (entity.StatusComponent.FrenzyValue*2).ToString());
                break;
                
            // The maximum comes from an optional attribute and is 0 when the entity lacks it; the
            // current count comes from the status component.
            case "Summoner":
                var summonMax = entity.TryGetAttribute("Max summon count")?.CurrentValue ?? 0;
                var summonVal = entity.StatusComponent.SummonerValue;
                result = result.Replace("{value}", summonVal.ToString());
                result = result.Replace("{value2}", summonMax.ToString());
                break;
                
            // Same current-of-maximum pattern as Summoner, for demolitionist stacks.
            case "Demolitionist":
                long demolMax = entity.TryGetAttribute("Max demolitionist stacks")?.CurrentValue ?? 0;
                int demolVal = entity.StatusComponent.DemolitionistValue;
                result = result.Replace("{value}", demolVal.ToString());
                result = result.Replace("{value2}", demolMax.ToString());
                break;
                
            // value2 is floor(stacks * damage * 0.01). Example: 3 stacks with a damage value of 50
            // give floor(1.5) = 1.
            case "Analysis":
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", entity.StatusComponent.AnalysisValue.ToString());
                result = result.Replace("{value2}", Mathf.FloorToInt(entity.StatusComponent.AnalysisValue*entity.StatusComponent.AnalysisDamageValue*0.01f).ToString());
                oneOrDuration = true;
                break;
            
            case "Innocence":
                result = result.Replace("{value}", entity.StatusComponent.InnocenceDamageValue.ToString());
                break;
            
            // Prints the entity's "Hematophage % of max hp" attribute, or 0 when it is absent.
            case "Hematophage":
                result = result.Replace("{value}", (entity.TryGetAttribute("Hematophage % of max hp")?.CurrentValue ?? 0).ToString());
                break;
                
            // Same formula as Analysis, applied to the Shriek values.
            case "Shriek":
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", entity.StatusComponent.ShriekValue.ToString());
                result = result.Replace("{value2}", Mathf.FloorToInt(entity.StatusComponent.ShriekValue*entity.StatusComponent.ShriekDamageValue*0.01f).ToString());
                oneOrDuration = true;
                break;
            
            // Awake through Power hungry each print one status-component value with a fixed color.
            case "Awake":
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{value}", entity.StatusComponent.AwakeValue.ToString());
                break;
            
            case "Thorned":
                result = result.Replace("{colorCode}", _colors[DescColorType.damagePure]);
                result = result.Replace("{value}", entity.StatusComponent.ThornValue.ToString());
                break;
            
            case "Vengeful":
                result = result.Replace("{colorCode}", _colors[DescColorType.damagePain]);
                result = result.Replace("{value}", entity.StatusComponent.VengefulValue.ToString());
                break;
            
            case "Rhytmic":
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", (entity.StatusComponent.RhytmicValue).ToString());
                break;
            
            case "Power hungry":
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", entity.StatusComponent.PowerHungryValue.ToString());
                break;
            
            // The player's team gets the player template with the first "Hp" on-tick value in the
            // pure damage color; every other team keeps the default template with the second value
            // in the healing color.
            case "Foul ground":
                var foulgroundMods = effect.GetOnTickModifiers("Hp");
                if (entity.Team == EntityTeams.PLAYER) 
                {
                    result = Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffectFoulgroundPlayer");
                    result = result.Replace("{colorCode}", _colors[DescColorType.damagePure]);
                    result = result.Replace("{value}", foulgroundMods[0].Value.ToString());
                } 
                else
                {
                    result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                    result = result.Replace("{value}", foulgroundMods[1].Value.ToString());
                }
                break;
            
            case "Silent melody":
                result = result.Replace("{colorCode}", _colors[DescColorType.Ally]);
                result = result.Replace("{colorCode2}", _colors[DescColorType.Debuff]);

                break;
            
            // Only the first "Hp" modifier is shown; value2 is always the literal 10, as in
            // ParseEffect.
            case "Fiery ground":
            case "Holy ground":
                var modifiers = effect.GetOnTickModifiers("Hp");
                result = result.Replace("{colorCode}", _colors[DescColorType.damagePure]);
                result = result.Replace("{value}", modifiers[0].Value.ToString());
                result = result.Replace("{value2}", 10.ToString());
                break;
            
            // Haze and Thick haze swap to a player-specific debuff template when the affected
            // entity is on the player's team.
            case "Haze":
                if (entity.Team == EntityTeams.PLAYER) 
                {
                    result = Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffectHazePlayer");
                    result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                } 
                else
                {
                    result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                }

                break;
            
            case "Thick haze":
                if (entity.Team == EntityTeams.PLAYER) 
                {
                    result = Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffectThickhazePlayer");
                    result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                } 
                else
                {
                    result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                    result = result.Replace("{colorCode2}", _colors[DescColorType.Healing]);
                }

                break;
            
            // Raging shows this effect's additive part of "Pure res", rounded.
            case "Raging":
                floatValue = entity.GetAttribute("Pure res").GetAdditiveModifier(effect.Tag);
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                result = result.Replace("{value}", Mathf.RoundToInt(floatValue).ToString());
                break;
            
            
            // Helpful auras name the team of the entity carrying the effect.
            case "Effect aura tenacious":
            case "Effect aura undeath":
            case "Effect aura camouflage":
            case "Effect aura thorns":
            case "Effect aura berserk":
            case "Effect aura trance":
            case "Effect aura reflect dmg and reflective":
                result = result.Replace("{teamLabel}", GetLocalizedTeamLabel(entity.Team));
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                break;
            
            case "Effect aura dmg down":
            case "Effect aura silence":
            case "Effect aura poison":
            case "Effect aura trail foul ground":
                // These auras take their team from the first "Team" duration modifier, cast from
                // long to int before it reaches GetLocalizedTeamLabel.
                result = result.Replace("{teamLabel}", GetLocalizedTeamLabel((int)(long) effect.GetDurationModifiers("Team")[0].Value));
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                break;
            
            case "Effect aura dmg up":
            case "Effect aura resistances up":
            case "Effect aura hit res":
            case "Effect aura dot res":
            case "Effect aura dot dmg":
            case "Effect aura supercharge":
            case "Effect aura shadow":
            case "Effect aura rhytmic":
            case "Effect aura regen":
            case "Effect aura haste":
            case "Effect aura apotheosis":
                result = result.Replace("{teamLabel}", GetLocalizedTeamLabel(entity.Team));
                result = result.Replace("{colorCode}", _colors[DescColorType.Healing]);
                break;

            case "Effect aura root on hit":
                result = result.Replace("{teamLabel}", GetLocalizedTeamLabel(entity.Team));
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                break;
            
            case "Effect aura slow":
                // Fixed team numbers are passed straight to GetLocalizedTeamLabel, which returns
                // the player or mind label only when a number matches those EntityTeams constants
                // and the default label otherwise.
                result = result.Replace("{teamLabel}", GetLocalizedTeamLabel(0));
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                break;
            
            case "Effect aura trail corruption":
                result = result.Replace("{teamLabel}", GetLocalizedTeamLabel(-1));
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                break;
            
            // value is the rounded stack count and value2 is stacks * 0.2 rounded, so 12 stacks
            // give 12 and 2.
            case "Violence":
                var violenceStacks = entity.StatusComponent.ViolenceValue;
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", Mathf.RoundToInt(violenceStacks).ToString());
                result = result.Replace("{value2}", Mathf.RoundToInt(violenceStacks * 0.2f).ToString());
                break;
            
            case "Pragmatism":
                result = result.Replace("{colorCode}", _colors[DescColorType.damageFear]);
                result = result.Replace("{colorCode2}", _colors[DescColorType.Gameplay]);
                break;
            
            case "Sadism":
                result = result.Replace("{colorCode}", _colors[DescColorType.damageGrief]);
                result = result.Replace("{colorCode2}", _colors[DescColorType.Debuff]);
                break;
            
            // Distress shows its stack count times 10.
            case "Distress":
                var distressStacks = entity.StatusComponent.DistressValue;
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", Mathf.RoundToInt(distressStacks * 10).ToString());
                break;
            
            // Masochism and Abandon print fixed numbers next to one live status value; Abandon's
            // value3 is the constant 25.
            case "Masochism":
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", 5.ToString());
                result = result.Replace("{value2}", (entity.StatusComponent.MasochismValue*5).ToString());
                break;
            
            case "Abandon":
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", 1.ToString());
                result = result.Replace("{value2}", (entity.StatusComponent.AbandonValue).ToString());
                result = result.Replace("{value3}", (5*5).ToString());
                break;
            
            // Defile and Brittle put fixed numbers into the template; RoundToInt on an integer
            // leaves it unchanged.
            case "Defile":
                result = result.Replace("{value}", Mathf.RoundToInt(10).ToString());
                break;
            
            case "Brittle":
                result = result.Replace("{value}", Mathf.RoundToInt(-25).ToString());
                break;

            // Maturity shows a fixed 5 and the stack count times 5.
            case "Maturity":
                var maturityStacks = entity.StatusComponent.MaturityValue;
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", Mathf.RoundToInt(5).ToString());
                result = result.Replace("{value2}", Mathf.RoundToInt(maturityStacks * 5).ToString());
                break;
            
            // Player-team entities get an extra localized sentence appended after the color
            // replacement.
            case "Instability":
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                if (entity.Team == EntityTeams.PLAYER)
                {
                    result += Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffectInstabilityPlayer");
                }
                break;
            
            case "Silent choir":
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);

                break;
            // Reads the first "Hp" and "Damage multiplier" application modifiers. value is the Hp
            // value minus 100, so 130 shows 30, and value3 is the raw multiplier.
            case "Growth":
                intermValue = (long) effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Hp").Value - 100;
                floatValue = (float) effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Damage multiplier").Value;
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", intermValue.ToString());
                result = result.Replace("{value2}", 10.ToString());
                result = result.Replace("{value3}", floatValue.ToString());
                break;
                
            // Both numbers are negated on-application values, so a damage multiplier of -20 shows
            // 20.
            case "Infect":
                floatValue = -(float) effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Damage multiplier").Value;
                var floatValue2 = -(float) effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Damage reduction").Value;
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                result = result.Replace("{colorCode2}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", floatValue.ToString());
                result = result.Replace("{value2}", floatValue2.ToString());
                break;

            case "Darkness":
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                result = result.Replace("{colorCode2}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", 10.ToString());
                result = result.Replace("{value2}", 3.ToString());
                break;

            // Flesh bond searches the DurationModifiers list directly, while Bodyguard uses
            // GetDurationModifiers; both show the first "Flesh bond protected" value.
            case "Flesh bond":
                
                intermValue = (long) effect.DurationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Flesh bond protected").Value;
                result = result.Replace("{colorCode}", _colors[DescColorType.Gameplay]);
                result = result.Replace("{value}", intermValue.ToString());
                break;

            case "Bodyguard":
                result = result.Replace("{value}", ((long) effect.GetDurationModifiers("Flesh bond protected")[0].Value).ToString());
                break;

            case "Enthrall":
                result = result.Replace("{value}", 10.ToString());
                break;

            case "Enrapt listener":
                result = result.Replace("{value}", 2.ToString());
                break;
            
            case "Targeted":
            case "Undeath":
                result = result.Replace("{colorCode}", _colors[DescColorType.neutral]);
                break;
            
            // Emanating effects fill a {range} placeholder from their "Range" duration modifier.
            case "Emanate foul ground":
            case "Emanate silent melody":
            case "Emanate haze":
                intermValue = (long) effect.DurationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Range").Value;
                result = result.Replace("{colorCode}", _colors[DescColorType.Debuff]);
                result = result.Replace("{range}", intermValue.ToString());
                break;
            
            case "Emanate fiery ground":
            case "Emanate holy ground":
                intermValue = (long) effect.DurationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Range").Value;
                result = result.Replace("{colorCode}", _colors[DescColorType.damagePure]);
                result = result.Replace("{range}", intermValue.ToString());
                break;
        }
        
        // A stacks suffix is added only when two or more sources contribute.
        if (sourceStackCount > 1)
        {
            result += Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffectStacks").Replace("{value}", sourceStackCount.ToString());
        }

        // A duration of -1 adds no suffix; any other duration picks the template chosen by
        // oneOrDuration, colors it, then inserts the number.
        if (effect.Duration != -1)
        {
            result += ((oneOrDuration ? Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffectDuration") : 
                Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffectDurationFor"))
                .Replace("{colorCode}", _colors[DescColorType.Gameplay]))
                .Replace("{value}", effect.Duration.ToString());
        }

        // Effects applied by an aura get a final suffix saying so.
        if (effect.IsFromAura)
        {
            result += Singleton<LocUtility>.Instance.GetLocStringText("parsePersEffectFromAura").Replace("{colorCode}", _colors[DescColorType.Gameplay]);
        }

        return result;
    }

    /// <summary>
    /// Formats one passive modifier as an increase or decrease sentence or as a signed value.
    /// Attribute names that end in a trailing space are prefixes completed by
    /// appendedAttributeString, for example "Dmg mult with " plus a suffix.
    /// </summary>
    public string ParsePassiveModifier(PassiveModifier modifier)
    {
        var result = "";
        var attributeName = modifier.modifiedAttribute;

        switch (modifier.modifiedAttribute)
        {
            case "Disc cost mult w tag ":
            case "Dmg mult with ":
            case "Effect stacks ":
            case "Effect lifesteals ":
            case "Range mod w tag ":
            case "Dmg mult while under ":
            case "Min cd mod w tag ":
            case "Duration mod w tag ":
            case "Form summon attribute ":
                if (!string.IsNullOrEmpty(modifier.appendedAttributeString))
                {
                    attributeName += modifier.appendedAttributeString;
                }
                else
                {
                    // A prefix attribute with nothing appended is logged as an error and formatted
                    // using the bare prefix as its name.
                    WLog.LogError("Applying passive modifier to prefix attribute " + modifier.modifiedAttribute +
                                   " without any appended string value", WLog.LogLevel.fundamental);
                }
                break;
        }

        // Multipliers above 1 use the increase template and all others the decrease template.
        // value = round(f * 100 - 100): 1.25 gives 25, 0.8 gives -20, and exactly 1 gives 0 in the
        // decrease template.
        if (modifier.isMultiplier)
        {
            if (modifier.floatValue > 1f)
            {
                result += Singleton<LocUtility>.Instance.GetLocStringText("parseModifierAttribute_MultIncrease")
                    .Replace("{attributeInfo}", GetAttributeColoredLabelLocalized(GetAttributeInfo(attributeName)))
                    .Replace("{value}", Mathf.RoundToInt(modifier.floatValue * 100f - 100).ToString());
            }
            else
            {
                result += Singleton<LocUtility>.Instance.GetLocStringText("parseModifierAttribute_MultDecrease")
                    .Replace("{attributeInfo}", GetAttributeColoredLabelLocalized(GetAttributeInfo(attributeName)))
                    .Replace("{value}", Mathf.RoundToInt(modifier.floatValue * 100f - 100).ToString());
            }
        }
        else
        {
            // Flat values start with a space and get "+" only when positive: 5 gives " +5", -3
            // gives " -3", 0 gives " 0". Percentage attributes get "%" appended.
            result += modifier.intValue > 0 ? " +" : " ";
            result += modifier.intValue;
            if (GetAttributeInfo(attributeName).attributeValueType == Mitevel.Attribute.ValueType.Percentage)
            {
                result += "%";
            }

            // GetAttributeColoredLabelLocalized returns "" for attributes without info, so an
            // unknown name leaves only the number.
            result += " " + GetAttributeColoredLabelLocalized(GetAttributeInfo(attributeName));
        }

        return result;
    }
    
    
    /// <summary>
    /// A null list gives null, not an empty list; otherwise it returns one formatted line per affix
    /// in input order.
    /// </summary>
    public List<string> ParseItemAffixes(List<AffixData> affixes, GenericItem.eItemType itemType, Tier itemTier, int enhanceLevel, GameDataDatabase gameDataDb, string uniqueItemId)
    {
        if (affixes == null)
        {
            return null;
        }
        
        var result = new List<string>();
        foreach (var affix in affixes)
        {
            result.Add(_affixDescriptionParser.ParseAffix(affix, itemType, itemTier, enhanceLevel, gameDataDb, uniqueItemId));
        }

        return result;
    }
    
    /// <summary>
    /// Thin wrapper for callers that format a single affix, with optional ids passed through
    /// unchanged.
    /// </summary>
    public string ParseItemAffix(AffixData affix, GenericItem.eItemType itemType, Tier itemTier, int enhanceLevel, GameDataDatabase gameDataDb, string uniqueItemId = "", string affixId="")
    {
        return _affixDescriptionParser.ParseAffix(affix, itemType, itemTier, enhanceLevel, gameDataDb, uniqueItemId, affixId);
    }

    /// <summary>
    /// Returns the localized label of the attribute's info. An unknown attribute makes
    /// GetAttributeInfo return null before the label is read.
    /// </summary>
    public string ParseAttribute(string attribute)
    {
        return Singleton<LocUtility>.Instance.GetLocStringText(GetAttributeInfo(attribute).label);
    }
    #endregion
    

    /// <summary>
    /// Wraps text in a TextMeshPro color tag, giving "&lt;color=#" + code + "&gt;" + text +
    /// "&lt;/color&gt;". It reads the static table, so Awake must have run first.
    /// </summary>
    public static string ColoredText(string text, DescColorType type = DescColorType.Gameplay)
    {
        return "<color=#" + _colors[type] + ">" + text + "</color>";
    }

    /// <summary>
    /// The five listed qualities map to their rarity colors; any other Quality value keeps the
    /// gameplay color.
    /// </summary>
    public static string QualityColoredText(string text, Quality quality)
    {
        var colorType = DescColorType.Gameplay;
        switch (quality)
        {
            case Quality.NORMAL: colorType = DescColorType.normal; break;
            case Quality.UNCOMMON: colorType = DescColorType.uncommon; break;
            case Quality.RARE: colorType = DescColorType.rare; break;
            case Quality.EPIC: colorType = DescColorType.epic; break;
            case Quality.LEGENDARY: colorType = DescColorType.legendary; break;
        }
        return ColoredText(text, colorType);
    }

    /// <summary>
    /// "Instant damage" uses its own alternative loc key; every other method builds
    /// "effectInfoLabel_" plus the effect info id with spaces removed.
    /// </summary>
    public static string ParseEffectMethod(string effectMethod)
    {
        if (effectMethod == "Instant damage")
        {
            return Singleton<LocUtility>.Instance.GetLocStringText("altffectInfoLabel_Instantdamage");
        }
        return Singleton<LocUtility>.Instance.GetLocStringText("effectInfoLabel_" + _gameDataDb.GetEffectInfo(effectMethod).Id.Replace(" ", ""));
    }

    public static EffectInfo GetEffectInfo(string effectId)
    {
        return _gameDataDb.GetEffectInfo(effectId);
    }
    
    /// <summary>
    /// Returns null for unknown ids instead of calling into GetEffectInfo, so callers can test
    /// first.
    /// </summary>
    public static EffectInfo TryGetEffectInfo(string effectId) 
    {
        if (!_gameDataDb.HasEffectInfo(effectId))
        {
            return null;
        }

        return _gameDataDb.GetEffectInfo(effectId);
    }
    
    /// <summary>
    /// Logs a warning and returns null for attributes the database does not know; callers must
    /// handle that null.
    /// </summary>
    public static AttributeInfo GetAttributeInfo(string attribute)
    {
        if (!_gameDataDb.HasAttributeInfo(attribute))
        {
            Debug.LogWarning("No attribute info for attribute " + attribute);
            return null;
        }

        return _gameDataDb.GetAttributeInfo(attribute);
    }

    /// <summary>
    /// A null info gives an empty string, so unknown attributes disappear from the text instead of
    /// throwing here.
    /// </summary>
    public static string GetAttributeColoredLabelLocalized(AttributeInfo attributeInfo)
    {
        if (attributeInfo == null)
        {
            return string.Empty;
        }
        
        return ColoredText(Singleton<LocUtility>.Instance.GetLocStringText(attributeInfo.label), attributeInfo.labelColorType);
    }

    /// <summary>
    /// Returns whatever dictionary the database's GettAllAttributesInfo provides.
    /// </summary>
    public static Dictionary<string, AttributeInfo> GetAllAttributeInfos()
    {
        return _gameDataDb.GettAllAttributesInfo();
    }

    /// <summary>
    /// Pain, fear and grief use per-tier keys for T0 through T5; pure ignores the tier. Any other
    /// tier, such as a boss tier, or any other damage type gives "ERROR".
    /// </summary>
    public static string GetDamageTypeSkillName(DamageType damageType, Tier tier)
    {
        switch (damageType)
        {
            case DamageType.pain:
                switch (tier)
                {
                    case Tier.T0: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_pain_t0");
                    case Tier.T1: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_pain_t1");
                    case Tier.T2: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_pain_t2");
                    case Tier.T3: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_pain_t3");
                    case Tier.T4: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_pain_t4");
                    case Tier.T5: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_pain_t5");
                }
                break;
            
            case DamageType.fear:
                switch (tier)
                {
                    case Tier.T0: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_fear_t0");
                    case Tier.T1: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_fear_t1");
                    case Tier.T2: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_fear_t2");
                    case Tier.T3: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_fear_t3");
                    case Tier.T4: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_fear_t4");
                    case Tier.T5: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_fear_t5");
                }
                break;
            
            case DamageType.grief:
                switch (tier)
                {
                    case Tier.T0: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_grief_t0");
                    case Tier.T1: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_grief_t1");
                    case Tier.T2: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_grief_t2");
                    case Tier.T3: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_grief_t3");
                    case Tier.T4: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_grief_t4");
                    case Tier.T5: return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_grief_t5");
                }
                break;
            
            case DamageType.pure:
                return Singleton<LocUtility>.Instance.GetLocStringText("dmgTypeSkillName_pure");
        }

        return "ERROR";
    }
    
    /// <summary>
    /// Localized "tier" word followed by a space and the Roman numeral from GetTierVarLabel.
    /// </summary>
    public static string GetLocalizedTierLabel(Tier tier)
    {
        return Singleton<LocUtility>.Instance.GetLocStringText("label_tier") + " " + GetTierVarLabel(tier);
    }
    
    /// <summary>
    /// Normal and boss variants of a tier share one numeral, shifted up by one: T0 and T0_BOSS both
    /// give "I".
    /// </summary>
    public static string GetTierVarLabel(Tier tier)
    {
        switch (tier)
        {
            case Tier.T0:
            case Tier.T0_BOSS:
                return "I";
            case Tier.T1:
            case Tier.T1_BOSS:
                return "II";
            case Tier.T2:
            case Tier.T2_BOSS:
                return "III";
            case Tier.T3:
            case Tier.T3_BOSS:
                return "IV";
            case Tier.T4:
            case Tier.T4_BOSS:
                return "V";
            case Tier.T5:
            case Tier.T5_BOSS:
                return "VI";
            default: return "ERROR";
        }
    }

    /// <summary>
    /// Also shifted by one (T0 gives "T1"), but boss tiers are not listed and give "ERROR".
    /// </summary>
    public static string GetTierLabelMinified(Tier tier)
    {
        switch (tier)
        {
            case Tier.T0: return "T1";
            case Tier.T1: return "T2";
            case Tier.T2: return "T3";
            case Tier.T3: return "T4";
            case Tier.T4: return "T5";
            case Tier.T5: return "T6";
            default: return "ERROR";
        }
    }

    /// <summary>
    /// The localized gear label; unknown gear types ask the loc table for the key "ERROR".
    /// </summary>
    public static string GetLocalizedGearTypeLabel(GearType gearType)
    {
        return Singleton<LocUtility>.Instance.GetLocStringText(GetGearTypeLocKey(gearType));
    }

    public static string GetGearTypeLocKey(GearType gearType)
    {
        switch (gearType)
        {
            case GearType.Gloves: return "gearType_gloves";
            case GearType.Coat: return "gearType_coat";
            case GearType.Trinket: return "gearType_trinket";
            default: return "ERROR";
        }
    }
    
    public static string GetLocalizedSynapseTypeLabel(SynapseType synapseType)
    {
        return Singleton<LocUtility>.Instance.GetLocStringText(GetSynapseTypeLocKey(synapseType));
    }

    /// <summary>
    /// Only the three synapse types have keys; others return "ERROR".
    /// </summary>
    public static string GetSynapseTypeLocKey(SynapseType synapseType)
    {
        switch (synapseType)
        {
            case SynapseType.FORM: return "synapseType_form";
            case SynapseType.EFFECT: return "synapseType_effect";
            case SynapseType.EFFICIENCY: return "synapseType_efficiency";
            default: return "ERROR";
        }
    }

    public static string GetLocalizedBiomeLabel(Biome biome)
    {
        return Singleton<LocUtility>.Instance.GetLocStringText(GetBiomeLocKey(biome));
    }

    /// <summary>
    /// Unknown biomes give "ERROR " followed by the enum name, which makes the missing case visible
    /// in the text.
    /// </summary>
    public static string GetBiomeLocKey(Biome biome)
    {
        switch (biome)
        {
            case Biome.DesolateNightmares: return "biome_desolateNightmares";
            case Biome.TwistedDream: return "biome_twistedDreams";
            default: return "ERROR " + biome.ToString();
        }
    }

    /// <summary>
    /// English labels for editor use that skip localization, with the same fallback as
    /// GetBiomeLocKey.
    /// </summary>
    public static string GetEditorUnlocalizedBiomeLabel(Biome biome)
    {
        switch (biome)
        {
            case Biome.DesolateNightmares: return "Desolate nightmares";
            case Biome.TwistedDream: return "Twisted dreams";
            default: return "ERROR " + biome.ToString();
        }
    }

    /// <summary>
    /// Unlike its neighbours, an unknown sub-biome gives an empty key rather than "ERROR".
    /// </summary>
    public static string GetSubBiomeLocKey(SubBiome subBiome)
    {
        switch (subBiome)
        {
            case SubBiome.DeadSlums: return "subBiome_deadSlums";
            case SubBiome.ToxicSewers: return "subBiome_toxicSewers";
            case SubBiome.GhostTown: return "subBiome_ghostTown";
            case SubBiome.DerangedForest: return "subBiome_derangedForest";
            case SubBiome.ScorchedLandscape: return "subBiome_scorchedLandscape";
            case SubBiome.HollowRuins: return "subBiome_hollowRuins";
            default: return "";
        }
    }

    public static string GetShopTabLocKey(ShopInventoryUI.ShopTab tab)
    {
        switch (tab)
        {
            case ShopInventoryUI.ShopTab.currency: return "label_currency";
            case ShopInventoryUI.ShopTab.shards: return "label_shards";
            case ShopInventoryUI.ShopTab.buyback: return "shopMenu_label_buyback";
            default: return "ERROR";
        }
    }
    
    /// <summary>
    /// The case labels require the EntityTeams members to be compile-time int constants.
    /// SELECTABLE_ALLY and ENEMY share the mind-team label, and every other number gets the default
    /// label.
    /// </summary>
    public static string GetLocalizedTeamLabel(int team)
    {
        switch (team)
        {
            case EntityTeams.PLAYER: return Singleton<LocUtility>.Instance.GetLocStringText("teamLabel_PlayerTeam");
            case EntityTeams.SELECTABLE_ALLY:
            case EntityTeams.ENEMY: return Singleton<LocUtility>.Instance.GetLocStringText("teamLabel_MindTeam");
            default: return Singleton<LocUtility>.Instance.GetLocStringText("teamLabel_Default");
        }
    }

    /// <summary>
    /// Reputation levels reuse the item rarity colors in ascending order, from normal for unwelcome
    /// to legendary for renowned.
    /// </summary>
    public static string GetReputationStateLabel(ReputationLevel level)
    {
        switch (level)
        {
            case ReputationLevel.unwelcome: return ColoredText(Singleton<LocUtility>.Instance.GetLocStringText("reputationUnwelcome"), DescColorType.normal);
            case ReputationLevel.tolerated: return ColoredText(Singleton<LocUtility>.Instance.GetLocStringText("reputationTolerated"), DescColorType.uncommon);
            case ReputationLevel.trusted: return ColoredText(Singleton<LocUtility>.Instance.GetLocStringText("reputationTrusted"), DescColorType.rare);
            case ReputationLevel.esteemed: return ColoredText(Singleton<LocUtility>.Instance.GetLocStringText("reputationEsteemed"), DescColorType.epic);
            case ReputationLevel.renowned: return ColoredText(Singleton<LocUtility>.Instance.GetLocStringText("reputationRenowned"), DescColorType.legendary);
            default: return "ERROR";
        }
    }
    
    public static string GetReputationLocKey(ReputationLevel level)
    {
        switch (level)
        {
            case ReputationLevel.unwelcome: return "reputationUnwelcome";
            case ReputationLevel.tolerated: return "reputationTolerated";
            case ReputationLevel.trusted: return "reputationTrusted";
            case ReputationLevel.esteemed: return "reputationEsteemed";
            case ReputationLevel.renowned: return "reputationRenowned";
            default: return "ERROR";
        }
    }

    /// <summary>
    /// English quality names that bypass localization; NORMAL reads "Common".
    /// </summary>
    public static string GetQualityLabel(Quality quality)
    {
        switch (quality)
        {
            case Quality.NORMAL: return "Common";
            case Quality.UNCOMMON: return "Uncommon";
            case Quality.RARE: return "Rare";
            case Quality.EPIC: return "Epic";
            case Quality.LEGENDARY: return "Legendary";
            default: return "ERRORQUALITYSTRING";
        }
    }
    
    public static string GetQualityLocKey(Quality quality)
    {
        switch (quality)
        {
            case Quality.NORMAL: return "quality_common";
            case Quality.UNCOMMON: return "quality_uncommon";
            case Quality.RARE: return "quality_rare";
            case Quality.EPIC: return "quality_epic";
            case Quality.LEGENDARY: return "quality_legendary";
            default: return "ERRORQUALITYSTRING";
        }
    }

    /// <summary>
    /// Unlocalized faction names, with distinct error strings for the other faction and for unknown
    /// values.
    /// </summary>
    public static string GetMonsterFamilyLabel(Faction family)
    {
        switch (family)
        {
            case Faction.other: return "NO NAME FOR OTHER FACTION ERROR";
            case Faction.scavengers: return "Scavengers";
            case Faction.faceless: return "Faceless";
            case Faction.remnants: return "Remnants of War";
            default: return "ERROR UNKNOWN FACTION";
        }
    }

    /// <summary>
    /// Maps each grade to a number from 0 (S_plusPlus) to 15 (F_minus), colored by letter band;
    /// Special shows "-". Unlisted grades return uncolored "ERROR".
    /// </summary>
    public static string GetSynapseDiscCostGrade(SynapseDiscCostGrade grade)
    {
        switch (grade)
        {
            case SynapseDiscCostGrade.Special: return ColoredText("-", DescColorType.gradeSpecial);
            case SynapseDiscCostGrade.S_plusPlus: return ColoredText("0", DescColorType.gradeS);
            case SynapseDiscCostGrade.S_plus: return ColoredText("1", DescColorType.gradeS);
            case SynapseDiscCostGrade.S: return ColoredText("2", DescColorType.gradeS);
            case SynapseDiscCostGrade.A_plus: return ColoredText("3", DescColorType.gradeA);
            case SynapseDiscCostGrade.A: return ColoredText("4", DescColorType.gradeA);
            case SynapseDiscCostGrade.B_plus: return ColoredText("5", DescColorType.gradeB);
            case SynapseDiscCostGrade.B: return ColoredText("6", DescColorType.gradeB);
            case SynapseDiscCostGrade.C_plus: return ColoredText("7", DescColorType.gradeC);
            case SynapseDiscCostGrade.C: return ColoredText("8", DescColorType.gradeC);
            case SynapseDiscCostGrade.D_plus: return ColoredText("9", DescColorType.gradeD);
            case SynapseDiscCostGrade.D: return ColoredText("10", DescColorType.gradeD);
            case SynapseDiscCostGrade.E_plus: return ColoredText("11", DescColorType.gradeE);
            case SynapseDiscCostGrade.E: return ColoredText("12", DescColorType.gradeE);
            case SynapseDiscCostGrade.F_plus: return ColoredText("13", DescColorType.gradeF);
            case SynapseDiscCostGrade.F: return ColoredText("14", DescColorType.gradeF);
            case SynapseDiscCostGrade.F_minus: return ColoredText("15", DescColorType.gradeF);
            default: return "ERROR";
        }
    }

    /// <summary>
    /// The three area key builders strip spaces and add a prefix: "Old Town" becomes
    /// "area_OldTown", "areaName_OldTown" or "areaSubname_OldTown".
    /// </summary>
    public static string GetFullLocKeyFromArea(string areaName)
    {
        return "area_" + areaName.Replace(" ", "");
    }
    
    public static string GetNameLocKeyFromArea(string areaName)
    {
        return "areaName_" + areaName.Replace(" ", "");
    }
    
    public static string GetSubnameLocKeyFromArea(string areaName)
    {
        return "areaSubname_" + areaName.Replace(" ", "");
    }

    /// <summary>
    /// Reads the static table filled in Awake; a type without an entry makes the indexer throw
    /// KeyNotFoundException.
    /// </summary>
    public static string GetSynapseTypePrefix(SynapseType type)
    {
        return _synapseTypePrefixes[type];
    }

    /// <summary>
    /// Rules are checked in order and the first match wins. Ponder shards, misc items and the
    /// "Knowledge shard" id all map to the misc key, which is also the fallback.
    /// </summary>
    public static string GetItemTypeLocKey(SimpleItemizable item)
    {
        if (item.Type == GenericItem.eItemType.ankh) return "itemType_Ankh";
        if (item.Type == GenericItem.eItemType.ponderShard || item.Type == GenericItem.eItemType.misc || item.Id == "Knowledge shard") return "itemType_Misc";
        if (item.Type == GenericItem.eItemType.neuralKey) return "itemType_MindKey";
        if (item.Type == GenericItem.eItemType.fusionCatalyst) return "itemType_Catalyst";
        if (item.Type == GenericItem.eItemType.evidence) return "itemType_Evidence";
        if (item.Type == GenericItem.eItemType.currencyItem) return "itemType_Memory";
        return "itemType_Misc";
    }

    /// <summary>
    /// requiresEmptyTile wins over everything, then any TILE bit gives ANY. Allies without foes
    /// give ALLY even when SELF is also set, SELF alone gives SELF, foes mixed with allies or self
    /// give ANY, foes alone give FOE, and no matching flags give 0.
    /// </summary>
    public static SkillTargetType GetSkillTargetTypeFromEffectTargetType(EffectTargetType effectTargetType, bool requiresEmptyTile = false)
    {
        if (requiresEmptyTile)
        {
            return SkillTargetType.EMPTY_TILE;
        }
        
        if ((effectTargetType & EffectTargetType.TILE) != 0)
        {
            return SkillTargetType.ANY;
        }

        var target_ally = (effectTargetType & EffectTargetType.ALLY) != 0;
        var target_self = (effectTargetType & EffectTargetType.SELF) != 0;
        var target_foe = (effectTargetType & EffectTargetType.FOE) != 0;

        if (target_ally && !target_foe)
        {
            return SkillTargetType.ALLY;
        }

        if (target_self && !target_foe && !target_ally)
        {
            return SkillTargetType.SELF;
        }

        if (target_foe && (target_ally || target_self))
        {
            return SkillTargetType.ANY;
        }

        if (target_foe)
        {
            return SkillTargetType.FOE;
        }

        return 0;
    }

    /// <summary>
    /// English messages for each blocked-skill reason; availability values not listed give "".
    /// </summary>
    public static string GetSkillUnavailabilityError(Skill.SkillAvailability availability)
    {
        switch (availability)
        {
            case Skill.SkillAvailability.inCooldown:
                return "This skill is in cooldown";
            case Skill.SkillAvailability.alreadyUsedThisTurn:
                return "This skill was already used this turn";
            case Skill.SkillAvailability.notEnoughAp:
                return "You need more Action Points";
            case Skill.SkillAvailability.notEnoughAwareness:
                return "You need more Awareness";
            case Skill.SkillAvailability.silenced:
                return "You are silenced";
            case Skill.SkillAvailability.disarmed:
                return "You are disarmed";
            case Skill.SkillAvailability.rooted:
                return "You are rooted";
            case Skill.SkillAvailability.numb:
                return "You are numb";
            case Skill.SkillAvailability.demolitionistStackReached:
                return "You can't summon more impulses";
            default:
                return "";
        }
    }

    /// <summary>
    /// Same damage-type colors as GetDamageText; an unlisted type falls back to the gameplay color.
    /// </summary>
    public static string ColoredDamageText(DamageType type, string text)
    {
        var colorType = DescColorType.Gameplay;
        switch (type)
        {
            case DamageType.pain:
                colorType = DescColorType.damagePain;
                break;
            case DamageType.fear:
                colorType = DescColorType.damageFear;
                break;
            case DamageType.grief:
                colorType = DescColorType.damageGrief;
                break;
            case DamageType.pure:
                colorType = DescColorType.damagePure;
                break;
            case DamageType.unknown:
                colorType = DescColorType.white;
                break;
        }
        return "<color=#" + _colors[colorType] + ">" + text + "</color>";
    }

    /// <summary>
    /// damage2 defaults to -1, which means "single value". Any damage2 of 0 or more produces a
    /// range: (pain, 10, 15) gives "10-15", while (pain, 10) gives "10". An unlisted type logs an
    /// error and returns "".
    /// </summary>
    public static string GetDamageText(DamageType type, long damage, long damage2 = -1)
    {
        var val = damage + (damage2 >= 0 ? "-" + damage2 : "");
        switch (type)
        {
            case DamageType.pain:
                return Singleton<LocUtility>.Instance.GetLocStringText("damageText_Pain")
                    .Replace("{colorCode}", _colors[DescColorType.damagePain])
                    .Replace("{value}", val);
            case DamageType.fear:
                return Singleton<LocUtility>.Instance.GetLocStringText("damageText_Fear")
                    .Replace("{colorCode}", _colors[DescColorType.damageFear])
                    .Replace("{value}", val);
            case DamageType.grief:
                return Singleton<LocUtility>.Instance.GetLocStringText("damageText_Grief")
                    .Replace("{colorCode}", _colors[DescColorType.damageGrief])
                    .Replace("{value}", val);
            case DamageType.pure:
                return Singleton<LocUtility>.Instance.GetLocStringText("damageText_Pure")
                    .Replace("{colorCode}", _colors[DescColorType.damagePure])
                    .Replace("{value}", val);
            case DamageType.unknown:
                return Singleton<LocUtility>.Instance.GetLocStringText("damageText_Unknown")
                    .Replace("{colorCode}", _colors[DescColorType.white])
                    .Replace("{value}", val);
            default:
                WLog.LogError("Non-existant damage type " + type, WLog.LogLevel.fundamental);
                return "";
        }
    }
    
    /// <summary>
    /// Colored, localized name of the damage type itself, used where templates say which type a
    /// percentage deals.
    /// </summary>
    private string GetDamageTypeText(DamageType type)
    {
        switch (type)
        {
            case DamageType.pain:
                return ColoredText(Singleton<LocUtility>.Instance.GetLocStringText("damageTypeText_Pain"), DescColorType.damagePain);
            case DamageType.fear:
                return ColoredText(Singleton<LocUtility>.Instance.GetLocStringText("damageTypeText_Fear"), DescColorType.damageFear);
            case DamageType.grief:
                return ColoredText(Singleton<LocUtility>.Instance.GetLocStringText("damageTypeText_Grief"), DescColorType.damageGrief);
            case DamageType.pure:
                return ColoredText(Singleton<LocUtility>.Instance.GetLocStringText("damageTypeText_Pure"), DescColorType.damagePure);
            case DamageType.unknown:
                return ColoredText(Singleton<LocUtility>.Instance.GetLocStringText("damageTypeText_Unknown"), DescColorType.white);
            default:
                WLog.LogError("Non-existant damage type " + type, WLog.LogLevel.fundamental);
                return "";
        }
    }

    /// <summary>
    /// Fixed English room names that bypass localization; the localized keys come from
    /// GetRoomTypeLocKey.
    /// </summary>
    public static string GetRoomTypeLabel(RoomType type)
    {
        switch (type)
        {
            case RoomType.COMBAT: return "Ache";
            case RoomType.ELITE_COMBAT: return "Trauma";
            case RoomType.HORDE_COMBAT: return "Doubt";
            case RoomType.BOSS: return "Core suffering";
            case RoomType.TRAVELLER: return "TRAVELLER";
            case RoomType.NEUTRAL: return "Void";
            case RoomType.MERCHANT: return "MERCHANT";
            case RoomType.CHEST: return "Secret";
            case RoomType.START: return "START";
            case RoomType.ARENA: return "Confidence";
            default: return "ERROR";
        }
    }
    
    public static string GetRoomTypeLocKey(RoomType type)
    {
        switch (type)
        {
            case RoomType.COMBAT: return "roomType_combat";
            case RoomType.ELITE_COMBAT: return "roomType_eliteCombat";
            case RoomType.HORDE_COMBAT: return "roomType_hordeCombat";
            case RoomType.BOSS: return "roomType_boss";
            case RoomType.TRAVELLER: return "roomType_traveller";
            case RoomType.NEUTRAL: return "roomType_neutral";
            case RoomType.MERCHANT: return "roomType_merchant";
            case RoomType.CHEST: return "roomType_chest";
            case RoomType.START: return "roomType_start";
            case RoomType.ARENA: return "roomType_arena";
            default: return "ERROR";
        }
    }
    
    /// <summary>
    /// Loc keys for the three old map sizes, with "ERROR" for anything else.
    /// </summary>
    public static string GetTranspositionLengthLocKey(MapLayoutDataOld.MapSize mapSize)
    {
        switch (mapSize)
        {
            case MapLayoutDataOld.MapSize.SMALL: return "transpositionLength_small";
            case MapLayoutDataOld.MapSize.MEDIUM: return "transpositionLength_medium";
            case MapLayoutDataOld.MapSize.LARGE: return "transpositionLength_large";
            default: return "ERROR";
        }
    }
    
    /// <summary>
    /// Only two trigger ids have log keys; every other id gives "ERROR".
    /// </summary>
    public static string GetTriggerIdLocKey(string triggerId)
    {
        switch (triggerId)
        {
            case "Entity died": return "transposerLog_trigger_EntityDied";
            case "Died against entity": return "transposerLog_trigger_DiedAgainstEntity";
            default: return "ERROR";
        }
    }
}
