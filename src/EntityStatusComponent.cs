/*
 * Holds one combat entity's status: its attribute dictionary, a fixed table of named effect
 * attributes that the many typed getters cast and read, and the lasting effect packages currently
 * on it, keyed by tag. Adding, counting down and removing lasting effects runs through
 * AddLastingEffect, DecreaseTurnsBy, DecreaseLastingEffectDurBy and RemoveLastingEffect, which
 * call each package's onTick and onRemoval delegates and trigger extra effects such as early
 * affliction ticks, spreading, overcharge and shields. Most stack changes are done indirectly, by
 * fetching a named Effect from GameDataDatabase and handing it to EffectInterpreter with this
 * entity as both caster and target. SetEntity and SetActorDependencies must be called before any
 * of those methods run, since they use the stored entity, interpreter and database directly. A
 * single attached observer receives feedback events through CallbackNotify.
 */
#define ENABLE_LOGS

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Attribute = Mitevel.Attribute;
using Action = System.Action;

public class EntityStatusComponent : ICallbackSubject
{
    /// <summary>
    /// Only one observer is held: Attach replaces any earlier one, and Detach clears it whatever
    /// observer is passed in.
    /// </summary>
    private ICallbackObserver callbackObserver;
    /// <summary>
    /// Set through SetEntity and read directly by the turn, removal, stack and targeting methods,
    /// so it has to be assigned before any of them is called.
    /// </summary>
    private TranspositionEntity _entity;

    /// <summary>
    /// The constructor stores the dictionary it is given by reference, so changes made through this
    /// property show up in the caller's dictionary too; Clone builds a separate dictionary of
    /// cloned attributes.
    /// </summary>
    public Dictionary<string, Attribute> Attributes { get; private set; }
    /// <summary>
    /// Filled once in the constructor. Most getters below index it directly and cast to the
    /// concrete type created there, so a missing key throws KeyNotFoundException and a mismatched
    /// type throws InvalidCastException.
    /// </summary>
    public Dictionary<string, IEffectAttribute> EffectAttributes { get; private set; }
    /// <summary>
    /// Keyed by effect tag, which the lookups in this class build as a prefix such as temp_ or
    /// perma_ followed by the effect method name. Each tag holds at most one package; a second
    /// application of the same tag replaces the first in AddLastingEffect.
    /// </summary>
    public Dictionary<string, EffectPackage> ActiveLastingEffects { get; private set; } 
    public UnlockCondition UnlockCondition { get; private set; } = null;
    /// <summary>
    /// Set only through SetTowering and kept apart from ToweringValue, which reads the "Towering"
    /// effect attribute.
    /// </summary>
    public bool Towering { get; private set; } = false;
    public int AwarenessSkillUseCount { get; private set; } = 0;
    /// <summary>
    /// Skill ids; AddAutoCastOnDamageTaken skips ids already in the list, so each appears at most
    /// once.
    /// </summary>
    public List<string> AutoCastOnDamageTaken { get; private set; }
    
    /// <summary>
    /// True when the "Targeted" string attribute returns at least one value from GetValues.
    /// </summary>
    public bool IsTargeted => TargetedBy.Length != 0;
    public bool IsPhantom { get; private set; } = false;
    public List<EntityID> OppressTargets { get; private set; }
    public List<EntityID> HyperEmpathyTargets { get; private set; }
    /// <summary>
    /// Maps an emanation effect id to positions relative to the entity; the setter is public,
    /// unlike most state here.
    /// </summary>
    public Dictionary<string, List<Position2D>> ActiveEmanateRelativePositions { get; set; } 
    /// <summary>
    /// Stays null until the first AddAutoCastOnSpawn call creates it, so readers must handle null.
    /// </summary>
    public List<SkillPositionPair> AutoCastsOnSpawn { get; private set; }

    public int ThornDamageType { get; set; } = 3;
    /// <summary>
    /// DecreaseTurnsBy sets this back to 1 on every turn-start pass.
    /// </summary>
    public float OnDeathEffectPowerMult { get; set; } = 1f;

    public bool IsSpawnInProgress { get; private set; } = false;
    public bool LootItem { get; set; } = false;
    /// <summary>
    /// Cleared on every DecreaseTurnsBy call that finds the entity alive and set only by
    /// SetRepositionedThisTurn.
    /// </summary>
    public bool RepositionedThisTurn { get; private set; } = false;
    public bool Awakened { get; private set; } = false;
    public string MimickedEntity { get; set; } = null;
    
