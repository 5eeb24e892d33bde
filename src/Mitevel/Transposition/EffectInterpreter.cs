/*
 * Holds the shared state of an effect interpreter: a registry of effect handlers keyed by string,
 * template effects for heal, damage and shield, references to the game's managers, numeric tuning
 * constants, and the string keywords that name effects, on-hit and on-death triggers, auras, tile
 * effects, trails and movement flavours. It also keeps observer references for the two subject
 * interfaces the class implements. No instance field here has an initializer, so each holds its
 * type's default (null or false) until code assigns it. The one method shown stores the entity
 * spawner. A static table maps a fixed set of affliction keywords to a removal tick value.
 */
using System.Collections.Generic;
using Mitevel.Pathfinding;

namespace Mitevel.Transposition
{
    public partial class EffectInterpreter : ICallbackSubject, ISubject
    {
        #region Interpreter Data
        /// <summary>
        /// Registry of effect handlers keyed by string. The private setter only stops outside code
        /// from swapping the whole dictionary. Anyone holding the getter can still add, remove or
        /// replace entries. Reading an absent key through the indexer throws KeyNotFoundException,
        /// while TryGetValue returns false instead.
        /// </summary>
        public Dictionary<string, EffectMethodWrapper> EffectMethods { get; private set; }
        /// <summary>
        /// Each read calls Clone on the stored damage template, so two reads make two Clone calls.
        /// If _genericDamageEffect has not been assigned yet, the getter throws a
        /// NullReferenceException rather than returning null.
        /// </summary>
        public Effect GenericClonedDamageEffect { get { return this._genericDamageEffect.Clone(); } }
        #endregion

        /// <summary>
        /// One callback observer for ICallbackSubject, kept apart from the list of plain observers
        /// below. Assigning a new one replaces the old reference.
        /// </summary>
        private ICallbackObserver callbackObserver;
        /// <summary>
        /// Observers for ISubject. The list has no initializer, so it is null until code creates
        /// it, and calling Add on it before then throws.
        /// </summary>
        private List<IObserver> observers;

        /// <summary>
        /// Template effects for healing, damage and shielding. Of the three, only the damage
        /// template has a public accessor here, and that accessor hands out clones.
        /// </summary>
        private Effect _genericHealEffect;
        private Effect _genericDamageEffect;
        private Effect _genericShieldEffect;

        /// <summary>
        /// Procedural generation settings object. Like the manager fields below, it has no
        /// initializer and is null until assigned.
        /// </summary>
        private ProceduralGenerationScriptableObject _procGenSo;

        /// <summary>
        /// References to the collaborating managers, databases and interpreters the effect code
        /// reaches through. None is set in its declaration, so each one is null until code assigns
        /// it. EntitySpawner is set by CacheEntitySpawner.
        /// </summary>
        private EntityPositioningManager _positioningManager;
        private DeathManager _deathManager;
        private GridFunctions _gridFunctions;
        private TurnBasedEncounterManager _turnBasedEncounterManager;
        private EntitySpawner _entitySpawner;
        private GameDataDatabase _gameDb;
        private ActionInterpreter _actionInterpreter;
        private ActionBuilder _actionBuilder;
        private PathfindingManager _pathfindingManager;
        private TileEffectManager _tileEffectManager;
        private TranspositionObjectivesManager _objectivesManager;
        private GameState _gameState;
        private PatientStabilityManager _patientStabilityManager;
        private PatientMemoryManager _patientMemoryManager;
        private EntityMovementManager _movementManager;
        private EffectAttributeInterpreter _effectAttributeInterpreter;
        private EntityAttributeInterpreter _entityAttributeInterpreter;
        private SkillAttributeInterpreter _skillAttributeInterpreter;
        private TileRaisingManager _tileRaisingManager;
        private MapManager _mapManager;
        private CombatLog _combatLog;

        /// <summary>
        /// Pairs a string key with a TranspositionEntityData.EntityType. As a dictionary it keeps
        /// each key at most once, and adding an existing key with Add throws.
        /// </summary>
        private Dictionary<string, TranspositionEntityData.EntityType> _randomSummonEntities;

        /// <summary>
        /// String-to-string lookup under the name _eirisBuffsAreAurasCompatibleMethods. Both keys
        /// and values are ordinal, case-sensitive strings by default.
        /// </summary>
        private Dictionary<string, string> _eirisBuffsAreAurasCompatibleMethods;

        /// <summary>
        /// Debug logging switch. As an unset bool it starts false.
        /// </summary>
        private bool _enableDebugLogs;
        