    /// <summary>
    /// Each getter reads the entry live on every access. Bool getters cast to BoolEffectAttribute
    /// and int getters to IntEffectAttribute, matching the types the constructor creates for those
    /// keys.
    /// </summary>
    public bool HematophageValue => ((BoolEffectAttribute)EffectAttributes["Hematophage"]).Value;
    public long DarknessValue => ((IntEffectAttribute)EffectAttributes["Darkness"]).Value;
    public long ShriekValue => ((IntEffectAttribute)EffectAttributes["Shriek"]).Value;
    public long AnalysisValue => ((IntEffectAttribute)EffectAttributes["Analysis"]).Value;
    public bool InnocenceValue => ((BoolEffectAttribute)EffectAttributes["Innocence"]).Value;
    public bool FlightValue => ((BoolEffectAttribute)EffectAttributes["Flight"]).Value;
    /// <summary>
    /// The getters declared as int narrow the attribute's Value with an explicit cast, while those
    /// declared as long return it unchanged.
    /// </summary>
    public int GraceValue => (int)((IntEffectAttribute)EffectAttributes["Grace"]).Value;
    public int LimitlessValue => (int)((IntEffectAttribute)EffectAttributes["Limitless"]).Value;
    public int FrenzyValue => (int)((IntEffectAttribute)EffectAttributes["Frenzy"]).Value;
    public int PatienceHPValue => (int)((IntEffectAttribute)EffectAttributes["Patience hp"]).Value;
    public int PatiencePowerValue => (int)((IntEffectAttribute)EffectAttributes["Patience power"]).Value;
    public int FocusedListenerValue => (int)((IntEffectAttribute)EffectAttributes["Focused listener"]).Value;
    public int OverchargeValue => (int)((IntEffectAttribute)EffectAttributes["Overcharge"]).Value;
    public bool EnlightenedValue => ((BoolEffectAttribute)EffectAttributes["Enlightened"]).Value;
    public bool UnbendingDisciplineValue => ((BoolEffectAttribute)EffectAttributes["Unbending discipline"]).Value;
    public int DazeValue => (int)((IntEffectAttribute)EffectAttributes["Daze"]).Value;
    public bool StunValue => ((BoolEffectAttribute)EffectAttributes["Stun"]).Value;
    public bool DormantValue => ((BoolEffectAttribute)EffectAttributes["Dormant"]).Value;
    public long SlumberValue => ((IntEffectAttribute)EffectAttributes["Slumber"]).Value;
    public bool UnyieldingValue => ((BoolEffectAttribute)EffectAttributes["Unyielding"]).Value;
    public bool ImperviousValue => ((BoolEffectAttribute)EffectAttributes["Impervious"]).Value;
    public bool InvulnerableValue => ((BoolEffectAttribute)EffectAttributes["Invulnerable"]).Value;
    public bool SilenceValue => ((BoolEffectAttribute)EffectAttributes["Silence"]).Value;
    public long EnthrallValue => ((IntEffectAttribute)EffectAttributes["Enthrall"]).Value;
    public long DefileValue => ((IntEffectAttribute)EffectAttributes["Defile"]).Value;
    public long BrittleValue => ((IntEffectAttribute)EffectAttributes["Brittle"]).Value;
    public long SilentChoirValue => ((IntEffectAttribute)EffectAttributes["Silent choir"]).Value;
    public bool EnraptListenerValue => ((BoolEffectAttribute)EffectAttributes["Enrapt listener"]).Value;
    public bool VocalValue => ((BoolEffectAttribute)EffectAttributes["Vocal"]).Value;
    public bool DisarmValue => ((BoolEffectAttribute)EffectAttributes["Disarm"]).Value;
    public bool DeftValue => ((BoolEffectAttribute)EffectAttributes["Deft"]).Value;
    public bool RootValue => ((BoolEffectAttribute)EffectAttributes["Root"]).Value;
    public bool GroundValue => ((BoolEffectAttribute)EffectAttributes["Ground"]).Value;
    public bool SwiftValue => ((BoolEffectAttribute)EffectAttributes["Swift"]).Value;
    public bool SwiftnessValue => ((BoolEffectAttribute)EffectAttributes["Swiftness"]).Value;
    public bool SimulatedValue => ((BoolEffectAttribute)EffectAttributes["Simulated"]).Value;
    public bool DoppelValue => ((BoolEffectAttribute)EffectAttributes["Doppel"]).Value;
    public bool NumbValue => ((BoolEffectAttribute)EffectAttributes["Numb"]).Value;
    public bool AlertValue => ((BoolEffectAttribute)EffectAttributes["Alert"]).Value;
    public bool ToweringValue => ((BoolEffectAttribute)EffectAttributes["Towering"]).Value;
    public bool DoomValue => ((BoolEffectAttribute)EffectAttributes["Doom"]).Value;
    public bool RebirthValue => ((BoolEffectAttribute)EffectAttributes["Rebirth"]).Value;
    public long BarrierValue => ((IntEffectAttribute)EffectAttributes["Barrier"]).Value;
    public bool SummonedValue => ((BoolEffectAttribute)EffectAttributes["Summoned"]).Value;
    public int SummonerValue => (int)((IntEffectAttribute)EffectAttributes["Summoner"]).Value;
    public int DemolitionistValue => (int)((IntEffectAttribute)EffectAttributes["Demolitionist"]).Value;
    public bool ReplicaValue => ((BoolEffectAttribute)EffectAttributes["Replica"]).Value;
    /// <summary>
    /// Phase2, Locked, Pacified and Fireproof drop the Value suffix but read their entries the same
    /// way.
    /// </summary>
    public bool Phase2 => ((BoolEffectAttribute)EffectAttributes["Phase_2"]).Value;
    public bool Locked => ((BoolEffectAttribute)EffectAttributes["Locked"]).Value;
    public bool Pacified => ((BoolEffectAttribute)EffectAttributes["Pacified"]).Value;
    public bool Fireproof => ((BoolEffectAttribute)EffectAttributes["Fireproof"]).Value;
    public bool TankyValue => ((BoolEffectAttribute)EffectAttributes["Tanky"]).Value;
    public bool InsightfulValue => ((BoolEffectAttribute)EffectAttributes["Insightful"]).Value;
    public bool RichValue => ((BoolEffectAttribute)EffectAttributes["Rich"]).Value;
    public bool FascinatingValue => ((BoolEffectAttribute)EffectAttributes["Fascinating"]).Value;
    /// <summary>
    /// Reads the "Supercharge" entry; the property name and the dictionary key differ.
    /// </summary>
    public bool NextMoveDealsDoubleDamage => ((BoolEffectAttribute)EffectAttributes["Supercharge"]).Value;
    public bool Ghost => ((BoolEffectAttribute)EffectAttributes["Ghost"]).Value;
    public long SanityBondValue => ((IntEffectAttribute)EffectAttributes["Sanity bond"]).Value;
    public long PoisonValue => ((IntEffectAttribute)EffectAttributes["Poison"]).Value;
    public long ToxicValue => ((IntEffectAttribute)EffectAttributes["Toxic"]).Value;
    public long BleedValue => ((IntEffectAttribute)EffectAttributes["Bleed"]).Value;
    public long FractureValue => ((IntEffectAttribute)EffectAttributes["Fracture"]).Value;
    public long OppressValue => ((IntEffectAttribute)EffectAttributes["Oppress"]).Value;
    public long HyperEmpathyValue => ((IntEffectAttribute)EffectAttributes["Hyper-empathy"]).Value;
    public bool FurtiveValue => ((BoolEffectAttribute)EffectAttributes["Furtive"]).Value;
    public bool TauntedValue => ((BoolEffectAttribute)EffectAttributes["Taunted"]).Value;
    public bool ProvokeValue => ((BoolEffectAttribute)EffectAttributes["Provoke"]).Value;
    public bool ImmaterialValue => ((BoolEffectAttribute)EffectAttributes["Immaterial"]).Value;
    public bool ReflectiveValue => ((BoolEffectAttribute)EffectAttributes["Reflective"]).Value;
    public bool StealthyValue => ((BoolEffectAttribute)EffectAttributes["Stealthy"]).Value;
    public bool InvisibleValue => ((BoolEffectAttribute)EffectAttributes["Invisible"]).Value;
    public bool CamouflageValue => ((BoolEffectAttribute)EffectAttributes["Camouflage"]).Value;
    public bool OnTheWatchValue => ((BoolEffectAttribute)EffectAttributes["On the watch"]).Value;
    public bool ConcealedValue => ((BoolEffectAttribute)EffectAttributes["Concealed"]).Value;
    public bool IsolatedValue => ((BoolEffectAttribute)EffectAttributes["Isolated"]).Value;
    public bool ShadowedValue => ((BoolEffectAttribute)EffectAttributes["Shadowed"]).Value;
    /// <summary>
    /// Reads the "Thorned" key.
    /// </summary>
    public long ThornValue => ((IntEffectAttribute)EffectAttributes["Thorned"]).Value;
    public long VengefulValue => ((IntEffectAttribute)EffectAttributes["Vengeful"]).Value;
    public long AwakeValue => ((IntEffectAttribute)EffectAttributes["Awake"]).Value;
    public int RhytmicValue => (int)((IntEffectAttribute)EffectAttributes["Rhytmic"]).Value;
    public long PowerHungryValue => ((IntEffectAttribute)EffectAttributes["Power hungry"]).Value;
    public bool LightFootedValue => ((BoolEffectAttribute)EffectAttributes["Light-footed"]).Value;
    public bool SharpshooterValue => ((BoolEffectAttribute)EffectAttributes["Sharpshooter"]).Value;
    public bool AntagonismValue => ((BoolEffectAttribute)EffectAttributes["Antagonism"]).Value;
    public bool TenaciousValue => ((BoolEffectAttribute)EffectAttributes["Tenacious"]).Value;
    public bool RagingValue => ((BoolEffectAttribute)EffectAttributes["Raging"]).Value;
    public bool FocusValue => ((BoolEffectAttribute)EffectAttributes["Focus"]).Value;
    public bool ApotheosisValue => ((BoolEffectAttribute)EffectAttributes["Apotheosis"]).Value;
    public bool MemoryHolderValue => ((BoolEffectAttribute)EffectAttributes["Memory holder"]).Value;
    public bool ScrambledValue => ((BoolEffectAttribute)EffectAttributes["Scrambled"]).Value;
    /// <summary>
    /// Reads the "Tile effect forcefield" key, not a key named Forcefield.
    /// </summary>
    public bool ForcefieldValue => ((BoolEffectAttribute)EffectAttributes["Tile effect forcefield"]).Value;
    public long FleshBondProtectedValue => ((IntEffectAttribute)EffectAttributes["Flesh bond protected"]).Value;
    /// <summary>
    /// The string-valued getters return the attribute's GetValues array rather than a single value.
    /// </summary>
    public string[] FleshBondProtectorValue => ((StringEffectAttribute)EffectAttributes["Flesh bond protector"]).GetValues();
    public string[] SoulBoundValue => ((StringEffectAttribute)EffectAttributes["Soul bound"]).GetValues();
    public string[] SoulScreenedValue => ((StringEffectAttribute)EffectAttributes["Soul screened"]).GetValues();
    public string[] CastSkillOnDeathValue => ((StringEffectAttribute)EffectAttributes["Cast skill on death"]).GetValues();
    public string[] CastSkillOnEndValue => ((StringEffectAttribute)EffectAttributes["Cast skill on end"]).GetValues();
    public string[] CastWhenDamageTakenValue => ((StringEffectAttribute)EffectAttributes["Cast when damage taken"]).GetValues();
    public string[] EffectAuraValue => ((StringEffectAttribute)EffectAttributes["Effect aura"]).GetValues();
    /// <summary>
    /// These few getters check ContainsKey and return 0 when the key is absent. Every key they use
    /// is added by the constructor, so the fallback applies only if an entry is later removed from
    /// the public dictionary.
    /// </summary>
    public int InstabilityValue => EffectAttributes.ContainsKey("Instability") ? (int)((IntEffectAttribute)EffectAttributes["Instability"]).Value : 0;
    public int GrowthValue => EffectAttributes.ContainsKey("Growth") ? (int)((IntEffectAttribute)EffectAttributes["Growth"]).Value : 0;
    public int InfectValue => EffectAttributes.ContainsKey("Infect") ? (int)((IntEffectAttribute)EffectAttributes["Infect"]).Value : 0;
    public long BodyguardValue => EffectAttributes.ContainsKey("Bodyguard") ? ((IntEffectAttribute)EffectAttributes["Bodyguard"]).Value : 0;
    public long PainAntagonismValue => EffectAttributes.ContainsKey("Pain antagonism") ? ((IntEffectAttribute)EffectAttributes["Pain antagonism"]).Value : 0;
    public long FearAntagonismValue => EffectAttributes.ContainsKey("Fear antagonism") ? ((IntEffectAttribute)EffectAttributes["Fear antagonism"]).Value : 0;
    public long GriefAntagonismValue => EffectAttributes.ContainsKey("Grief antagonism") ? ((IntEffectAttribute)EffectAttributes["Grief antagonism"]).Value : 0;
    /// <summary>
    /// Nothing in this class sets this flag from the "On hit effects" attribute; other code sets
    /// it.
    /// </summary>
    public bool HasOnHitEffect { get; set; } = false;
    /// <summary>
    /// Builds a new list from the attribute's Sources values on every read, unlike the other string
    /// getters, which call GetValues.
    /// </summary>
    public List<string> OnHitEffects => ((StringEffectAttribute)EffectAttributes["On hit effects"]).Sources.Values.ToList();
    public bool HasOnMoveTrailEffect { get; set; } = false;
    public string[] OnMoveTrailEffects => ((StringEffectAttribute)EffectAttributes["Trail on move"]).GetValues();
    public string[] EmanatedEffects => ((StringEffectAttribute)EffectAttributes["Emanate"]).GetValues();
    public long FoulGroundValue => ((IntEffectAttribute)EffectAttributes["Tile effect foul ground"]).Value;
    public long FieryGroundValue => ((IntEffectAttribute)EffectAttributes["Tile effect fiery ground"]).Value;
    public bool HazeValue => ((BoolEffectAttribute)EffectAttributes["Tile effect haze"]).Value;
    public bool ThickHazeValue => ((BoolEffectAttribute)EffectAttributes["Tile effect thick haze"]).Value;
    public bool GlitchValue => ((BoolEffectAttribute)EffectAttributes["Tile effect glitch"]).Value;
    public bool FleetingValue => ((BoolEffectAttribute)EffectAttributes["Fleeting"]).Value;
    public bool MarkValue => ((BoolEffectAttribute)EffectAttributes["Mark"]).Value;
    public int ViolenceValue => (int)((IntEffectAttribute)EffectAttributes["Violence"]).Value;
    public bool PragmatismValue => ((BoolEffectAttribute)EffectAttributes["Pragmatism"]).Value;
    public bool SadismValue => ((BoolEffectAttribute)EffectAttributes["Sadism"]).Value;
    public bool SilentMelodyValue => ((BoolEffectAttribute)EffectAttributes["Silent melody"]).Value;
    public int DistressValue => (int)((IntEffectAttribute)EffectAttributes["Distress"]).Value;
    public int MasochismValue => (int)((IntEffectAttribute)EffectAttributes["Masochism"]).Value;
    public int AbandonValue => (int)((IntEffectAttribute)EffectAttributes["Abandon"]).Value;
    public int ResurrectionSicknessValue => (int)((IntEffectAttribute)EffectAttributes["Resurrection sickness"]).Value;
    public bool DeceptionValue => ((BoolEffectAttribute)EffectAttributes["Deception"]).Value;
    public bool UndeathValue => ((BoolEffectAttribute)EffectAttributes["Undeath"]).Value;
    
    public int MaturityValue => (int)((IntEffectAttribute)EffectAttributes["Maturity"]).Value;
    
    public int MagnifyValue => (int)((IntEffectAttribute)EffectAttributes["Magnify"]).Value;
    public int HauntedValue => (int)((IntEffectAttribute)EffectAttributes["Haunted"]).Value;
    public bool AllInValue => ((BoolEffectAttribute)EffectAttributes["All in"]).Value;

    /// <summary>
    /// One value per targeting source; RemoveTargeted removes sources keyed by the targeter's EID
    /// value.
    /// </summary>
    public string[] TargetedBy => ((StringEffectAttribute)EffectAttributes["Targeted"]).GetValues();

    public bool Undying { get; set; }
    
    /// <summary>
    /// Incremented by AddOneTileMovedTo and reset to 0 by ResetTileMovedToCount during the
    /// end-of-turn pass of DecreaseTurnsBy.
    /// </summary>
    public int TilesMovedToThisTurn { get; set; } = 0;
    
    /// <summary>
    /// The tag prefixes tried in this order. GetAppliedLastingEffect returns the first match, while
    /// the Tick methods tick every prefix that is present.
    /// </summary>
    private string[] _tagPrefixes = new[] { "temp_", "perma_", "tile_temp_", "tile_perma_" };
    /// <summary>
    /// Assigned in SetActorDependencies; OnLastingEffectCountChange does nothing while it is still
    /// null.
    /// </summary>
    private EffectInterpreter _effectInterpreter;
    private TurnBasedEncounterManager _tbeManager;
    private GameDataDatabase _gameDataDb;

    // used detect an entity's first time using a skill
    private Dictionary<string, int> _entitySkillUsageCount;
    /// <summary>
    /// Counts per skill unique id for the current turn. Every DecreaseTurnsBy call on a living
    /// entity clears it, whether at turn start or turn end, and ResetSkillUsageCount clears it as
    /// well.
    /// </summary>
    private Dictionary<string, int> _skillsUsedThisTurn;
    /// <summary>
    /// Method names of negative effects already spread this turn. It stays null until
    /// AddSpreadEffectThisTurn or ResetSpreadNegativeEffects creates it, and both readers treat
    /// null as empty.
    /// </summary>
    private List<string> _negativeEffectsSpreadThisTurn;

    /// <summary>
    /// Public fields that are neither read nor reset anywhere in this class.
    /// </summary>
    public long ShriekDamageValue = 0;
    public long AnalysisDamageValue = 0;
    public long InnocenceDamageValue = 0;
    /// <summary>
    /// DecreaseTurnsBy does not reset this counter; other code manages it.
    /// </summary>
    public int InstantsSpentThisTurn = 0;

    /// <summary>
    /// The new component has no entity, interpreter, database or observer, so SetEntity and
    /// SetActorDependencies must follow before effects are added, ticked or removed.
    /// </summary>
    public EntityStatusComponent(Dictionary<string, Attribute> Attributes)
    {
        ActiveLastingEffects = new Dictionary<string, EffectPackage>();
        this.Attributes = Attributes;
        // Keys must match the getters' strings exactly, including case and spaces. Each entry's
        // type decides which cast its getter uses. Some entries, such as "Regen", "Hope" and "Tile
        // effect holy ground", have no getter here and can only be reached through
        // EffectAttributes by key.
        EffectAttributes = new Dictionary<string, IEffectAttribute>
        {
            { "Stun", new BoolEffectAttribute() },
            { "Dormant", new BoolEffectAttribute() },
            { "Slumber", new IntEffectAttribute() },
            { "Unyielding", new BoolEffectAttribute() },
            { "Silence", new BoolEffectAttribute() },
            { "Vocal", new BoolEffectAttribute() },
            { "Disarm", new BoolEffectAttribute() },
            { "Deft", new BoolEffectAttribute() },
            { "Root", new BoolEffectAttribute() },
            { "Ground", new BoolEffectAttribute() },
            { "Swift", new BoolEffectAttribute() },
            { "Swiftness", new BoolEffectAttribute() },
            { "Numb", new BoolEffectAttribute() },
            { "Alert", new BoolEffectAttribute() },
            { "Towering", new BoolEffectAttribute() },
            { "Daze", new IntEffectAttribute() },
            { "Poison", new IntEffectAttribute() },
            { "Toxic", new IntEffectAttribute() },
            { "Regen", new IntEffectAttribute() },
            { "Supercharge", new BoolEffectAttribute() },
            { "Ghost", new BoolEffectAttribute() },
            { "Bleed", new IntEffectAttribute() },
            { "Fracture", new IntEffectAttribute() },
            { "Rebirth", new BoolEffectAttribute() },
            { "Doom", new BoolEffectAttribute() },
            { "Doomcaster", new BoolEffectAttribute() },
            { "Cast skill on death", new StringEffectAttribute() },
            { "Cast skill on end", new StringEffectAttribute() },
            { "Cast when damage taken", new StringEffectAttribute() },
            { "Effect aura", new StringEffectAttribute() },
            { "Barrier", new IntEffectAttribute() },
            { "Furtive", new BoolEffectAttribute() },
            { "Taunted", new BoolEffectAttribute() },
            { "Provoke", new BoolEffectAttribute() },
            { "Immaterial", new BoolEffectAttribute() },
            { "Summoned", new BoolEffectAttribute() },
            { "On hit effects", new StringEffectAttribute() },
            { "Trail on move", new StringEffectAttribute() },
            { "Emanate", new StringEffectAttribute() },
            { "Tanky", new BoolEffectAttribute() },
            { "Insightful", new BoolEffectAttribute() },
            { "Rich", new BoolEffectAttribute() },
            { "Fascinating", new BoolEffectAttribute() },
            { "Thorned", new IntEffectAttribute() },
            { "Reflective", new BoolEffectAttribute() },
            { "Vengeful", new IntEffectAttribute() },
            { "Awake", new IntEffectAttribute() },
            { "Rhytmic", new IntEffectAttribute() },
            { "Power hungry", new IntEffectAttribute() },
            { "Stealthy", new BoolEffectAttribute() },
            { "Invisible", new BoolEffectAttribute() },
            { "Camouflage", new BoolEffectAttribute() },
            { "On the watch", new BoolEffectAttribute() },
            { "Shadowed", new BoolEffectAttribute() },
            { "Impervious", new BoolEffectAttribute() },
            { "Invulnerable", new BoolEffectAttribute() },
            { "Light-footed", new BoolEffectAttribute() },
            { "Tenacious", new BoolEffectAttribute() },
            { "Raging", new BoolEffectAttribute() },
            { "Violence", new IntEffectAttribute() },
            { "Pragmatism", new BoolEffectAttribute() },
            { "Sadism", new BoolEffectAttribute() },
            { "Distress", new IntEffectAttribute() },
            { "Masochism", new IntEffectAttribute() },
            { "Maturity", new IntEffectAttribute() },
            { "Instability", new IntEffectAttribute() },
            { "Growth", new IntEffectAttribute() },
            { "Infect", new IntEffectAttribute() },
            { "Darkness", new IntEffectAttribute() },
            { "Tile effect foul ground", new IntEffectAttribute() },
            { "Tile effect fiery ground", new IntEffectAttribute() },
            { "Tile effect holy ground", new IntEffectAttribute() },
            { "Tile effect haze", new BoolEffectAttribute() },
            { "Tile effect thick haze", new BoolEffectAttribute() },
            { "Tile effect corruption", new IntEffectAttribute() },
            { "Tile effect forcefield", new BoolEffectAttribute() },
            { "Flesh bond protected", new IntEffectAttribute() },
            { "Flesh bond protector", new StringEffectAttribute() },
            { "Soul bound", new StringEffectAttribute() },
            { "Soul screened", new StringEffectAttribute() },
            { "Fading away", new BoolEffectAttribute() },
            { "Memory holder", new BoolEffectAttribute() },
            { "Scrambled", new BoolEffectAttribute() },
            { "Replica", new BoolEffectAttribute() },
            { "Focus", new BoolEffectAttribute() },
            { "Phase_2", new BoolEffectAttribute() },
            { "Locked", new BoolEffectAttribute() },
            { "Pacified", new BoolEffectAttribute() },
            { "Fireproof", new BoolEffectAttribute() },
            { "Fleeting", new BoolEffectAttribute() },
            { "Mark", new BoolEffectAttribute() },
            { "Summoner", new IntEffectAttribute() },
            { "Oppress", new IntEffectAttribute() },
            { "Hyper-empathy", new IntEffectAttribute() },
            { "Concealed", new BoolEffectAttribute() },
            { "Isolated", new BoolEffectAttribute() },
            { "Sanity bond", new IntEffectAttribute() },
            { "Abandon", new IntEffectAttribute() },
            { "Deception", new BoolEffectAttribute() },
            { "Undeath", new BoolEffectAttribute() },
            { "Bodyguard", new IntEffectAttribute() },
            { "Antagonism", new BoolEffectAttribute() },
            { "Pain antagonism", new IntEffectAttribute() },
            { "Fear antagonism", new IntEffectAttribute() },
            { "Grief antagonism", new IntEffectAttribute() },
            { "Targeted", new StringEffectAttribute() },
            { "Tile effect glitch", new BoolEffectAttribute() },
            { "Doppel", new BoolEffectAttribute() },
            { "Magnify", new IntEffectAttribute() },
            { "Haunted", new IntEffectAttribute() },
            { "Simulated", new BoolEffectAttribute() },
            { "Sharpshooter", new BoolEffectAttribute() },
            { "Resurrection sickness", new IntEffectAttribute() },
            { "Silent melody", new BoolEffectAttribute() },
            { "Enthrall", new IntEffectAttribute() },
            { "Silent choir", new IntEffectAttribute() },
            { "Enrapt listener", new BoolEffectAttribute() },
            { "Overcharge", new IntEffectAttribute() },
            { "Flight", new BoolEffectAttribute() },
            { "Enlightened", new BoolEffectAttribute() },
            { "Analysis", new IntEffectAttribute() },
            { "Shriek", new IntEffectAttribute() },
            { "Focused listener", new IntEffectAttribute() },
            { "Grace", new IntEffectAttribute() },
            { "Defile", new IntEffectAttribute() },
            { "Brittle", new IntEffectAttribute() },
            { "Apotheosis", new BoolEffectAttribute() },
            { "Unbending discipline", new BoolEffectAttribute() },
            { "Limitless", new IntEffectAttribute() },
            { "Frenzy", new IntEffectAttribute() },
            { "Patience hp", new IntEffectAttribute() },
            { "Patience power", new IntEffectAttribute() },
            { "All in", new BoolEffectAttribute() },
            { "Hope", new IntEffectAttribute() },
            { "Innocence", new BoolEffectAttribute() },
            { "Hematophage", new BoolEffectAttribute() },
            { "Demolitionist", new IntEffectAttribute() }
        };
        // Lifetime skill counts per unique id, used by GetSkillUsageCount to detect first use.
        _entitySkillUsageCount = new Dictionary<string, int>();
        _skillsUsedThisTurn = new Dictionary<string, int>();
        AutoCastOnDamageTaken = new List<string>();
        OppressTargets = new List<EntityID>();
        HyperEmpathyTargets = new List<EntityID>();
        ActiveEmanateRelativePositions = new Dictionary<string, List<Position2D>>();
        IsPhantom = false;
        LootItem = false;
    }
    