        /// <summary>
        /// Default caster actors, one per team, kept separately for ordinary effects and for tile
        /// effects. They are public mutable fields, so any code can overwrite them.
        /// </summary>
        public TranspositionActor defaultEffectCasterPlayerTeam;
        public TranspositionActor defaultEffectCasterEnemyTeam;
        public TranspositionActor defaultEffectCasterNeutralTeam;
        public TranspositionActor defaultTileEffectCasterPlayerTeam;
        public TranspositionActor defaultTileEffectCasterEnemyTeam;
        public TranspositionActor defaultTileEffectCasterNeutralTeam;

        /// <summary>
        /// Identifier string for shriek damage. Its underscore style differs from the
        /// space-separated keyword strings below, so it cannot be rebuilt from them.
        /// </summary>
        public const string SHRIEK_DMG_ID = "Damage_shriek";
        /// <summary>
        /// The tuning values below are C# consts, which are implicitly static and substituted at
        /// compile time into every assembly that reads them. A changed value only takes effect in
        /// dependents after they are recompiled.
        /// </summary>
        public const int SHRIEK_DMG_STORAGE_CAP_PER_LVL = 200;
        /// <summary>
        /// Two thresholds for darkness: a lower one of 3 for summons and 10 otherwise.
        /// </summary>
        public const int DARKNESS_DEATH_THRESHOLD = 10;
        public const int DARKNESS_SUMMON_DEATH_THRESHOLD = 3;
        public const int MINIMUM_FIERY_GROUND_DMG = 10;
        public const int GROWTH_FLAT_HP_BOOST = 10;
        /// <summary>
        /// Growth caps stacks at 10 for enemies but 5 for allies, so the cap depends on which side
        /// the target is on.
        /// </summary>
        public const int GROWTH_MAX_STACKS_ENEMIES = 10;
        public const int GROWTH_MAX_STACKS_ALLIES = 5;
        /// <summary>
        /// Float multipliers for damage derived from pain, fear or grief. Values such as 0.07f are
        /// not exact in binary floating point, so a product like 100 * 0.07f may land just below 7
        /// and truncate to 6 when cast to int.
        /// </summary>
        public const float BLEED_FROM_PAIN_DMG_MULT = 0.07f;
        public const float OPPRESS_FROM_FEAR_DMG_MULT = 0.03f;
        public const float POISON_FROM_GRIEF_DMG_MULT = 0.5f;
        public const float FRAGILIZE_FROM_PAIN_DMG_MULT = 0.07f;
        public const float HYPEREMPATHY_FROM_FEAR_DMG_MULT = 0.03f;
        /// <summary>
        /// Declared float although it holds a whole number. Integer arithmetic mixed with it is
        /// promoted to float.
        /// </summary>
        public const float HYPEREMPATHY_CAP = 300;
        public const float TOXIC_FROM_GRIEF_DMG_MULT = 0.5f;
        public const int VIOLENCE_SURROGATE_MAX_STACKS = 100;
        /// <summary>
        /// Violence splits into a float hit resistance per stack (0.2) and an int damage per stack
        /// (1). Both are capped by a surrogate stack limit of 100.
        /// </summary>
        public const float VIOLENCE_HIT_RES_PER_STACK = 0.2f;
        public const int VIOLENCE_DMG_PER_STACK = 1;
        public const int DISTRESS_MAX_STACKS = 5;
        /// <summary>
        /// Positive reduction per stack. BRITTLE_RES_REDUCTION further down is stored as a negative
        /// number, so the sign convention differs between constants.
        /// </summary>
        public const int DISTRESS_DMG_REDUCTION_PER_STACK = 10;
        public const int MASOCHISM_MAX_STACKS = 10;
        public const int MASOCHISM_POWER_PER_STACK = 5;
        public const int ABANDON_MAX_STACKS = 25;
        public const int ABANDON_POWER_PER_STACK = 1;
        public const int MATURITY_MAX_STACKS = 20;
        public const int MATURITY_POWER_PER_STACK = 5;
        /// <summary>
        /// Automaton tuning values. The rogue multiplier is an int (150) rather than a float like
        /// the other multipliers.
        /// </summary>
        public const int AUTOMATON_GRUNT_MK2_FREE_SUMMONS = 2;
        public const int AUTOMATON_RANGER_RANGE_BONUS = 1;
        public const int AUTOMATON_SNIPER_POWER_BONUS = 150;
        public const int AUTOMATON_ROGUE_DMG_MULT_IF_INVISIBLE = 150;
        public const int ANTAGONISM_MAX_STACKS = 10;
        public const int ANTAGONISM_BUFF_PER_STACK = 30;
        public const int INSTABILITY_DEFENSE_BUFF = 15;
        public const int INSTABILITY_OFFENSE_BUFF = 25;
        /// <summary>
        /// Magnify allows 2 stacks on allies and 9 otherwise.
        /// </summary>
        public const int MAGNIFY_MAX_STACKS_ALLIES = 2;
        public const int MAGNIFY_MAX_STACKS = 9;
        /// <summary>
        /// A float multiplier per AP beyond the maximum, with an int cap of 15 on how many AP count
        /// toward the scaling.
        /// </summary>
        public const float OPPRESS_MULT_PER_AP_BEYOND_MAX = 1.3f;
        public const int OPPRESS_MULT_MAX_AP_SCALING_COUNT = 15;
        public const int SILENT_CHOIR_MAX_STACKS = 10;
        public const int SILENT_CHOIR_RES_PER_STACK = 10;
        public const int SILENT_CHOIR_DMG_PER_STACK = 15;
        public const int ENRAPT_LISTENER_RANGE_ENEMIES = 2;
        public const int ENTHRALL_DISABLE_STACKS = 10;
        public const int DEFILE_MAX_STACKS = 9;
        /// <summary>
        /// Fraction of HP removed by defile, stored as a float.
        /// </summary>
        public const float DEFILE_HP_REDUCTION = 0.1f;
        public const int BRITTLE_MAX_STACKS = 10;
        /// <summary>
        /// Stored negative, unlike the other reduction constants, which are positive.
        /// </summary>
        public const int BRITTLE_RES_REDUCTION = -25;
        public const int GRACE_MAX_STACKS = 10;
        public const int GRACE_RANGED_DMG_PER_STACK = 5;
        public const int OVERCHARGE_MAX_STACKS = 8;
        public const int LIMITLESS_MAX_STACKS = 30;
        public const int LIMITLESS_DMG_PER_STACK = 5;
        public const int FRENZY_MAX_STACKS = 50;
        public const int FRENZY_DMG_PER_STACK = 2;
        /// <summary>
        /// Fraction of HP restored on an environmental kill.
        /// </summary>
        public const float ENV_KILL_HP_RESTORATION = 0.150f;
        public const int PATIENCE_HP_BUFF_PER_STACK = 100;
        public const int PATIENCE_POWER_BUFF_PER_STACK = 2;
        /// <summary>
        /// Percent-effect scaling for bosses (0.25) and elites (0.5), given separately for healing
        /// and damage.
        /// </summary>
        public const float BOSS_PERCENT_HEALING_SCALING = 0.25f;
        public const float BOSS_PERCENT_DMG_SCALING = 0.25f;
        public const float ELITE_PERCENT_HEALING_SCALING = 0.5f;
        public const float ELITE_PERCENT_DMG_SCALING = 0.5f;
        public const int HOPE_POWER_PER_STACK = 20;
        public const float HOPE_HP_MULT_PER_STACK = 0.2f;
        public const int INNER_DARKNESS_EFFECT_POWER_PER_STACK = 15;
        /// <summary>
        /// Innocence damage absorption fraction, plus a cap declared as a float even though it
        /// holds the whole value 10.
        /// </summary>
        public const float INNOCENCE_DAMAGE_ABSORPTION = 0.2f;
        public const float INNOCENCE_MAX_HP_CAP = 10;
        /// <summary>
        /// Upper resistance limit of 1.75 and damage-reduction limit of 0.25, both floats.
        /// </summary>
        public const float RESISTANCE_LIMIT = 1.75f;
        public const float DMG_REDUCTION_LIMIT = 0.25f;
        /// <summary>
        /// Sacrifice amounts for blood burst and shield bash, both 30.
        /// </summary>
        public const int BLOOD_BURST_HP_SAC = 30;
        public const int SHIELD_BASH_SAC = 30;
        public const int CLARITY_AWARENESS_FILLING_VALUE = 10;