    /// <summary>
    /// The Hyper-empathy attribute keeps a separate contribution for each source entity id. This
    /// returns that source's CurrentTotalValue, or 0 if the source never contributed.
    /// </summary>
    public long GetHyperEmpathyValueFrom(string fromEntityId)
    {
        IntEffectAttribute attribute = (IntEffectAttribute)EffectAttributes["Hyper-empathy"];
        if (!attribute.Sources.ContainsKey(fromEntityId))
            return 0;
        return attribute.Sources[fromEntityId].CurrentTotalValue;
    }

    /// <summary>
    /// When the tag is new, the package is added and the debuff-based Growth and Patience stack
    /// resync runs. When the tag is already present, an optional early affliction tick may run
    /// first; then the old package is replaced by the new one, which keeps the longer of the two
    /// durations.
    /// </summary>
    public void AddLastingEffect(EffectPackage effectPackage)
    {
        // A summoned caster tagged impulse is replaced by the player entity before the package is
        // stored, so later ticks and removals use the player as caster.
        if (effectPackage.Parameters.caster != null && effectPackage.Parameters.caster.Tags.HasFlag(TranspositionEntity.EntityTags.impulse) &&
            effectPackage.Parameters.caster.StatusComponent.SummonedValue)
        {
            effectPackage.Parameters.caster = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
        }
        // Re-application path: the package already stored under this tag is the old effect that is
        // about to be replaced.
        if (ActiveLastingEffects.ContainsKey(effectPackage.Parameters.Effect.Tag))
        {
            Effect oldEffect = ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.Effect;
            
            //Triggering Early affliction removal tick
            if (effectPackage.Parameters.Target.Team == 1)
            {
                // The early tick only considers team 1 targets whose old effect is an affliction
                // with positive remaining duration; permanent (-1) and already expired (0) effects
                // are left out.
                if (Effect.IsAffliction(oldEffect.MethodName) && oldEffect.Duration > 0)
                {
                    // Reads the player's attribute, so a missing attribute counts as 0 through the
                    // null-conditional and null-coalescing operators.
                    if ((Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().TryGetAttribute("Early affliction removal tick")?.CurrentValue ?? 0) > 0)
                    {
                        // The value is only compared with 1 below. A stacking affliction, meaning
                        // the player has an "Effect stacks <method>" attribute above 0 or the
                        // affliction stacks naturally, gets 100 and skips the early tick, so only
                        // non-stacking afflictions tick early on re-application.
                        int stackCount = ((Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().TryGetAttribute("Effect stacks " + oldEffect.MethodName)?.CurrentValue ?? 0) > 0 || Effect.IsNaturallyStackingAffliction(oldEffect.MethodName)) ? 100 : 1;
                        
                        // The method name must also be an effect attribute key and appear in
                        // AFFLICTION_REMOVAL_TICK_PER_DURATION, which supplies the per-turn
                        // factor.
                        if (stackCount == 1 && EffectAttributes.ContainsKey(oldEffect.MethodName) && 
                            EffectInterpreter.AFFLICTION_REMOVAL_TICK_PER_DURATION.ContainsKey(oldEffect.MethodName))
                        {
                            //Negative effects and afflictions notes
                            if ((Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().TryGetAttribute("Negative effect spread on removal")?.CurrentValue ?? 0) > 0 &&
                                !_entity.IsDead)
                            {
                                if (Effect.IsAffliction(effectPackage.Parameters.Effect.MethodName) ||
                                    Effect.IsNegativeEffect(effectPackage.Parameters.Effect.MethodName) && !_entity.IsDead)
                                {
                                    // Spreading happens at most once per method name per turn. The
                                    // name is recorded before spreading, and the end-of-turn pass
                                    // of DecreaseTurnsBy clears the record.
                                    if (!_entity.StatusComponent.HasSpreadEffectThisTurn(effectPackage.Parameters.Effect.MethodName))
                                    {
                                        _entity.StatusComponent.AddSpreadEffectThisTurn(effectPackage.Parameters.Effect.MethodName);
                                        // A fresh instance is fetched by Name instead of reusing
                                        // the live package, so the spread copy carries no state
                                        // from this application.
                                        Effect baseEffect = _gameDataDb.GetEffectInstance(effectPackage.Parameters.Effect.Name);
                                        _effectInterpreter.SpreadEffect(baseEffect, EffectTargetType.FOE, _entity);
                                    }
                                }
                            }
                            
                            // The multiplier is changed only for this single onTick and then
                            // restored. With a saved 1.0, a factor of 0.5 and 4 turns left, the
                            // tick runs at 2.0 and the package goes back to 1.0. A saved 0 is
                            // replaced rather than multiplied, because multiplying would leave it
                            // at 0.
                            float savedMult = ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.multiplier;
                            
                            if (savedMult != 0)
                            {
                                ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.multiplier *=
                                    (EffectInterpreter.AFFLICTION_REMOVAL_TICK_PER_DURATION[oldEffect.MethodName] * oldEffect.Duration);
                            }
                            else
                            {
                                ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.multiplier = (EffectInterpreter.AFFLICTION_REMOVAL_TICK_PER_DURATION[oldEffect.MethodName] * oldEffect.Duration);
                            }
                            
                           
                            // The stored package takes the new application's simulation result
                            // before ticking. Unlike SimulateAddLastingEffect, the old result is
                            // not restored, because the package is replaced right afterwards.
                            ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.skillSimulationResult = effectPackage.Parameters.skillSimulationResult;
                            
                            // The remaining duration of the old effect is turned into one
                            // immediate tick, run on the old package's parameters.
                            ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Methods.onTick(
                                ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters);
                            
                            ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.multiplier = savedMult;
                        } 
                    }
                }
            }
            
            // The replacement keeps the longer duration: with 3 turns left on the old effect and a
            // new duration of 2, the new effect is set to 3; a new duration of 5 stays 5.
            if (effectPackage.Parameters.Effect.Duration < oldEffect.Duration)
            {
                effectPackage.Parameters.Effect.SetDuration(oldEffect.Duration);
            }
            // Replaces the whole package. The lasting effect count does not change, so
            // OnLastingEffectCountChange is not called on this path.
            ActiveLastingEffects[effectPackage.Parameters.Effect.Tag] = effectPackage;
        }
        else
        {
            ActiveLastingEffects.Add(effectPackage.Parameters.Effect.Tag, effectPackage);
            // Called only for a tag that was not present before, which keeps the Growth and
            // Patience resync tied to real changes in the number of effects.
            OnLastingEffectCountChange(effectPackage, true);
        }
    }

    /// <summary>
    /// Runs the same early affliction tick as AddLastingEffect without spreading and without
    /// storing or replacing any package; when the tag is absent nothing happens. Both the
    /// multiplier and the simulation result are restored afterwards, so the stored package keeps
    /// its parameters apart from whatever onTick itself changes.
    /// </summary>
    public void SimulateAddLastingEffect(EffectPackage effectPackage)
    {
        if (ActiveLastingEffects.ContainsKey(effectPackage.Parameters.Effect.Tag))
        {
            Effect oldEffect = ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.Effect;
            
            //Triggering Early affliction removal tick
            if (effectPackage.Parameters.Target.Team == 1)
            {
                if (Effect.IsAffliction(oldEffect.MethodName) && oldEffect.Duration > 0)
                {
                    if ((Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().TryGetAttribute("Early affliction removal tick")?.CurrentValue ?? 0) > 0)
                    {
                        int stackCount = ((Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().TryGetAttribute("Effect stacks " + oldEffect.MethodName)?.CurrentValue ?? 0) > 0 || Effect.IsNaturallyStackingAffliction(oldEffect.MethodName)) ? 100 : 1;
                        
                        if (stackCount == 1 && EffectAttributes.ContainsKey(oldEffect.MethodName) && 
                            EffectInterpreter.AFFLICTION_REMOVAL_TICK_PER_DURATION.ContainsKey(oldEffect.MethodName))
                        {
                            float savedMult = ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.multiplier;
                            // Saved so the stored package gets back its own simulation result once
                            // the simulated tick is done.
                            SkillSimulationResult savedResult = ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.skillSimulationResult;
                            
                            if (savedMult != 0)
                            {
                                ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.multiplier *=
                                    (EffectInterpreter.AFFLICTION_REMOVAL_TICK_PER_DURATION[oldEffect.MethodName] * oldEffect.Duration);
                            }
                            else
                            {
                                ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.multiplier = (EffectInterpreter.AFFLICTION_REMOVAL_TICK_PER_DURATION[oldEffect.MethodName] * oldEffect.Duration);
                            }
                           
                            ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.skillSimulationResult = effectPackage.Parameters.skillSimulationResult;
                            
                            // onTick receives the simulation result passed in with the new package
                            // while the multiplier is scaled by the remaining duration.
                            ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Methods.onTick(
                                ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters);
                            
                            ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.multiplier = savedMult;
                            ActiveLastingEffects[effectPackage.Parameters.Effect.Tag].Parameters.skillSimulationResult = savedResult;
                        } 
                    }
                }
            }
        }
    }

    /// <summary>
    /// Called with isTurnStart true and false. Each effect counts down in only one of the two
    /// passes, chosen by its CountsdownAtTurnStart. The end pass also does end-of-turn upkeep, and
    /// the start pass resets OnDeathEffectPowerMult. A dead entity returns at once, and nothing is
    /// cleared.
    /// </summary>
    public void DecreaseTurnsBy(int turns, bool isTurnStart)
    {
        if (_entity.IsDead)
        {
            return;
        }

        _skillsUsedThisTurn.Clear();
        RepositionedThisTurn = false;
        List<string> toRemove = new List<string>();
        // A snapshot of the keys is taken because onTick, the overcharge damage and the effects
        // interpreted here can add or remove lasting effects during the loop. The ContainsKey
        // check below skips keys removed in the meantime.
        string[] remainingEffectKeys = ActiveLastingEffects.Keys.ToArray();

        foreach (string key in remainingEffectKeys)
        {
            if (ActiveLastingEffects.ContainsKey(key))
            {
                var effect = ActiveLastingEffects[key].Parameters.Effect;
                // An effect already at 0 is queued for removal without ticking, whichever pass
                // this is.
                if (effect.Duration == 0)
                    toRemove.Add(key);
                else
                {
                    // handle instant grey counter logic for player
                    if (isTurnStart && _entity.EID == Mitevel.Patterns.Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid() && effect.HasAttribute("Positive lasting grants overcharge against dmg"))
                    {
                        AddOverchargeStack();
                        // Runs at every turn start for each such effect, before the phase filter,
                        // so it also runs for effects that count down at turn end. With an
                        // attribute value of 120 and max Hp 500: (120 - 100) * 0.01 * 500 = 100
                        // damage, dealt unaltered to the player.
                        long overchargeDamage = (long)((effect.EffectApplicationAttributes.GetEffectAttribute("Positive lasting grants overcharge against dmg") -100) * .01f * _entity.GetAttribute("Hp").MaxValue);
                        _effectInterpreter.DealUnalteredDamage(overchargeDamage, _entity);
                    }
                    
                    // Skips effects whose countdown belongs to the other pass: no tick and no
                    // duration change this time.
                    if ((isTurnStart && !effect.CountsdownAtTurnStart) || (!isTurnStart && effect.CountsdownAtTurnStart))
                        continue;

                    // handle ticking effects
                    if (effect.EffectType == EffectType.Ticking && effect.TicksWithTurns)
                    {
                        // While the entity is Impervious or Invulnerable, ticking effects skip
                        // their tick but their duration still counts down below.
                        if (!ImperviousValue && !InvulnerableValue)
                        {
                            ActiveLastingEffects[key].Methods.onTick(ActiveLastingEffects[key].Parameters);
                            // Returns at once if the tick killed the entity: later effects are not
                            // counted down, queued removals do not run, and no notification is
                            // sent.
                            if (_entity.IsDead)
                            {
                                return;
                            }
                        }
                    }

                    // A duration of -1 marks a permanent effect, which never counts down.
                    if (effect.Duration != -1)
                    {
                        // With duration 2 and turns 1 the effect drops to 1; on its next matching
                        // pass it reaches 0 and is queued.
                        effect.DecreaseDurationBy(turns);
                        if (effect.Duration == 0)
                        {
                            toRemove.Add(key);
                        }
                    }
                }
            }
        }

        // Removal waits until the loop ends so the snapshot walk is not disturbed. Each removal
        // can fire expiration effects, so death is checked after every one.
        foreach (string s in toRemove)
        {
            RemoveLastingEffect(s);
            if (_entity.IsDead)
            {
                return;
            }
        }

        if (!isTurnStart)
        {
            // Resets the tiles-moved count and clears any Grace stacks.
            ResetTileMovedToCount();
            // Clears the per-turn spread record so each negative effect may spread again next
            // turn.
            ResetSpreadNegativeEffects();

            // force invisibility
            if (CamouflageValue && !ActiveLastingEffects.ContainsKey("perma_Invisible") && !ActiveLastingEffects.ContainsKey("temp_Invisible"))
            {
                Effect invisible = _gameDataDb.GetEffectInstance("Invisible_perma");
                _effectInterpreter.InterpretEffect(invisible, _entity, _entity);
            }

            // reset masochism stack
            if (MasochismValue > 0)
            {
                // Masochism stacks are reset at every turn end while any are present.
                Effect stackReset = _gameDataDb.GetEffectInstance("Masochism stack reset");
                _effectInterpreter.InterpretEffect(stackReset, _entity, _entity);
            }

            // remove unused abandon instant
            if (_entity.TryGetAttribute("Has abandon") != null && _entity.TryGetAttribute("Has abandon").CurrentValue > 0)
            {
                // Each instant left unused gets one Abandon application: 2 available instants
                // means two applications. When none are left but Abandon stacks exist, the stacks
                // are reset and the perma_Abandon effect is removed.
                int abandonToRemove = (int)Attributes["Available instants"].CurrentValue;
                if (abandonToRemove > 0)
                {
                    Effect removeInstant = _gameDataDb.GetEffectInstance("Abandon");
                    for (int i = 0; i < abandonToRemove; i++)
                        _effectInterpreter.InterpretEffect(removeInstant, _entity, _entity);
                }
                else if (AbandonValue > 0 && abandonToRemove == 0)
                {
                    Effect stackReset = _gameDataDb.GetEffectInstance("Abandon stack reset");
                    _effectInterpreter.InterpretEffect(stackReset, _entity, _entity);

                    RemoveLastingEffect("perma_Abandon");
                }
            }

            // decrease instability stack
            if (_entity.Team == 0 && InstabilityValue > 0)
            {
                // Applies one stack-down effect per turn end, only to team 0 entities with
                // Instability above 0.
                Effect stackDown = _gameDataDb.GetEffectInstance("Instability stack down");
                _effectInterpreter.InterpretEffect(stackDown, _entity, _entity);
            }

            // Sent only from the end-of-turn pass, after all upkeep effects have been interpreted.
            CallbackNotify(AudioVisualEventOrchestrator.END_TURN_LASTING_EFFECT_FEEDBACK, _entity, null);
        }
        else if (isTurnStart)
        {
            // At turn start the on-death power multiplier resets to 1. Any code that reads it later
            // in the turn sees 1 unless something sets it again.
            OnDeathEffectPowerMult = 1f;
        }
        // Sent from both passes once countdown and removals have finished, unless the entity died
        // on the way.
        CallbackNotify(AudioVisualEventOrchestrator.EFFECT_TURN_DECREASED, _entity, null);
    }

    /// <summary>
    /// Counts down every non-permanent lasting effect by count, whatever its countdown phase. It
    /// runs no ticks, skips the death check and leaves per-turn state alone. A key queued twice is
    /// removed only once, because the second RemoveLastingEffect call finds it gone and returns
    /// false.
    /// </summary>
    public void DecreaseLastingEffectDurBy(int count)
    {
        List<string> toRemove = new List<string>();
        string[] remainingEffectKeys = ActiveLastingEffects.Keys.ToArray();

        foreach (string key in remainingEffectKeys)
        {
            Effect effect = ActiveLastingEffects[key].Parameters.Effect;
            if (effect.Duration == 0)
                toRemove.Add(key);
            if (effect.Duration != -1)
            {
                effect.DecreaseDurationBy(count);
                if (effect.Duration == 0)
                    toRemove.Add(key);
            }
        }

        foreach (string s in toRemove)
        {
            RemoveLastingEffect(s);
        }

        CallbackNotify(AudioVisualEventOrchestrator.EFFECT_TURN_DECREASED, _entity, null);
    }

    /// <summary>
    /// Returns true only when a package was actually removed. silent suppresses the REMOVE_EFFECT
    /// notification; removeAura allows removing effects that come from an aura; ignoreGameplay
    /// drops the package without expiration bonuses, spreading, the early tick, onRemoval or the
    /// count-change resync.
    /// </summary>
    public bool RemoveLastingEffect(string key, bool silent = false, bool removeAura = false, bool ignoreGameplay = false)
    {
        if (!ActiveLastingEffects.ContainsKey(key))
        {
            return false;
        }

        Effect effect = ActiveLastingEffects[key].Parameters.Effect;
        // Effects coming from an aura stay in place and false is returned unless removeAura is
        // set.
        if (effect.IsFromAura && !removeAura)
        {
            return false;
        }

        EffectPackage effectPackageToRemove = ActiveLastingEffects[key];
        // Removed before any side effect runs, so re-entrant removals of this key return false and
        // the resync in OnLastingEffectCountChange no longer counts it.
        ActiveLastingEffects.Remove(key);

        if (!ignoreGameplay)
        {
            //Player-specific stuff
            if (_entity.Team == 0)
            {
                //Overcharge generation on removal
                if (effect.HasAttribute("Overcharge on expiration") && effect.EffectApplicationAttributes.GetEffectAttribute("Overcharge on expiration") > 0)
                {
                    // The attribute value minus 100 gives the number of Overcharge applications:
                    // 102 gives 2, and any value of 100 or below gives none.
                    int overchargeToGen = effect.EffectApplicationAttributes.GetEffectAttribute("Overcharge on expiration") - 100;
                    for (int i = 0; i < overchargeToGen; i++)
                    {
                        Effect overchargeEffect = _gameDataDb.GetEffectInstance("Overcharge");
                        _effectInterpreter.InterpretEffect(overchargeEffect, effectPackageToRemove.Parameters.Target, effectPackageToRemove.Parameters.Target);
                    }
                }

                //Shield generation on removal
                if (effect.HasAttribute("Shield on expiration"))
                {
                    // With an attribute value of 130 and max Hp 200: 200 * (1.30 - 1) = 60 shield
                    // points, rounded to the nearest integer.
                    long shieldValue = Mathf.RoundToInt(_entity.GetAttribute("Hp").MaxValue * ((effect.EffectApplicationAttributes.GetEffectAttribute("Shield on expiration") * .01f) - 1));
                    Effect shieldEffect = _gameDataDb.GetEffectInstance("Shield");
                    Modifier shieldMod = new Modifier("Shield", shieldValue);
                    shieldEffect.OverrideDurationModifiers(new[] {shieldMod, shieldMod});
                    _effectInterpreter.InterpretEffect(shieldEffect, effectPackageToRemove.Parameters.Target, effectPackageToRemove.Parameters.Target);
                }
            }
            //Enemy-specific
            else if (_entity.Team == 1)
            {
                //Active skill
                if ((Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().TryGetAttribute("Negative effect spread on removal")?.CurrentValue ?? 0) > 0 &&
                    !_entity.IsDead)
                {
                    if (Effect.IsAffliction(effectPackageToRemove.Parameters.Effect.MethodName) ||
                        Effect.IsNegativeEffect(effectPackageToRemove.Parameters.Effect.MethodName))
                    {
                        if (!_entity.StatusComponent.HasSpreadEffectThisTurn(effectPackageToRemove.Parameters.Effect.MethodName))
                        {
                            _entity.StatusComponent.AddSpreadEffectThisTurn(effectPackageToRemove.Parameters.Effect.MethodName);
                            Effect baseEffect = _gameDataDb.GetEffectInstance(effectPackageToRemove.Parameters.Effect.Name);
                            _effectInterpreter.SpreadEffect(baseEffect, EffectTargetType.FOE, _entity);
                        }
                    }
                }
                
                //Early affliction tick

                if (Effect.IsAffliction(effect.MethodName) && effect.Duration > 0)
                {
                    if ((Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().TryGetAttribute("Early affliction removal tick")?.CurrentValue ?? 0) > 0)
                    {
                        if (EffectAttributes.ContainsKey(effect.MethodName) && EffectInterpreter.AFFLICTION_REMOVAL_TICK_PER_DURATION.ContainsKey(effect.MethodName))
                        {
                            // Same multiplier scaling as in AddLastingEffect, applied to the
                            // package that was just removed and restored after its tick.
                            float savedMult = effectPackageToRemove.Parameters.multiplier;

                            if (savedMult != 0)
                            {
                                effectPackageToRemove.Parameters.multiplier *=
                                    (EffectInterpreter.AFFLICTION_REMOVAL_TICK_PER_DURATION[effect.MethodName] * effect.Duration);
                            }
                            else
                            {
                                effectPackageToRemove.Parameters.multiplier = (EffectInterpreter.AFFLICTION_REMOVAL_TICK_PER_DURATION[effect.MethodName] * effect.Duration);
                            }

                            effectPackageToRemove.Methods.onTick(effectPackageToRemove.Parameters);
                            effectPackageToRemove.Parameters.multiplier = savedMult;
                        }
                    }
                }
            }

            // onRemoval runs after the expiration extras, then the Growth and Patience resync sees
            // the reduced effect count.
            effectPackageToRemove.Methods.onRemoval(effectPackageToRemove.Parameters);
            OnLastingEffectCountChange(effectPackageToRemove, false);
        }

        if (!silent)
            CallbackNotify(AudioVisualEventOrchestrator.REMOVE_EFFECT, new EntityEffectPair(_entity, effect), null);

        return true;
    }