        /// <summary>
        /// Caps on how many AP spent this turn, skill uses and tiles moved are counted.
        /// </summary>
        public const int MAX_COUNTED_AP_SPENT_THIS_TURN = 30;
        public const int MAX_COUNTED_SKILL_USAGE = 50;
        public const int MAX_COUNTED_TILE_MOVED = 10;

        #region Effect String/Keyword
        /// <summary>
        /// Effect keyword strings. Matching with == or as dictionary keys is ordinal and
        /// case-sensitive, so a literal must match exactly, including spaces and capitals. Use the
        /// constants rather than retyping text. Several values do not follow their constant's name
        /// (SWELL is "Growth", INTOXICATE_ON_HIT is "Toxic on hit", ON_DEATH_STATS_DEBUFF is "On
        /// death debuff").
        /// </summary>
        public const string TARGETED = "Targeted";

        #region Damage Effect Strings
        /// <summary>
        /// Damage variants suffixed by type: pain, fear, grief, pure, unknown. Lifesteal and shriek
        /// declare no pure variant.
        /// </summary>
        public const string INSTANT_DAMAGE_PAIN = "Instant damage pain";
        public const string INSTANT_DAMAGE_FEAR = "Instant damage fear";
        public const string INSTANT_DAMAGE_GRIEF = "Instant damage grief";
        public const string INSTANT_DAMAGE_PURE = "Instant damage pure";
        public const string INSTANT_DAMAGE_UNKNOWN = "Instant damage unknown";
        