    /// <summary>
    /// Writes the composed name back into modifier.modifiedAttribute, so the caller's modifier is
    /// changed. Once the name is composed it no longer equals a bare prefix, so a later call on the
    /// same modifier leaves it as it is. The attribute must already exist in Attributes, or the
    /// indexer throws.
    /// </summary>
    public void ApplyPassiveModifier(string id, PassiveModifier modifier, Attribute.RatioHandling ratioHandling)
    {
        // compose with attribute prefix if exists
        modifier.modifiedAttribute = GetFullPassiveModifierAttribute(modifier);

        Attribute modifiedAttribute = Attributes[modifier.modifiedAttribute];
        if (modifier.isMultiplier)
        {
            // Multiplicative modifiers use floatValue and additive ones use intValue, both
            // stacking under the given id.
            modifiedAttribute.AddMultiplicativeModifier(id, modifier.floatValue, ratioHandling, Attribute.AttributeMethod.STACK);
        }
        else
        {
            modifiedAttribute.AddAdditiveModifier(id, modifier.intValue, ratioHandling, Attribute.AttributeMethod.STACK);
        }
    }

    /// <summary>
    /// The id must be the one used in ApplyPassiveModifier. Removal always keeps the ratio,
    /// whatever ratio handling was used when the modifier was applied.
    /// </summary>
    public void RemovePassiveModifier(string id, PassiveModifier modifier)
    {
        // compose with attribute prefix if exists
        modifier.modifiedAttribute = GetFullPassiveModifierAttribute(modifier);

        Attribute modifiedAttribute = Attributes[modifier.modifiedAttribute];
        if (modifier.isMultiplier)
        {
            modifiedAttribute.RemoveMultiplicativeModifier(id, Attribute.RatioHandling.keepRatio);
        }
        else
        {
            modifiedAttribute.RemoveAdditiveModifier(id, Attribute.RatioHandling.keepRatio);
        }
    }

    /// <summary>
    /// For the listed prefix names, each ending in a space, the appended string is joined on:
    /// "Effect stacks " plus "Bleed" gives "Effect stacks Bleed", the same pattern AddLastingEffect
    /// looks up. With no appended string the error is logged and the bare prefix is returned. Any
    /// other name is returned unchanged.
    /// </summary>
    public string GetFullPassiveModifierAttribute(PassiveModifier modifier)
    {
        string fullAttribute = modifier.modifiedAttribute;
        switch (modifier.modifiedAttribute)
        {
            case ("Form summon attribute "):
            case ("Effect lifesteals "):
            case ("Effect stacks "):
            case ("Dmg mult with "):
            case ("Dmg mult while under "):
            case ("Range mod w tag "):
            case ("Min cd mod w tag "):
            case ("Duration mod w tag "):
            case ("Disc cost mult w tag "):
            {
                if (!string.IsNullOrEmpty(modifier.appendedAttributeString))
                    fullAttribute += modifier.appendedAttributeString;
                else
                    WLog.LogError("Applying passive modifier to prefix attribute " + modifier.modifiedAttribute + " without any appended string value",
                        WLog.LogLevel.fundamental);
                break;
            }
            default:
            {
                break;
            }
        }

        return fullAttribute;
    }

    /// <summary>
    /// Copies each Attribute through its Clone, clones any UnlockCondition and copies
    /// MimickedEntity. Lasting effects, effect attribute values, counters, entity, dependencies and
    /// observer all start fresh from the constructor, so the clone needs SetEntity and
    /// SetActorDependencies before use.
    /// </summary>
    public EntityStatusComponent Clone()
    {
        var attr = new Dictionary<string, Attribute>();
        foreach (string k in this.Attributes.Keys)
            attr.Add(k, this.Attributes[k].Clone());
        EntityStatusComponent cloneComponent = new EntityStatusComponent(attr);
        if (UnlockCondition != null)
        {
            cloneComponent.SetUnlockCondition(UnlockCondition.Clone());
        }

        cloneComponent.MimickedEntity = MimickedEntity;
        return cloneComponent;
    }

    /// <summary>
    /// Same as Clone except that each attribute is rebuilt with CloneFromBaseValueAndKeepModifiers.
    /// </summary>
    public EntityStatusComponent CloneWithFullAttributeInformation()
    {
        var attr = new Dictionary<string, Attribute>();
        foreach (string k in this.Attributes.Keys)
        {
            attr.Add(k, this.Attributes[k].CloneFromBaseValueAndKeepModifiers());
        }
        EntityStatusComponent cloneComponent = new EntityStatusComponent(attr);
        if (UnlockCondition != null)
        {
            cloneComponent.SetUnlockCondition(UnlockCondition.Clone());
        }

        cloneComponent.MimickedEntity = MimickedEntity;
        return cloneComponent;
    }

    public void SetEntity(TranspositionEntity entity)
    {
        _entity = entity;
    }
    
    public void SetTowering(bool towering)
    {
        Towering = towering;
    }
    
    /// <summary>
    /// Keeps Growth stacks equal to the number of Offense-aligned lasting effects, adding or
    /// removing one stack per application: 3 such effects and 1 stack means two Growth
    /// applications. Changes to Growth itself are skipped, so the Growth effects interpreted here
    /// do not start the resync again.
    /// </summary>
    private void OnLastingEffectCountChange(EffectPackage changedEffectPackage, bool addingEffect)
    {
        if (_effectInterpreter == null)
            return;

        if ((_entity.TryGetAttribute("Debuffs cause swell")?.CurrentValue ?? 0) > 0 && changedEffectPackage.Parameters.Effect.MethodName != "Growth")
        {
            int debuffCount = _entity.StatusComponent.ActiveLastingEffects.Values
                .Where(x => x.Parameters.Effect.EffectAlignment == EffectAlignment.Offense)
                .ToList().Count;
            int growthStackCount = _entity.StatusComponent.GrowthValue;
            if (growthStackCount < debuffCount)
            {
                int growthStackNeeded = debuffCount - growthStackCount;
                Effect growthAddStackEffect = _gameDataDb.GetEffectInstance("Growth");
                for (int i = 0; i < growthStackNeeded; i++)
                    _effectInterpreter.InterpretEffect(growthAddStackEffect, _entity, _entity);
            }
            else if (growthStackCount > debuffCount)
            {
                int growthStackNeeded = growthStackCount - debuffCount;
                Effect growthRemoveStackEffect = _gameDataDb.GetEffectInstance("Growth remove stack");
                for (int i = 0; i < growthStackNeeded; i++)
                    _effectInterpreter.InterpretEffect(growthRemoveStackEffect, _entity, _entity);
            }
        }

        // Checks the player's "Has patience" attribute even when this entity is not the player,
        // then lets the interpreter update Patience stacks.
        if ((Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().TryGetAttribute("Has patience")?.CurrentValue ?? 0) > 0)
        {
            _effectInterpreter.UpdatePatienceStacks();
        }
    }

    /// <summary>
    /// Applies one add or remove effect for each unit of difference from the current stack value:
    /// target 5 from 2 gives three adds, target 1 from 4 gives three removes, and an equal target
    /// does nothing.
    /// </summary>
    public void SetPatienceHPStacks(int count)
    {
        int patienceHPStacksToAdd = count - PatienceHPValue;
        if (patienceHPStacksToAdd > 0)
        {
            Effect patienceHPAddStackEffect = _gameDataDb.GetEffectInstance("Patience hp");
            for (int i = 0; i < patienceHPStacksToAdd; i++)
                _effectInterpreter.InterpretEffect(patienceHPAddStackEffect, _entity, _entity);
        }
        else if (patienceHPStacksToAdd < 0)
        {
            Effect patienceHPRemoveStackEffect = _gameDataDb.GetEffectInstance("Patience hp remove stack");
            for (int i = 0; i < Mathf.Abs(patienceHPStacksToAdd); i++)
                _effectInterpreter.InterpretEffect(patienceHPRemoveStackEffect, _entity, _entity);
        }
    }

    /// <summary>
    /// Same stepping as SetPatienceHPStacks, using the Patience power effects.
    /// </summary>
    public void SetPatiencePowerStacks(int count)
    {
        int patiencePowerStacksToAdd = count - PatiencePowerValue;
        if (patiencePowerStacksToAdd > 0)
        {
            Effect patiencePowerAddStackEffect = _gameDataDb.GetEffectInstance("Patience power");
            for (int i = 0; i < patiencePowerStacksToAdd; i++)
                _effectInterpreter.InterpretEffect(patiencePowerAddStackEffect, _entity, _entity);
        }
        else if (patiencePowerStacksToAdd < 0)
        {
            Effect patiencePowerRemoveStackEffect = _gameDataDb.GetEffectInstance("Patience power remove stack");
            for (int i = 0; i < Mathf.Abs(patiencePowerStacksToAdd); i++)
                _effectInterpreter.InterpretEffect(patiencePowerRemoveStackEffect, _entity, _entity);
        }
    }

    /// <summary>
    /// Without a simulation it needs live Bleed above 0; a dead entity never ticks. When the
    /// simulation's worst result has a Bleed applied to this entity, only that simulated package
    /// ticks. Otherwise every live Bleed package under each tag prefix ticks, receiving the
    /// simulation result, which may be null.
    /// </summary>
    public void TickBleed(SkillSimulationResult skillSimulationResult = null)
    {
        if ((skillSimulationResult == null && BleedValue <= 0) || _entity.IsDead)
        {
            return;
        }

        if (skillSimulationResult != null && skillSimulationResult.WorstResult.GetOrCreateEID(_entity.EID).AppliedLastingEffect.ContainsKey("Bleed"))
        {
            EffectPackage appliedEffectPackage = skillSimulationResult.WorstResult.GetOrCreateEID(_entity.EID).AppliedLastingEffect["Bleed"];
            appliedEffectPackage.Parameters.skillSimulationResult = skillSimulationResult;
            appliedEffectPackage.Methods.onTick(appliedEffectPackage.Parameters);
        }
        else
        {
            foreach (string prefix in _tagPrefixes)
            {
                if (ActiveLastingEffects.ContainsKey(prefix + "Bleed"))
                {
                    EffectPackage effectPackage = ActiveLastingEffects[prefix + "Bleed"];
                    effectPackage.Parameters.skillSimulationResult = skillSimulationResult;
                    effectPackage.Methods.onTick(effectPackage.Parameters);
                }
            }
        }
    }

    /// <summary>
    /// Unlike TickBleed, the simulated package is looked up in the separate simulation dictionary,
    /// not in skillSimulationResult.WorstResult. When no simulation dictionary is passed, live
    /// packages tick.
    /// </summary>
    public void TickFracture(SkillSimulationResult skillSimulationResult = null, Dictionary<EntityID, EffectsSimulationResult> simulation = null)
    {
        if ((skillSimulationResult == null && FractureValue <= 0) || _entity.IsDead)
        {
            return;
        }

        if (simulation != null && simulation.GetOrCreateEID(_entity.EID).AppliedLastingEffect.ContainsKey("Fracture"))
        {
            EffectPackage appliedEffectPackage = simulation.GetOrCreateEID(_entity.EID).AppliedLastingEffect["Fracture"];
            appliedEffectPackage.Parameters.skillSimulationResult = skillSimulationResult;
            appliedEffectPackage.Methods.onTick(appliedEffectPackage.Parameters);
        }
        else
        {
            foreach (string prefix in _tagPrefixes)
            {
                if (ActiveLastingEffects.ContainsKey(prefix + "Fracture"))
                {
                    EffectPackage effectPackage = ActiveLastingEffects[prefix + "Fracture"];
                    effectPackage.Parameters.skillSimulationResult = skillSimulationResult;
                    effectPackage.Methods.onTick(effectPackage.Parameters);
                }
            }
        }
    }

    /// <summary>
    /// Ticks only live Oppress packages under each prefix; there is no simulated-package path.
    /// </summary>
    public void TickOppress(SkillSimulationResult skillSimulationResult = null)
    {
        if ((skillSimulationResult == null && OppressValue <= 0) || _entity.IsDead)
        {
            return;
        }

        foreach (string prefix in _tagPrefixes)
        {
            if (ActiveLastingEffects.ContainsKey(prefix + "Oppress"))
            {
                EffectPackage effectPackage = ActiveLastingEffects[prefix + "Oppress"];
                effectPackage.Parameters.skillSimulationResult = skillSimulationResult;
                effectPackage.Methods.onTick(effectPackage.Parameters);
            }
        }
    }

    /// <summary>
    /// Each tile moved to adds one Grace stack while the entity's "Has grace" attribute is above 0,
    /// so those stacks follow the per-turn tile count.
    /// </summary>
    public void AddOneTileMovedTo()
    {
        _entity.StatusComponent.TilesMovedToThisTurn++;
        if ((_entity.TryGetAttribute("Has grace")?.CurrentValue ?? 0) > 0)
        {
            Effect graceStackAddEffect = _gameDataDb.GetEffectInstance("Grace");
            _effectInterpreter.InterpretEffect(graceStackAddEffect, _entity, _entity);
        }
    }

    /// <summary>
    /// Clears Grace stacks with a reset effect and then removes the permanent Grace package.
    /// </summary>
    public void ResetTileMovedToCount()
    {
        TilesMovedToThisTurn = 0;
        if (GraceValue > 0)
        {
            Effect removeAllGraceEffect = _gameDataDb.GetEffectInstance("Grace stack reset");
            _effectInterpreter.InterpretEffect(removeAllGraceEffect, _entity, _entity);

            RemoveLastingEffect("perma_Grace");
        }
    }

    /// <summary>
    /// Emanation starts by interpreting the named effect with this entity as both caster and
    /// target.
    /// </summary>
    public void StartEmanation(string emanationEffectId)
    {
        Effect emanationEffect = _gameDataDb.GetEffectInstance(emanationEffectId);
        _effectInterpreter.InterpretEffect(emanationEffect, _entity, _entity);
    }

    /// <summary>
    /// Removes five fixed emanation effects under every tag prefix. Entries in
    /// ActiveEmanateRelativePositions are left as they are.
    /// </summary>
    public void StopAllEmanations()
    {
        RemoveAnyEffect("Emanate holy ground");
        RemoveAnyEffect("Emanate fiery ground");
        RemoveAnyEffect("Emanate foul ground");
        RemoveAnyEffect("Emanate silent melody");
        RemoveAnyEffect("Emanate haze");
    }

    /// <summary>
    /// Both counters are keyed by the skill's unique id. The per-turn count is cleared by
    /// DecreaseTurnsBy, while the lifetime count lasts until ResetSkillUsageCount.
    /// </summary>
    public void AddSkillUsageCount(string skillUniqueId, string skillId)
    {
        if (!_skillsUsedThisTurn.ContainsKey(skillUniqueId))
        {
            _skillsUsedThisTurn.Add(skillUniqueId, 0);
        }

        _skillsUsedThisTurn[skillUniqueId]++;

        if (_entitySkillUsageCount.ContainsKey(skillUniqueId))
        {
            _entitySkillUsageCount[skillUniqueId]++;
        }
        else
        {
            _entitySkillUsageCount.Add(skillUniqueId, 1);
        }
    }

    public int GetSkillUsageCount(string skillUniqueId)
    {
        return _entitySkillUsageCount.ContainsKey(skillUniqueId) ? _entitySkillUsageCount[skillUniqueId] : 0;
    }

    /// <summary>
    /// Finds the first skill on the entity with this Id and returns that skill's per-turn count by
    /// unique id, or 0 when the skill or its count is missing.
    /// </summary>
    public int GetSkillUsageCountThisTurn(string skillId)
    {
        Skill skill = _entity.GetSkills().Find(x => x.Id == skillId);
        if (skill != null && _skillsUsedThisTurn.ContainsKey(skill.UniqueId)) return _skillsUsedThisTurn[skill.UniqueId];
        return 0;
    }

    public bool HasSpreadEffectThisTurn(string effectMethod)
    {
        if (_negativeEffectsSpreadThisTurn == null)
            return false;
        return _negativeEffectsSpreadThisTurn.Contains(effectMethod);
    }

    /// <summary>
    /// Does not check for duplicates; callers check HasSpreadEffectThisTurn first.
    /// </summary>
    public void AddSpreadEffectThisTurn(string effectMethod)
    {
        if (_negativeEffectsSpreadThisTurn == null)
            _negativeEffectsSpreadThisTurn = new List<string>();
        _negativeEffectsSpreadThisTurn.Add(effectMethod);
    }

    /// <summary>
    /// Clears both the lifetime and the per-turn skill counts.
    /// </summary>
    public void ResetSkillUsageCount()
    {
        _entitySkillUsageCount?.Clear();
        _skillsUsedThisTurn?.Clear();
    }

    /// <summary>
    /// Creates the list on first use, so HasSpreadEffectThisTurn finds it empty rather than null.
    /// </summary>
    public void ResetSpreadNegativeEffects()
    {
        if (_negativeEffectsSpreadThisTurn == null)
            _negativeEffectsSpreadThisTurn = new List<string>();
        else
            _negativeEffectsSpreadThisTurn.Clear();
    }

    public bool HasUsedSkillThisTurn(string skillUniqueId)
    {
        return _skillsUsedThisTurn.ContainsKey(skillUniqueId);
    }

    public bool HasASkillBeenUsedThisTurn()
    {
        return _skillsUsedThisTurn.Count > 0;
    }

    public bool HasUsedSpecificSkillThisTurn(string skillId)
    {
        // Always false for an entity that is not controlled, even if it used the skill.
        if (!_entity.IsControlled) return false;
        return _entity.GetSkills().Find(x => x.Id == skillId && _skillsUsedThisTurn.ContainsKey(x.UniqueId)) != null;
    }

    public void IncrementAwarenessSkillUse()
    {
        AwarenessSkillUseCount += 1;
    }

    public void SetIsSpawnInProgress(bool state)
    {
        IsSpawnInProgress = state;
    }

    public void SetRepositionedThisTurn()
    {
        RepositionedThisTurn = true;
    }

    /// <summary>
    /// Removes only the temp_ and perma_ Invisible tags. With Camouflage, the end-of-turn pass of
    /// DecreaseTurnsBy applies Invisible again.
    /// </summary>
    public void TryRemoveInvisible()
    {
        if (!InvisibleValue)
            return;

        WLog.Log("TryRemoveInvisible from entity " + _entity.Id + " at time " + Time.time, WLog.LogLevel.fundamental);
        RemoveLastingEffect("temp_Invisible");
        RemoveLastingEffect("perma_Invisible");
    }