        public const string BLOOD_BURST_PAIN = "Blood burst pain";
        public const string BLOOD_BURST_FEAR = "Blood burst fear";
        public const string BLOOD_BURST_GRIEF = "Blood burst grief";
        public const string BLOOD_BURST_PURE = "Blood burst pure";
        public const string BLOOD_BURST_UNKNOWN = "Blood burst unknown";

        public const string INSTANT_LIFESTEAL_PAIN = "Instant lifesteal pain";
        public const string INSTANT_LIFESTEAL_FEAR = "Instant lifesteal fear";
        public const string INSTANT_LIFESTEAL_GRIEF = "Instant lifesteal grief";
        public const string INSTANT_LIFESTEAL_UNKNOWN = "Instant lifesteal unkown";

        public const string SHRIEK_PAIN = "Shriek pain";
        public const string SHRIEK_FEAR = "Shriek fear";
        public const string SHRIEK_GRIEF = "Shriek grief";
        public const string SHRIEK_UNKNOWN = "Shriek unknown";

        public const string SHIELD_BASH_PAIN = "Shield bash pain";
        public const string SHIELD_BASH_FEAR = "Shield bash fear";
        public const string SHIELD_BASH_GRIEF = "Shield bash grief";
        public const string SHIELD_BASH_PURE = "Shield bash pure";
        public const string SHIELD_BASH_UNKNOWN = "Shield bash unknown";
        
        /// <summary>
        /// Instability stack up and down. These strings differ from ADD_INSTABILITY_STACK and
        /// REMOVE_INSTABILITY_STACK further down, so the two pairs are not interchangeable as keys.
        /// </summary>
        public const string INSTABILITY_STACK_UP = "Instability stack up";
        public const string INSTABILITY_STACK_DOWN = "Instability stack down";
        #endregion

        /// <summary>
        /// Base instant-effect names without a damage-type suffix. They are distinct strings from
        /// the typed variants above.
        /// </summary>
        public const string INSTANT_DAMAGE = "Instant damage";
        public const string INSTANT_HEAL = "Instant heal";
        public const string INSTANT_LIFESTEAL = "Instant lifesteal";

        public const string ADD_AWARENESS = "Add awareness";


        /// <summary>
        /// Movement keywords.
        /// </summary>
        public const string TELEPORT = "Teleport";
        public const string POSITION_SWAP = "Position swap";
        public const string TELEPORT_TO_CENTER = "Teleport to center";
        public const string CHARGE = "Charge";

        /// <summary>
        /// Status keywords, several of them paired opposites in the same block (STUN/UNYIELDING,
        /// SILENCE/VOCAL, DISARM/DEFT, ROOT/SWIFT, NUMB/ALERT).
        /// </summary>
        public const string STUN = "Stun";
        public const string UNYIELDING = "Unyielding";
        public const string SILENCE = "Silence";
        public const string VOCAL = "Vocal";
        public const string DISARM = "Disarm";
        public const string DEFT = "Deft";
        public const string ROOT = "Root";
        public const string SWIFT = "Swift";
        public const string NUMB = "Numb";
        public const string ALERT = "Alert";
        public const string DAZE = "Daze";
        public const string SHIELD = "Shield";
        public const string DAMAGE_UP = "Damage up";
        public const string DAMAGE_DOWN = "Damage down";
        public const string DAMAGE_REDUCTION_UP = "Damage reduction up";
        public const string DAMAGE_REDUCTION_DOWN = "Damage reduction down";
        public const string PAIN_RES_UP = "Pain res up";
        public const string FEAR_RES_UP = "Fear res up";
        public const string GRIEF_RES_UP = "Grief res up";

        public const string POISON = "Poison";
        public const string TOXIC = "Toxic";
        public const string DECONTAMINATE = "Decontaminate";

        public const string RECUPERATE = "Recuperate";
        public const string THERAPY = "Therapy";

        public const string FORTIFY = "Fortify";

        public const string CLEANSE = "Cleanse";

        public const string REGEN = "Regen";

        public const string EXPLODE_POISON = "Explode poison";

        public const string HEALING_UP = "Healing up";
        public const string HEALING_DOWN = "Healing down";

        /// <summary>
        /// Abbreviated values ("DoT", "Mspd", "cds" below) keep their exact capitalisation.
        /// </summary>
        public const string DOT_UP = "DoT up";
        public const string DOT_DOWN = "DoT down";