    /// <summary>
    /// Tries five tag prefixes for the id. RemoveLastingEffect takes removeAura before
    /// ignoreGameplay, so the arguments are passed in that order even though this method's own
    /// parameters are in the other order.
    /// </summary>
    public void RemoveAnyEffect(string id, bool silent = false, bool ignoreGameplay = false, bool removeAura = false)
    {
        RemoveLastingEffect("temp_" + id, silent, removeAura, ignoreGameplay);
        RemoveLastingEffect("perma_" + id, silent, removeAura, ignoreGameplay);
        RemoveLastingEffect("tile_" + id, silent, removeAura, ignoreGameplay);
        RemoveLastingEffect("tile_perma_" + id, silent, removeAura, ignoreGameplay);
        RemoveLastingEffect("tile_temp_" + id, silent, removeAura, ignoreGameplay);
    }

    public void AddAutoCastOnDamageTaken(string skillId)
    {
        if (AutoCastOnDamageTaken.Contains(skillId))
        {
            return;
        }
        AutoCastOnDamageTaken.Add(skillId);
    }

    public void RemoveAutoCastOnDamageTaken(string skillId)
    {
        if (AutoCastOnDamageTaken.Contains(skillId))
        {
            AutoCastOnDamageTaken.Remove(skillId);
        }
    }

    public void ClearAutoCastOnDamageTaken()
    {
        AutoCastOnDamageTaken.Clear();
    }

    /// <summary>
    /// Each stack helper fetches a fresh effect instance and interprets it on the entity itself:
    /// one call changes the stack once.
    /// </summary>
    public void AddOverchargeStack()
    {
        Effect overchargeEffect = _gameDataDb.GetEffectInstance("Overcharge");
        _effectInterpreter.InterpretEffect(overchargeEffect, _entity, _entity);
    }

    public void RemoveOverchargeStack()
    {
        Effect removeOverchargeEffect = _gameDataDb.GetEffectInstance("Overcharge remove stack");
        _effectInterpreter.InterpretEffect(removeOverchargeEffect, _entity, _entity);
    }

    public void AddLimitlessStack()
    {
        Effect addStack = _gameDataDb.GetEffectInstance("Limitless");
        _effectInterpreter.InterpretEffect(addStack, _entity, _entity);
    }

    public void RemoveLimitlessStack()
    {
        Effect removeStack = _gameDataDb.GetEffectInstance("Limitless remove stack");
        _effectInterpreter.InterpretEffect(removeStack, _entity, _entity);
    }

    public void AddFrenzyStack()
    {
        Effect addStack = _gameDataDb.GetEffectInstance("Frenzy");
        _effectInterpreter.InterpretEffect(addStack, _entity, _entity);
    }

    public void RemoveFrenzyStack()
    {
        Effect removeStack = _gameDataDb.GetEffectInstance("Frenzy remove stack");
        _effectInterpreter.InterpretEffect(removeStack, _entity, _entity);
    }

    public void SetUnlockCondition(UnlockCondition unlockCondition)
    {
        UnlockCondition = unlockCondition;
    }

    /// <summary>
    /// Does nothing without an unlock condition. Otherwise it removes both Locked tags and marks
    /// the condition unlocked.
    /// </summary>
    public void Unlock()
    {
        if (UnlockCondition == null)
            return;
        RemoveLastingEffect("temp_Locked");
        RemoveLastingEffect("perma_Locked");
        UnlockCondition.unlocked = true;
    }

    public void SetAsTargeted(TranspositionEntity targeter)
    {
        Effect t = _gameDataDb.GetEffectInstance("target");
        // The targeter is the caster and this entity the target, so the targeter's id becomes a
        // source of "Targeted".
        _effectInterpreter.InterpretEffect(t, targeter, _entity);
    }

    public void RemoveTargeted(TranspositionEntity targeter)
    {
        // Only a team 0 entity targeted by a team 1 entity is handled; any other pairing returns
        // at once.
        if (_entity.Team != 0 || targeter.Team != 1)
            return;
        StringEffectAttribute targeted = (StringEffectAttribute)_entity.StatusComponent.EffectAttributes["Targeted"];
        // Sources are keyed by the string form of the targeter's EID value.
        targeted.RemoveSource(targeter.EID.Value.ToString());
        // The Targeted effect is removed only after its last source has gone.
        if (targeted.Sources.Count == 0)
        {
            RemoveAnyEffect("Targeted");
        }
    }

    public void SetIsPhantom(bool isOn)
    {
        IsPhantom = isOn;
    }

    public void AddAutoCastOnSpawn(SkillPositionPair skillPositionPair)
    {
        if (AutoCastsOnSpawn == null)
            AutoCastsOnSpawn = new List<SkillPositionPair>();
        AutoCastsOnSpawn.Add(skillPositionPair);
    }

    /// <summary>
    /// Has to be called before any method that interprets effects or fetches them from the
    /// database.
    /// </summary>
    public void SetActorDependencies(EffectInterpreter effectInterpreter, GameDataDatabase gameDataDb)
    {
        _effectInterpreter = effectInterpreter;
        _gameDataDb = gameDataDb;
    }

    /// <summary>
    /// Overwrites any list already stored for this id and keeps the given list itself rather than a
    /// copy.
    /// </summary>
    public void SetEmanateRelativePos(string effectId, List<Position2D> positions)
    {
        if (!ActiveEmanateRelativePositions.ContainsKey(effectId))
        {
            ActiveEmanateRelativePositions.Add(effectId, null);
        }

        ActiveEmanateRelativePositions[effectId] = positions;
    }

    /// <summary>
    /// Returns the stored list itself, so changes the caller makes to it change this component's
    /// state. GetEmanateRelativePosCopy returns a separate list.
    /// </summary>
    public List<Position2D> GetEmanateRelativePos(string effectId)
    {
        if (!ActiveEmanateRelativePositions.ContainsKey(effectId))
        {
            return null;
        }

        return ActiveEmanateRelativePositions[effectId];
    }

    public List<Position2D> GetEmanateRelativePosCopy(string effectId)
    {
        if (!ActiveEmanateRelativePositions.ContainsKey(effectId))
        {
            return null;
        }

        List<Position2D> positions = new List<Position2D>();
        positions.AddRange(ActiveEmanateRelativePositions[effectId]);
        return positions;
    }

    /// <summary>
    /// Ignores unknown ids, null lists and positions not in the list; otherwise removes the first
    /// equal position.
    /// </summary>
    public void RemoveEmanateRelativePos(string effectId, Position2D pos)
    {
        if (!ActiveEmanateRelativePositions.ContainsKey(effectId))
        {
            return;
        }

        if (ActiveEmanateRelativePositions[effectId] == null || !ActiveEmanateRelativePositions[effectId].Contains(pos))
        {
            return;
        }

        ActiveEmanateRelativePositions[effectId].Remove(pos);
    }

    /// <summary>
    /// Drops the whole position list for the id, if present.
    /// </summary>
    public void RemoveEmanatedEffect(string effectId)
    {
        if (!ActiveEmanateRelativePositions.ContainsKey(effectId))
        {
            return;
        }

        ActiveEmanateRelativePositions.Remove(effectId);
    }

    /// <summary>
    /// Counts how many of the six affliction values are above 0, giving a result from 0 to 6
    /// whatever the stack sizes.
    /// </summary>
    public int GetUniqueAfflictionCount()
    {
        int count = 0;
        if (PoisonValue > 0)
            count += 1;
        if (ToxicValue > 0)
            count += 1;
        if (FractureValue > 0)
            count += 1;
        if (BleedValue > 0)
            count += 1;
        if (OppressValue > 0)
            count += 1;
        if (HyperEmpathyValue > 0)
            count += 1;
        return count;
    }

    /// <summary>
    /// When an affliction with the same method name is present under any tag, only its temp_ tag is
    /// removed and the method returns. Otherwise the affliction with the lowest non-negative
    /// duration is chosen: with durations 3, 1 and -1, the one with 1 is removed. Permanent (-1)
    /// effects and durations of 999 or more are never chosen, and on a tie the first one found
    /// wins.
    /// </summary>
    public void RemoveSameOrOldestAffliction(string newAfflictionMethodName = "")
    {
        Debug.LogWarning("RemoveSameOrOldestAffliction " + newAfflictionMethodName + " from " + _entity.DebugCredentials);
        if (!string.IsNullOrEmpty(newAfflictionMethodName))
        {
            List<KeyValuePair<string, EffectPackage>> sameEffects = ActiveLastingEffects.Where(x => x.Value.Parameters.Effect.MethodName == newAfflictionMethodName)?.ToList();
            if (sameEffects?.Count() > 0)
            {
                RemoveLastingEffect("temp_" + newAfflictionMethodName);
                return;
            }
        }

        List<KeyValuePair<string, EffectPackage>> afflictions = ActiveLastingEffects.Where(x => Effect.IsAffliction(x.Value.Parameters.Effect.MethodName))?.ToList();
        int oldestDuration = 999;
        string afflictionToRemove = "";
        foreach (KeyValuePair<string, EffectPackage> affliction in afflictions)
        {
            if (affliction.Value.Parameters.Effect.Duration >= 0 && affliction.Value.Parameters.Effect.Duration < oldestDuration)
            {
                oldestDuration = affliction.Value.Parameters.Effect.Duration;
                afflictionToRemove = affliction.Value.Parameters.Effect.MethodName;
            }
        }

        if (string.IsNullOrEmpty(afflictionToRemove))
            return;
        RemoveLastingEffect("temp_" + afflictionToRemove);
    }

    /// <summary>
    /// Returns the Effect under the first tag prefix that matches, or null when no prefix matches.
    /// </summary>
    public Effect GetAppliedLastingEffect(string effectMethod)
    {
        foreach (string prefix in _tagPrefixes) {
            if (ActiveLastingEffects.ContainsKey(prefix + effectMethod))
            {
                return ActiveLastingEffects[prefix + effectMethod].Parameters.Effect;
            }
        }
        return null;
    }

    public void SetAwakened()
    {
        Awakened = true;
    }

    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    /// <summary>
    /// Events go to the single attached observer and are dropped when none is attached.
    /// </summary>
    public void CallbackNotify(string tag, object subject, Action callback)
    {
        if (callbackObserver == null)
            return;
        callbackObserver.Update(tag, subject, callback);
    }
}