        public const string DOT_RES_UP = "DoT res up";
        public const string DOT_RES_DOWN = "DoT res down";

        public const string MOVESPEED_UP = "Mspd up";
        public const string MOVESPEED_DOWN = "Mspd down";

        /// <summary>
        /// Summoning, random summoning and the summoned marker are three separate keys.
        /// </summary>
        public const string SUMMONING = "Summoning";
        public const string SUMMONING_RANDOM = "Summon random";
        public const string SUMMONED = "Summoned";

        public const string NEXT_MOVE_DEALS_DOUBLE = "Double next move";

        public const string REDUCE_COOLDOWNS = "Reduce cds";

        public const string GHOST = "Ghost";

        public const string BLEED = "Bleed";

        public const string FRACTURE = "Fracture";

        public const string OPPRESS = "Oppress";

        public const string HYPEREMPATHY = "Hyper-empathy";

        public const string BERZERK = "Berzerk";

        public const string PANICKED = "Panicked";

        public const string TRANCE = "Trance";

        public const string AVATAR = "Avatar";
        public const string APOTHEOSIS = "Apotheosis";

        public const string SHELTER = "Shelter";
        public const string SHED_SKIN = "Shed skin";
        public const string REBIRTH = "Rebirth";

        public const string DOOM = "Doom";
        public const string DOOMCASTER = "Doomcaster";

        public const string BARRIER = "Barrier";

        /// <summary>
        /// Keywords for delayed or triggered casting: on ending, time bombs, when damage is taken,
        /// sticky bomb.
        /// </summary>
        public const string CAST_SKILL_ON_ENDING = "Cast skill on end";
        public const string TIME_BOMB_STUN = "Time bomb stun";
        public const string TIME_BOMB_KILL = "Time bomb kill";

        public const string CAST_WHEN_DAMAGE_TAKEN = "Cast when damage taken";
        public const string STICKY_BOMB_PAIN_DMG = "Sticky bomb pain dmg";

        public const string FURTIVE = "Furtive";

        public const string TAUNT = "Taunt";
        public const string PROVOKE = "Provoke";

        public const string IMMATERIAL = "Immaterial";

        public const string PUSH_PULL = "Push pull";

        public const string ANKH = "Ankh";

        public const string DASH = "Dash";

        public const string RESTORE_AP = "Restore AP";

        /// <summary>
        /// On-hit triggers. Only some of them appear in AFFLICTION_REMOVAL_TICK_PER_DURATION,
        /// namely those other than POISON_ON_HIT, INTOXICATE_ON_HIT, PUSH_ON_HIT, DAMAGE_ON_HIT,
        /// DOOM_ON_HIT, HYPEREMPATHY_ON_HIT and STUN_ON_HIT.
        /// </summary>
        public const string POISON_ON_HIT = "Poison on hit";
        public const string INTOXICATE_ON_HIT = "Toxic on hit";
        public const string BLEED_ON_HIT = "Bleed on hit";
        public const string FRACTURE_ON_HIT = "Fracture on hit";
        public const string BREAK_ON_HIT = "Break on hit";
        public const string BLUNT_ON_HIT = "Blunt on hit";
        public const string VULNERABILITY_ON_HIT = "Vulnerability on hit";
        public const string SILENCE_ON_HIT = "Silence on hit";
        public const string DISARM_ON_HIT = "Disarm on hit";
        public const string ROOT_ON_HIT = "Root on hit";
        public const string NUMB_ON_HIT = "Numb on hit";
        public const string PUSH_ON_HIT = "Push on hit";
        public const string DAMAGE_ON_HIT = "Damage on hit";
        public const string DOOM_ON_HIT = "Doom on hit";
        public const string SLOW_ON_HIT = "Slow on hit";
        
        public const string OPPRESS_ON_HIT = "Oppress on hit";
        
        public const string HYPEREMPATHY_ON_HIT = "Hyper-empathy on hit";
        
        public const string STUN_ON_HIT = "Stun on hit";

        public const string TANKY = "Tanky";

        public const string RICH = "Rich";
        public const string INSIGHTFUL = "Insightful";
        public const string FASCINATING = "Fascinating";

        public const string MASOCHISTIC = "Masochistic";

        public const string THORNED = "Thorned";
        public const string REFLECTIVE = "Reflective";
        public const string VENGEFUL = "Vengeful";

        public const string AWAKE = "Awake";

        public const string RHYTMIC = "Rhytmic";
        public const string POWER_HUNGRY = "Power hungry";
        public const string INVISIBLE = "Invisible";
        public const string CAMOUFLAGE = "Camouflage";

        public const string ON_THE_WATCH = "On the watch";

        public const string STEALTHY = "Stealthy";

        public const string SHADOWED = "Shadowed";

        public const string RESTORE_AP_COST_PLUS = "Restore ap cost plus";

        public const string ALL_IN = "All in";

        public const string CREATE_TILE_EFFECT = "Create tile effect";
        public const string CLEAR_TILE_EFFECT = "Clear tile effect";

        public const string IMPERVIOUS = "Impervious";

        public const string INVULNERABLE = "Invulnerable";

        public const string LIGHT_FOOTED = "Light-footed";

        public const string TENACIOUS = "Tenacious";

        public const string RAGING = "Raging";

        /// <summary>
        /// On-death keywords. ON_DEATH_SWELL reads "swell" while SWELL itself holds "Growth".
        /// </summary>
        public const string ADD_ON_DEATH_SKILL = "Add on death";
        public const string ON_DEATH_PAIN_DMG = "On death pain dmg";
        public const string ON_DEATH_FEAR_DMG = "On death fear dmg";
        public const string ON_DEATH_GRIEF_DMG = "On death grief dmg";
        public const string ON_DEATH_POISON = "On death poison";
        public const string ON_DEATH_BLEED = "On death bleed";
        public const string ON_DEATH_FRACTURE = "On death fracture";
        public const string ON_DEATH_TOXIC = "On death toxic";
        public const string ON_DEATH_PUSH = "On death push";
        public const string ON_DEATH_HEAL = "On death heal";
        public const string ON_DEATH_SLOW = "On death slow";
        public const string ON_DEATH_STATS_DEBUFF = "On death debuff";
        public const string ON_DEATH_SWELL = "On death swell";

        public const string EFFECT_ON_REMOVAL = "Effect on removal";

        public const string GUST = "Gust";

        public const string VIOLENCE = "Violence";

        public const string PRAGMATISM = "Pragmatism";

        public const string SADISM = "Sadism";

        public const string DISTRESS = "Distress";
        public const string MASOCHISM = "Masochism";

        public const string INSTABILITY = "Instability";
        public const string DESPOIL = "Despoil";

        public const string DORMANT = "Dormant";
        public const string SLUMBER = "Slumber";

        /// <summary>
        /// Constant name and stored value differ, so look up by constant, not by the name.
        /// </summary>
        public const string SWELL = "Growth";

        public const string FLESH_BOND = "Flesh bond";
        public const string FLESH_BOND_PROTECTOR = "Flesh bond protector";

        public const string SOUL_BOUND = "Soul bound";
        public const string SOUL_SCREENING = "Soul screened";
        public const string FADING_AWAY = "Fading away";

        public const string MEMORY_HOLDER = "Memory holder";

        public const string RESET_SKILL_USE = "Reset skill use";

        /// <summary>
        /// Add and remove instability stack, separate from the stack up and down pair above.
        /// </summary>
        public const string ADD_INSTABILITY_STACK = "Add instability stack";
        public const string REMOVE_INSTABILITY_STACK = "Remove instability stack";

        public const string SCRAMBLED = "Scrambled";

        public const string REPLICATE = "Replicate";
        public const string REPLICA = "Replica";

        public const string INFECT = "Infect";

        public const string EXPAND_TILE_EFFECT = "Expand tile effect";

        public const string FOCUS = "Focus";

        public const string PHASE_2 = "Phase 2";

        public const string GRAPHICS_HALLUCINATION = "Graphics hallucination";

        public const string FIREPROOF = "Fireproof";

        public const string LOCKED = "Locked";

        public const string PACIFY = "Pacify";
        public const string UNPACIFY = "Unpacify";
        public const string ARENA_UNPACIFY = "Arena unpacify";

        public const string DARKNESS = "Darkness";

        public const string BLOOD_BURST = "Blood burst";

        public const string RESET_CD_FOR_SPECIFIC = "Reset cd specific";

        public const string REMOVE_SPECIFIC_EFFECT = "Remove specific effect";

        public const string SET_PATIENT_UNAWARE = "Set unaware";

        public const string TOWERING = "Towering";
        public const string FLEETING = "Fleeting";

        public const string SUMMONER = "Summoner";

        public const string MARK = "Mark";

        public const string CONCEALED = "Concealed";

        public const string ISOLATED = "Isolated";

        public const string MATURITY = "Maturity";

        public const string SANITY_BOND = "Sanity bond";

        public const string IN_SIGHT = "In sight";

        public const string ABANDON = "Abandon";

        public const string BODYGUARD = "Bodyguard";

        public const string DECEPTION = "Deception";

        public const string GROUND = "Ground";

        public const string ANNIHILATE = "Annihilate";

        public const string ANTAGONISM = "Antagonism";
        public const string PAIN_ANTAGONISM = "Pain antagonism";
        public const string FEAR_ANTAGONISM = "Fear antagonism";
        public const string GRIEF_ANTAGONISM = "Grief antagonism";

        public const string REACH = "Reach";

        public const string SWIFTNESS = "Swiftness";

        public const string UNDEATH = "Undeath";

        public const string ABBREVIATE = "Abbreviate";

        public const string SUMMON_DOPPEL = "Summon doppel";
        public const string DOPPEL = "Doppel";

        public const string MAGNIFY = "Magnify";

        public const string HAUNTED = "Haunted";

        public const string SHARPSHOOTER = "Sharpshooter";

        public const string RESURRECTION_SICKNESS = "Resurrection sickness";

        public const string ENTHRALL = "Enthrall";

        public const string SILENT_CHOIR = "Silent choir";

        public const string ENRAPT_LISTENER = "Enrapt listener";
        public const string FOCUSED_LISTENER = "Focused listener";

        public const string GRACE = "Grace";

        public const string FLIGHT = "Flight";

        public const string OVERCHARGE = "Overcharge";

        public const string ENLIGHTENED = "Enlightened";

        public const string SHRIEK = "Shriek";
        public const string SHIELD_BASH = "Shield bash";
        public const string ANALYSIS = "Analysis";

        public const string DEFILE = "Defile";

        public const string UNBENDING_DISCIPLINE = "Unbending discipline";

        public const string LIMITLESS = "Limitless";
        public const string FRENZY = "Frenzy";

        public const string PATIENCE_HP = "Patience hp";
        public const string PATIENCE_POWER = "Patience power";

        public const string HOPE = "Hope";

        public const string INNOCENCE = "Innocence";

        public const string HEMATOPHAGE = "Hematophage";

        public const string BRITTLE = "Brittle";

        public const string DEMOLITIONIST = "Demolitionist";

        /// <summary>
        /// Aura keywords all share the "Effect aura " prefix followed by a short effect name.
        /// </summary>
        public const string AURA_TENACIOUS = "Effect aura tenacious";
        public const string AURA_THORNS = "Effect aura thorns";
        public const string AURA_BERSERK = "Effect aura berserk";
        public const string AURA_DAMAGE_DOWN = "Effect aura dmg down";
        public const string AURA_DAMAGE_UP = "Effect aura dmg up";
        public const string AURA_POISON = "Effect aura poison";
        public const string AURA_RESISTANCES_UP = "Effect aura resistances up";
        public const string AURA_ROOT_ON_HIT = "Effect aura root on hit";
        public const string AURA_SLOW = "Effect aura slow";
        public const string AURA_CAMOUFLAGE = "Effect aura camouflage";
        public const string AURA_REGEN = "Effect aura regen";
        public const string AURA_SILENCE = "Effect aura silence";
        public const string AURA_DMG_REFLECT_REFLECTIVE = "Effect aura reflect dmg and reflective";
        public const string AURA_TRAIL_CORRUPTION = "Effect aura trail corruption";
        public const string AURA_TRAIL_FOUL_GROUND = "Effect aura trail foul ground";
        public const string AURA_UNDEATH = "Effect aura undeath";
        public const string AURA_HASTE = "Effect aura haste";
        public const string AURA_HIT_RES_UP = "Effect aura hit res";
        public const string AURA_DOT_RES_UP = "Effect aura dot res";
        public const string AURA_DOT_UP = "Effect aura dot dmg";
        public const string AURA_TRANCE = "Effect aura trance";
        public const string AURA_SUPERCHARGE = "Effect aura supercharge";
        public const string AURA_SHADOW = "Effect aura shadow";
        public const string AURA_RHYTMIC = "Effect aura rhytmic";
        public const string AURA_APOTHEOSIS = "Effect aura apotheosis";


        /// <summary>
        /// Tile effect names.
        /// </summary>
        public const string TILE_EFFECT_COVER = "Cover";
        public const string TILE_EFFECT_FOUL_GROUND = "Foul ground";
        public const string TILE_EFFECT_FIERY_GROUND = "Fiery ground";
        public const string TILE_EFFECT_MOLTEN_GROUND = "Molten ground";
        public const string TILE_EFFECT_HOLY_GROUND = "Holy ground";
        public const string TILE_EFFECT_CARCASS = "Carcass";
        public const string TILE_EFFECT_HAZE = "Haze";
        public const string TILE_EFFECT_THICK_HAZE = "Thick haze";
        public const string TILE_EFFECT_TEARPOOL = "Tearpool";
        public const string TILE_EFFECT_CLEAR_WATER = "Clear water";
        public const string TILE_EFFECT_CORRUPTION = "Corruption";
        public const string TILE_EFFECT_FLOW = "Flow";
        public const string TILE_EFFECT_FORCEFIELD = "Force field";
        public const string TILE_EFFECT_SLUDGE = "Sludge";
        public const string TILE_EFFECT_GLITCH = "Glitch";
        public const string TILE_EFFECT_SILENT_MELODY = "Silent melody";

        /// <summary>
        /// Trail keywords, each prefixed "Trail " plus a tile effect name, e.g. "Trail foul ground"
        /// next to TILE_EFFECT_FOUL_GROUND "Foul ground".
        /// </summary>
        public const string TRAIL_FOUL_GROUND = "Trail foul ground";
        public const string TRAIL_FIERY_GROUND = "Trail fiery ground";
        public const string TRAIL_TEARPOOL = "Trail tearpool";
        public const string TRAIL_CORRUPTION = "Trail corruption";
        public const string TRAIL_HAZE = "Trail haze";
        public const string TRAIL_FLOW = "Trail flow";
        public const string TRAIL_SLUDGE = "Trail sludge";
        public const string TRAIL_MINES = "Trail mines";

        /// <summary>
        /// Emanate keywords follow the same prefix pattern as trails, with "Emanate ".
        /// </summary>
        public const string EMANATE = "Emanate";

        public const string EMANATE_FOUL_GROUND = "Emanate foul ground";
        public const string EMANATE_FIERY_GROUND = "Emanate fiery ground";
        public const string EMANATE_SILENT_MELODY = "Emanate silent melody";
        public const string EMANATE_HOLY_GROUND = "Emanate holy ground";
        public const string EMANATE_HAZE = "Emanate haze";

        /// <summary>
        /// Editorial keywords for push, pull, teleport, dash and jump. They are split into out and
        /// in variants, and teleport and dash are also split by Eiris or enemy.
        /// </summary>
        public const string PUSH_EDITORIAL = "Push";
        public const string PULL_EDITORIAL = "Pull";
        public const string EIRIS_TELEPORT_OUT_EDITORIAL = "Eiris teleport out";
        public const string EIRIS_TELEPORT_IN_EDITORIAL = "Eiris teleport in";
        public const string ENEMY_TELEPORT_OUT_EDITORIAL = "Enemy teleport out";
        public const string ENEMY_TELEPORT_IN_EDITORIAL = "Enemy teleport in";
        public const string EIRIS_DASH_OUT_EDITORIAL = "Eiris dash out";
        public const string EIRIS_DASH_IN_EDITORIAL = "Eiris dash in";
        public const string ENEMY_DASH_OUT_EDITORIAL = "Enemy dash out";
        public const string ENEMY_DASH_IN_EDITORIAL = "Enemy dash in";
        public const string ENEMY_JUMP_IN_EDITORIAL = "Jump in";
        public const string ENEMY_JUMP_OUT_EDITORIAL = "Jump out";

        /// <summary>
        /// Written in PascalCase with an underscore rather than space-separated words, unlike most
        /// keywords here.
        /// </summary>
        public const string AUTO_CAST_ON_DMG_INFECT = "AutoCastOnDamageTaken_Infect";

        public const string SIMULATED = "Simulated";

        #endregion

        /// <summary>
        /// Maps 12 affliction keywords to a removal tick value, all currently -100. The field is
        /// public static but not readonly, so any code can change entries or replace the whole
        /// table. The collection initializer calls Add for each pair, so adding a duplicate key
        /// throws during type initialization, surfacing as a TypeInitializationException on first
        /// static access. Keys not listed, such as POISON_ON_HIT, make the indexer throw, so
        /// callers need TryGetValue or ContainsKey.
        /// </summary>
        public static Dictionary<string, int> AFFLICTION_REMOVAL_TICK_PER_DURATION = new Dictionary<string, int>
        {
            { DOOM, -100 },

            { SLOW_ON_HIT, -100 },

            { BLEED_ON_HIT, -100 },
            { FRACTURE_ON_HIT, -100 },
            { BREAK_ON_HIT, -100 },
            { BLUNT_ON_HIT, -100 },
            { SILENCE_ON_HIT, -100 },
            { DISARM_ON_HIT, -100 },
            { ROOT_ON_HIT, -100 },
            { NUMB_ON_HIT, -100 },
            { VULNERABILITY_ON_HIT, -100 },
            
            { OPPRESS_ON_HIT, -100 },
        };

        /// <summary>
        /// Stores the given spawner in _entitySpawner, replacing any earlier reference. There is no
        /// null check, so passing null clears the field.
        /// </summary>
        public void CacheEntitySpawner(EntitySpawner entitySpawner)
        {
            _entitySpawner = entitySpawner;
        }

    }
}
