/*
 * Builds the table that maps each effect keyword string to an EffectMethodWrapper. Each wrapper
 * holds the delegate that applies that effect and, where one is given, the delegates that remove
 * it and run it each tick. InitializeEffectMethods fills a local dictionary one key at a time and
 * assigns it to EffectMethods only once every entry has been added. Many keywords are registered
 * with the same handler methods, so those handlers must tell their keywords apart from the
 * EffectParameterWrapper they receive.
 */
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using DigitalGlitches;

namespace Mitevel.Transposition
{
	////////////////////////////////////// PURPOSE ///////////////////////////////////////
	// This class is used to interpret Effect Keywords given to it to dictate what 	//
	// effects should be applied to a given target.								 		//
	//////////////////////////////////////////////////////////////////////////////////////
	public partial class EffectInterpreter : ICallbackSubject
	{
		// Declare all abilities into the dictionary along with the wrappers.
		// The Dictionary allows us to cache ALL of our abilities in relation to their
		// keywords, making it easier to retrieve them when we need them.
		void InitializeEffectMethods()
		{
			// Create a new Dictionary.
			Dictionary<string, EffectMethodWrapper> tempDictionary = new Dictionary<string, EffectMethodWrapper>();
			
			///// First parameter is the method that applies the effect. Second, optional, parameter is the method that removes the effect. Third, optional, parameter is the method run on each tick. EffectInterpreter methods can only have one parameter that is an EffectParameterWrapper 
			
			tempDictionary.Add(INSTANT_DAMAGE, new EffectMethodWrapper(InstantDamage));
			// Dictionary.Add throws an ArgumentException when a key is already present, so two
			// keyword constants holding the same string would stop initialization at the second
			// Add. Because the table is built in tempDictionary and assigned only at the end,
			// EffectMethods would then keep what it held before instead of a half-filled table.
			tempDictionary.Add(INSTANT_HEAL, new EffectMethodWrapper(InstantHeal));
			// Keys use the default string comparer, which is ordinal and case-sensitive, so a
			// keyword has to match its constant's text exactly, letter case included, to find this
			// wrapper.
			tempDictionary.Add(INSTANT_LIFESTEAL, new EffectMethodWrapper(InstantLifesteal));
			// Each entry gets its own EffectMethodWrapper instance, even when another key is
			// registered with the very same methods, so no wrapper object is shared between
			// keywords.
			tempDictionary.Add(BLOOD_BURST, new EffectMethodWrapper(BloodBurstApplication));
			tempDictionary.Add(ADD_AWARENESS, new EffectMethodWrapper(AddAwarenessApplication));
			// Entries built with a single delegate, like this one, register no removal or tick
			// method, so nothing in this table undoes what such a keyword applies.
			tempDictionary.Add(TELEPORT, new EffectMethodWrapper(Teleport));
			tempDictionary.Add(TELEPORT_TO_CENTER, new EffectMethodWrapper(TeleportToCenter));
			tempDictionary.Add(POSITION_SWAP, new EffectMethodWrapper(PositionSwapApplication));
			tempDictionary.Add(CHARGE, new EffectMethodWrapper(Charge));
			// StunApplication and StunRemoval are registered together in one wrapper; which of the
			// two runs, and when, is decided by the code that reads the wrapper, not by this
			// table.
			tempDictionary.Add(STUN, new EffectMethodWrapper(StunApplication, StunRemoval));
			tempDictionary.Add(UNYIELDING, new EffectMethodWrapper(UnyieldingApplication, UnyieldingRemoval));
			tempDictionary.Add(SILENCE, new EffectMethodWrapper(SilenceApplication, SilenceRemoval));
			// ENTHRALL is the first entry with a third delegate, EnthrallTick, which fills the
			// per-tick slot; entries without one leave that slot unset.
			tempDictionary.Add(ENTHRALL, new EffectMethodWrapper(EnthrallApplication, EnthrallRemoval, EnthrallTick));
			tempDictionary.Add(VOCAL, new EffectMethodWrapper(VocalApplication, VocalRemoval));
			tempDictionary.Add(DISARM, new EffectMethodWrapper(DisarmApplication, DisarmRemoval));
			tempDictionary.Add(DEFT, new EffectMethodWrapper(DeftApplication, DeftRemoval));
			tempDictionary.Add(ROOT, new EffectMethodWrapper(RootApplication, RootRemoval));
			tempDictionary.Add(GROUND, new EffectMethodWrapper(GroundApplication, GroundRemoval));
			tempDictionary.Add(SWIFT, new EffectMethodWrapper(SwiftApplication, SwiftRemoval));
			tempDictionary.Add(NUMB, new EffectMethodWrapper(NumbApplication, NumbRemoval));
			tempDictionary.Add(ALERT, new EffectMethodWrapper(AlertApplication, AlertRemoval));
			// DAZE also carries a tick method, unlike the neighbouring entries that register only
			// an application and a removal.
			tempDictionary.Add(DAZE, new EffectMethodWrapper(DazeApplication, DazeRemoval, DazeTick));
			tempDictionary.Add(SHIELD, new EffectMethodWrapper(ShieldApplication, ShieldRemoval));
			// DAMAGE_UP and DAMAGE_DOWN share the multiplier pair, while DAMAGE_REDUCTION_UP and
			// DAMAGE_REDUCTION_DOWN below use the additive pair; moving a keyword from one pair to
			// the other changes which method computes its effect.
			tempDictionary.Add(DAMAGE_UP, new EffectMethodWrapper(BuffOrDebuffMultiplierApplication, BuffOrDebuffMultiplierRemoval));
			tempDictionary.Add(DAMAGE_DOWN, new EffectMethodWrapper(BuffOrDebuffMultiplierApplication, BuffOrDebuffMultiplierRemoval));
			// The additive pair is reused by the damage-reduction, DoT-resistance, healing,
			// pain/fear/grief-resistance and REACH keys. Each handler receives only an
			// EffectParameterWrapper, so anything that must differ between these keywords has to
			// be carried in that wrapper.
			tempDictionary.Add(DAMAGE_REDUCTION_UP, new EffectMethodWrapper(BuffOrDebuffAdditiveApplication, BuffOrDebuffAdditiveRemoval));
			tempDictionary.Add(DAMAGE_REDUCTION_DOWN, new EffectMethodWrapper(BuffOrDebuffAdditiveApplication, BuffOrDebuffAdditiveRemoval));
			tempDictionary.Add(DOT_RES_UP, new EffectMethodWrapper(BuffOrDebuffAdditiveApplication, BuffOrDebuffAdditiveRemoval));
			tempDictionary.Add(DOT_RES_DOWN, new EffectMethodWrapper(BuffOrDebuffAdditiveApplication, BuffOrDebuffAdditiveRemoval));
			tempDictionary.Add(HEALING_UP, new EffectMethodWrapper(BuffOrDebuffAdditiveApplication, BuffOrDebuffAdditiveRemoval));
			tempDictionary.Add(HEALING_DOWN, new EffectMethodWrapper(BuffOrDebuffAdditiveApplication, BuffOrDebuffAdditiveRemoval));
			// DOT_UP and DOT_DOWN use the multiplier pair, while DOT_RES_UP and DOT_RES_DOWN above
			// use the additive pair, the same split as between DAMAGE_UP and DAMAGE_REDUCTION_UP.
			tempDictionary.Add(DOT_UP, new EffectMethodWrapper(BuffOrDebuffMultiplierApplication, BuffOrDebuffMultiplierRemoval));
			tempDictionary.Add(DOT_DOWN, new EffectMethodWrapper(BuffOrDebuffMultiplierApplication, BuffOrDebuffMultiplierRemoval));
			// POISON and TOXIC each register all three delegates, so both have a per-tick method
			// besides their application and removal.
			tempDictionary.Add(POISON, new EffectMethodWrapper(PoisonApplication, PoisonRemoval, PoisonTick));
			tempDictionary.Add(TOXIC, new EffectMethodWrapper(ToxicApplication, ToxicRemoval, ToxicTick));
			// DECONTAMINATE through CLEANSE register only an application method, so their wrappers
			// have no removal or tick delegate.
			tempDictionary.Add(DECONTAMINATE, new EffectMethodWrapper(DecontaminateApplication));
			tempDictionary.Add(RECUPERATE, new EffectMethodWrapper(RecuperateApplication));
			tempDictionary.Add(THERAPY, new EffectMethodWrapper(TherapyApplication));
			tempDictionary.Add(FORTIFY, new EffectMethodWrapper(FortifyApplication));
			tempDictionary.Add(CLEANSE, new EffectMethodWrapper(CleanseApplication));
			tempDictionary.Add(REGEN, new EffectMethodWrapper(RegenApplication, RegenRemoval, RegenTick));
			// EXPLODE_POISON is an application-only key separate from POISON; this table makes no
			// link between the two.
			tempDictionary.Add(EXPLODE_POISON, new EffectMethodWrapper(ExplodePoisonApplication));
			// MOVESPEED_UP and MOVESPEED_DOWN do not use the shared buff or debuff pairs; each has
			// its own methods, the Haste pair and the Slow pair.
			tempDictionary.Add(MOVESPEED_UP, new EffectMethodWrapper(HasteApplication, HasteRemoval));
			tempDictionary.Add(MOVESPEED_DOWN, new EffectMethodWrapper(SlowApplication, SlowRemoval));
			// SUMMONING and SUMMONING_RANDOM are application-only, while SUMMONED and SUMMONER
			// just below carry removal methods, so these neighbouring keys have wrappers of
			// different shapes.
			tempDictionary.Add(SUMMONING, new EffectMethodWrapper(SummonEntities));
			tempDictionary.Add(SUMMONING_RANDOM, new EffectMethodWrapper(SummonRandomEntities));
			tempDictionary.Add(SUMMONED, new EffectMethodWrapper(SetSummonedApplication, SetSummonedRemoval));
			tempDictionary.Add(SUMMONER, new EffectMethodWrapper(SummonerApplication, SummonerRemoval));
			// REPLICATE is application-only and REPLICA has a removal; the same split appears
			// later for SUMMON_DOPPEL and DOPPEL.
			tempDictionary.Add(REPLICATE, new EffectMethodWrapper(ReplicateApplication));
			tempDictionary.Add(REPLICA, new EffectMethodWrapper(SetReplicaApplication, SetReplicaRemoval));
			tempDictionary.Add(NEXT_MOVE_DEALS_DOUBLE, new EffectMethodWrapper(NextMoveDealsDoubleApplication, NextMoveDealsDoubleRemoval));
			tempDictionary.Add(REDUCE_COOLDOWNS, new EffectMethodWrapper(ReduceCooldownsApplication));
			tempDictionary.Add(RESET_SKILL_USE, new EffectMethodWrapper(ResetSkillUseApplication));
			tempDictionary.Add(GHOST, new EffectMethodWrapper(GhostApplication, GhostRemoval));
			// BLEED, FRACTURE, OPPRESS and HYPEREMPATHY each carry a tick method, joining POISON
			// and TOXIC among the entries with per-tick work.
			tempDictionary.Add(BLEED, new EffectMethodWrapper(BleedApplication, BleedRemoval, BleedTick));
			tempDictionary.Add(FRACTURE, new EffectMethodWrapper(FractureApplication, FractureRemoval, FractureTick));
			tempDictionary.Add(OPPRESS, new EffectMethodWrapper(OppressApplication, OppressRemoval, OppressTick));
			tempDictionary.Add(HYPEREMPATHY, new EffectMethodWrapper(HyperempathyApplication, HyperempathyRemoval, HyperempathyTick));
			tempDictionary.Add(BERZERK, new EffectMethodWrapper(BerzerkApplication, BerzerkRemoval));
			tempDictionary.Add(PANICKED, new EffectMethodWrapper(PanickedApplication, PanickedRemoval));
			tempDictionary.Add(TRANCE, new EffectMethodWrapper(TranceApplication, TranceRemoval));
			tempDictionary.Add(AVATAR, new EffectMethodWrapper(AvatarApplication, AvatarRemoval));
			tempDictionary.Add(APOTHEOSIS, new EffectMethodWrapper(ApotheosisApplication, ApotheosisRemoval));
			tempDictionary.Add(SHELTER, new EffectMethodWrapper(ShelterApplication, ShelterRemoval));
			tempDictionary.Add(SHED_SKIN, new EffectMethodWrapper(ShedSkinApplication));
			tempDictionary.Add(REBIRTH, new EffectMethodWrapper(RebirthApplication, RebirthRemoval));
			tempDictionary.Add(DOOM, new EffectMethodWrapper(DoomApplication, DoomRemoval));
			tempDictionary.Add(DOOMCASTER, new EffectMethodWrapper(DoomCasterApplication, DoomCasterRemoval));
			tempDictionary.Add(ABBREVIATE, new EffectMethodWrapper(AbbreviateApplication));
			tempDictionary.Add(BARRIER, new EffectMethodWrapper(BarrierApplication, BarrierRemoval));
			tempDictionary.Add(FURTIVE, new EffectMethodWrapper(FurtiveApplication, FurtiveRemoval));
			tempDictionary.Add(TAUNT, new EffectMethodWrapper(TauntApplication, TauntRemoval));
			tempDictionary.Add(PROVOKE, new EffectMethodWrapper(ProvokeApplication, ProvokeRemoval));
			tempDictionary.Add(IMMATERIAL, new EffectMethodWrapper(ImmaterialApplication, ImmaterialRemoval));
			// CAST_SKILL_ON_ENDING, TIME_BOMB_STUN and TIME_BOMB_KILL all map to the
			// CastSkillOnEnd pair, so what separates the three has to come from the
			// EffectParameterWrapper the shared methods receive.
			tempDictionary.Add(CAST_SKILL_ON_ENDING, new EffectMethodWrapper(CastSkillOnEndApplication, CastSkillOnEndRemoval));
			tempDictionary.Add(TIME_BOMB_STUN, new EffectMethodWrapper(CastSkillOnEndApplication, CastSkillOnEndRemoval));
			tempDictionary.Add(TIME_BOMB_KILL, new EffectMethodWrapper(CastSkillOnEndApplication, CastSkillOnEndRemoval));
			// CAST_WHEN_DAMAGE_TAKEN and STICKY_BOMB_PAIN_DMG share one pair in the same way, and
			// a change to CastWhenDamageTakenApplication affects both.
			tempDictionary.Add(CAST_WHEN_DAMAGE_TAKEN, new EffectMethodWrapper(CastWhenDamageTakenApplication, CastWhenDamageTakenRemoval));
			tempDictionary.Add(STICKY_BOMB_PAIN_DMG, new EffectMethodWrapper(CastWhenDamageTakenApplication, CastWhenDamageTakenRemoval));
			tempDictionary.Add(PUSH_PULL, new EffectMethodWrapper(PushPullEntityApplication));
			tempDictionary.Add(DASH, new EffectMethodWrapper(DashApplication));
			// TILE_EFFECT_COVER has its own Cover pair and is registered here, apart from the
			// other TILE_EFFECT_ keys further down.
			tempDictionary.Add(TILE_EFFECT_COVER, new EffectMethodWrapper(CoverApplication, CoverRemoval));
			tempDictionary.Add(ANKH, new EffectMethodWrapper(AnkhApplication));
			tempDictionary.Add(RESTORE_AP, new EffectMethodWrapper(RestoreApApplication));
			// Each keyword from POISON_ON_HIT through STUN_ON_HIT maps to the same
			// ApplyEffectOnHit pair. A new on-hit keyword needs its own line here with that pair,
			// and the shared methods must be able to handle it from the wrapper they are given.
			tempDictionary.Add(POISON_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(INTOXICATE_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(BLEED_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(FRACTURE_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(BREAK_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(BLUNT_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(OPPRESS_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(HYPEREMPATHY_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(VULNERABILITY_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(SILENCE_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(ROOT_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(DISARM_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(NUMB_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(PUSH_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(DAMAGE_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(DOOM_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(SLOW_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			tempDictionary.Add(STUN_ON_HIT, new EffectMethodWrapper(ApplyEffectOnHitApplication, ApplyEffectOnHitRemoval));
			// PAIN_RES_UP, FEAR_RES_UP and GRIEF_RES_UP join the additive buff pair; no matching
			// _DOWN keys for them are registered in this table.
			tempDictionary.Add(PAIN_RES_UP, new EffectMethodWrapper(BuffOrDebuffAdditiveApplication, BuffOrDebuffAdditiveRemoval));
			tempDictionary.Add(FEAR_RES_UP, new EffectMethodWrapper(BuffOrDebuffAdditiveApplication, BuffOrDebuffAdditiveRemoval));
			tempDictionary.Add(GRIEF_RES_UP, new EffectMethodWrapper(BuffOrDebuffAdditiveApplication, BuffOrDebuffAdditiveRemoval));
			tempDictionary.Add(INSIGHTFUL, new EffectMethodWrapper(InsightfulApplication, InsightfulRemoval));
			tempDictionary.Add(FASCINATING, new EffectMethodWrapper(FascinatingfulApplication, FascinatingRemoval));
			tempDictionary.Add(RICH, new EffectMethodWrapper(RichApplication, RichRemoval));
			tempDictionary.Add(TANKY, new EffectMethodWrapper(TankyApplication, TankyRemoval));
			tempDictionary.Add(THORNED, new EffectMethodWrapper(ThornedApplication, ThornedRemoval));
			tempDictionary.Add(REFLECTIVE, new EffectMethodWrapper(ReflectiveApplication, ReflectiveRemoval));
			tempDictionary.Add(VENGEFUL, new EffectMethodWrapper(VengefulApplication, VengefulRemoval));
			// Among INSIGHTFUL through SHADOWED, only AWAKE registers a tick method.
			tempDictionary.Add(AWAKE, new EffectMethodWrapper(AwakeApplication, AwakeRemoval, AwakeTick));
			tempDictionary.Add(RHYTMIC, new EffectMethodWrapper(RhytmicApplication, RhytmicRemoval));
			tempDictionary.Add(POWER_HUNGRY, new EffectMethodWrapper(PowerHungryApplication, PowerHungryRemoval));
			tempDictionary.Add(SHADOWED, new EffectMethodWrapper(ShadowedApplication, ShadowedRemoval));
			// RESTORE_AP_COST_PLUS is an application-only key separate from RESTORE_AP, with its
			// own method.
			tempDictionary.Add(RESTORE_AP_COST_PLUS, new EffectMethodWrapper(RestoreApCostPlusApplication));
			tempDictionary.Add(ALL_IN, new EffectMethodWrapper(AllInApplication, AllInRemoval));
			// CREATE_TILE_EFFECT and CLEAR_TILE_EFFECT are application-only, as is
			// EXPAND_TILE_EFFECT further down.
			tempDictionary.Add(CREATE_TILE_EFFECT, new EffectMethodWrapper(CreateTileEffectApplication));
			tempDictionary.Add(CLEAR_TILE_EFFECT, new EffectMethodWrapper(ClearTileEffectApplication));
			// The TILE_EFFECT_ keys differ in shape. FOUL_GROUND, HOLY_GROUND, CARCASS, TEARPOOL,
			// CLEAR_WATER, FLOW and SLUDGE register only an application, FORCEFIELD adds a
			// removal, and FIERY_GROUND, HAZE, THICK_HAZE, CORRUPTION, GLITCH and SILENT_MELODY
			// register all three delegates.
			tempDictionary.Add(TILE_EFFECT_FOUL_GROUND, new EffectMethodWrapper(FoulGroundApplication));
			tempDictionary.Add(TILE_EFFECT_FIERY_GROUND, new EffectMethodWrapper(FieryGroundApplication, FieryGroundRemoval, FieryGroundTick));
			tempDictionary.Add(TILE_EFFECT_HOLY_GROUND, new EffectMethodWrapper(HolyGroundApplication));
			tempDictionary.Add(TILE_EFFECT_CARCASS, new EffectMethodWrapper(CarcassApplication));
			// HAZE and THICK_HAZE are distinct keys with separate method triples, so a change to
			// one does not affect the other.
			tempDictionary.Add(TILE_EFFECT_HAZE, new EffectMethodWrapper(HazeApplication, HazeRemoval, HazeTick));
			tempDictionary.Add(TILE_EFFECT_THICK_HAZE, new EffectMethodWrapper(ThickHazeApplication, ThickHazeRemoval, ThickHazeTick));
			tempDictionary.Add(TILE_EFFECT_TEARPOOL, new EffectMethodWrapper(TearPoolApplication));
			tempDictionary.Add(TILE_EFFECT_CLEAR_WATER, new EffectMethodWrapper(ClearWaterApplication));
			tempDictionary.Add(TILE_EFFECT_CORRUPTION, new EffectMethodWrapper(CorruptionApplication, CorruptionRemoval, CorruptionTick));
			tempDictionary.Add(TILE_EFFECT_FLOW, new EffectMethodWrapper(FlowApplication));
			tempDictionary.Add(TILE_EFFECT_FORCEFIELD, new EffectMethodWrapper(ForcefieldApplication, ForcefieldRemoval));
			tempDictionary.Add(TILE_EFFECT_SLUDGE, new EffectMethodWrapper(SludgeApplication));
			tempDictionary.Add(TILE_EFFECT_GLITCH, new EffectMethodWrapper(GlitchApplication, GlitchRemoval, GlitchTick));
			tempDictionary.Add(TILE_EFFECT_SILENT_MELODY, new EffectMethodWrapper(SilentMelodyApplication, SilentMelodyRemoval, SilentMelodyTick));
			// IMPERVIOUS and INVULNERABLE are registered with separate pairs; this table does not
			// make one imply the other.
			tempDictionary.Add(IMPERVIOUS, new EffectMethodWrapper(ImperviousApplication, ImperviousRemoval));
			tempDictionary.Add(INVULNERABLE, new EffectMethodWrapper(InvulnerableApplication, InvulnerableRemoval));
			tempDictionary.Add(LIGHT_FOOTED, new EffectMethodWrapper(LightFootedApplication, LightFootedRemoval));
			tempDictionary.Add(FIREPROOF, new EffectMethodWrapper(FireproofApplication, FireproofRemoval));
			tempDictionary.Add(TENACIOUS, new EffectMethodWrapper(TenaciousApplication, TenaciousRemoval));
			// DORMANT has only an application and a removal, while SLUMBER below adds a tick
			// method.
			tempDictionary.Add(DORMANT, new EffectMethodWrapper(DormantApplication, DormantRemoval));
			tempDictionary.Add(SLUMBER, new EffectMethodWrapper(SlumberApplication, SlumberRemoval, SlumberTick));
			// SWELL is registered with the Growth pair; the keyword and the method names differ,
			// so searching for one will not turn up the other.
			tempDictionary.Add(SWELL, new EffectMethodWrapper(GrowthApplication, GrowthRemoval));
			tempDictionary.Add(INFECT, new EffectMethodWrapper(InfectApplication, InfectRemoval));
			tempDictionary.Add(DARKNESS, new EffectMethodWrapper(DarknessApplication, DarknessRemoval));
			// FLESH_BOND and FLESH_BOND_PROTECTOR are separate keys with their own pairs, as are
			// SOUL_SCREENING and SOUL_BOUND, and SOUL_SCREENING maps to the SoulScreened methods.
			tempDictionary.Add(FLESH_BOND, new EffectMethodWrapper(FleshBondApplication, FleshBondRemoval));
			tempDictionary.Add(FLESH_BOND_PROTECTOR, new EffectMethodWrapper(FleshBondProtectorApplication, FleshBondProtectorRemoval));
			tempDictionary.Add(SOUL_SCREENING, new EffectMethodWrapper(SoulScreenedApplication, SoulScreenedRemoval));
			tempDictionary.Add(SOUL_BOUND, new EffectMethodWrapper(SoulBoundApplication, SoulBoundRemoval));
			tempDictionary.Add(RAGING, new EffectMethodWrapper(RagingApplication, RagingRemoval));
			// ADD_ON_DEATH_SKILL and every ON_DEATH_ keyword through ON_DEATH_PUSH share the
			// AddOnDeath pair, so one change to those methods affects all of them at once.
			tempDictionary.Add(ADD_ON_DEATH_SKILL, new EffectMethodWrapper(AddOnDeathApplication, AddOnDeathRemoval));
			tempDictionary.Add(ON_DEATH_PAIN_DMG, new EffectMethodWrapper(AddOnDeathApplication, AddOnDeathRemoval));
			tempDictionary.Add(ON_DEATH_FEAR_DMG, new EffectMethodWrapper(AddOnDeathApplication, AddOnDeathRemoval));
			tempDictionary.Add(ON_DEATH_GRIEF_DMG, new EffectMethodWrapper(AddOnDeathApplication, AddOnDeathRemoval));
			tempDictionary.Add(ON_DEATH_POISON, new EffectMethodWrapper(AddOnDeathApplication, AddOnDeathRemoval));
			tempDictionary.Add(ON_DEATH_BLEED, new EffectMethodWrapper(AddOnDeathApplication, AddOnDeathRemoval));
			tempDictionary.Add(ON_DEATH_FRACTURE, new EffectMethodWrapper(AddOnDeathApplication, AddOnDeathRemoval));
			tempDictionary.Add(ON_DEATH_TOXIC, new EffectMethodWrapper(AddOnDeathApplication, AddOnDeathRemoval));
			tempDictionary.Add(ON_DEATH_HEAL, new EffectMethodWrapper(AddOnDeathApplication, AddOnDeathRemoval));
			tempDictionary.Add(ON_DEATH_SLOW, new EffectMethodWrapper(AddOnDeathApplication, AddOnDeathRemoval));
			tempDictionary.Add(ON_DEATH_STATS_DEBUFF, new EffectMethodWrapper(AddOnDeathApplication, AddOnDeathRemoval));
			tempDictionary.Add(ON_DEATH_SWELL, new EffectMethodWrapper(AddOnDeathApplication, AddOnDeathRemoval));
			tempDictionary.Add(ON_DEATH_PUSH, new EffectMethodWrapper(AddOnDeathApplication, AddOnDeathRemoval));
			tempDictionary.Add(VIOLENCE, new EffectMethodWrapper(ViolenceApplication, ViolenceRemoval));
			tempDictionary.Add(PRAGMATISM, new EffectMethodWrapper(PragmatismApplication, PragmatismRemoval));
			tempDictionary.Add(SADISM, new EffectMethodWrapper(SadismApplication, SadismRemoval));
			tempDictionary.Add(DISTRESS, new EffectMethodWrapper(DistressApplication, DistressRemoval));
			tempDictionary.Add(MASOCHISM, new EffectMethodWrapper(MasochismApplication, MasochismRemoval));
			// INSTABILITY has an application and a removal, while ADD_INSTABILITY_STACK and
			// REMOVE_INSTABILITY_STACK are application-only keys; removing a stack is done by an
			// application method, not by a removal delegate.
			tempDictionary.Add(INSTABILITY, new EffectMethodWrapper(InstabilityApplication, InstabilityRemoval));
			tempDictionary.Add(ADD_INSTABILITY_STACK, new EffectMethodWrapper(AddInstabilityStackApplication));
			tempDictionary.Add(REMOVE_INSTABILITY_STACK, new EffectMethodWrapper(RemoveInstabilityStackApplication));
			tempDictionary.Add(DESPOIL, new EffectMethodWrapper(DespoilApplication));
			tempDictionary.Add(FADING_AWAY, new EffectMethodWrapper(FadeAwayApplication, FadeAwayRemoval));
			tempDictionary.Add(MEMORY_HOLDER, new EffectMethodWrapper(MemoryHolderApplication, MemoryHolderRemoval));
			// INVISIBLE, CAMOUFLAGE, ON_THE_WATCH and CONCEALED each have their own pair rather
			// than a shared one.
			tempDictionary.Add(INVISIBLE, new EffectMethodWrapper(InvisibleApplication, InvisibleRemoval));
			tempDictionary.Add(CAMOUFLAGE, new EffectMethodWrapper(CamouflageApplication, CamouflageRemoval));
			tempDictionary.Add(ON_THE_WATCH, new EffectMethodWrapper(OnTheWatchApplication, OnTheWatchRemoval));
			tempDictionary.Add(CONCEALED, new EffectMethodWrapper(ConcealedApplication, ConcealedRemoval));
			tempDictionary.Add(ISOLATED, new EffectMethodWrapper(IsolatedApplication, IsolatedRemoval));
			tempDictionary.Add(SCRAMBLED, new EffectMethodWrapper(ScrambledApplication, ScrambledRemoval));
			tempDictionary.Add(EXPAND_TILE_EFFECT, new EffectMethodWrapper(ExpandTileEffectApplication));
			tempDictionary.Add(FOCUS, new EffectMethodWrapper(FocusApplication, FocusRemoval));
			// PHASE_2 and GRAPHICS_HALLUCINATION are application-only, so nothing registered here
			// reverses them.
			tempDictionary.Add(PHASE_2, new EffectMethodWrapper(Phase2Application));
			tempDictionary.Add(GRAPHICS_HALLUCINATION, new EffectMethodWrapper(GraphicsHallucinationApplication));
			tempDictionary.Add(LOCKED, new EffectMethodWrapper(LockedApplication, LockedRemoval));
			// PACIFY has a removal method, while UNPACIFY and ARENA_UNPACIFY each register their
			// own application method and no removal, so neither of those entries routes to
			// PacifyRemoval.
			tempDictionary.Add(PACIFY, new EffectMethodWrapper(PacifyApplication, PacifyRemoval));
			tempDictionary.Add(UNPACIFY, new EffectMethodWrapper(UnpacifyApplication));
			tempDictionary.Add(ARENA_UNPACIFY, new EffectMethodWrapper(ArenaUnpacifyApplication));
			// RESET_CD_FOR_SPECIFIC, REMOVE_SPECIFIC_EFFECT and SET_PATIENT_UNAWARE are
			// application-only keys.
			tempDictionary.Add(RESET_CD_FOR_SPECIFIC, new EffectMethodWrapper(ResetCdForSpecificApplication));
			tempDictionary.Add(REMOVE_SPECIFIC_EFFECT, new EffectMethodWrapper(RemoveSpecificEffectApplication));
			tempDictionary.Add(SET_PATIENT_UNAWARE, new EffectMethodWrapper(SetPatientUnawareApplication));
			// Every AURA_ keyword from here through AURA_APOTHEOSIS shares the EffectAura pair. In
			// this table the aura keys differ only in their constant, so the shared methods must
			// work out which aura to run from their EffectParameterWrapper.
			tempDictionary.Add(AURA_TENACIOUS, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_THORNS, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_BERSERK, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_DAMAGE_DOWN, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_DAMAGE_UP, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_POISON, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_RESISTANCES_UP, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_ROOT_ON_HIT, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_TRAIL_CORRUPTION, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_TRAIL_FOUL_GROUND, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_SLOW, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_CAMOUFLAGE, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_REGEN, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_SILENCE, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_DMG_REFLECT_REFLECTIVE, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_UNDEATH, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_HASTE, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_HIT_RES_UP, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_DOT_RES_UP, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_DOT_UP, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_TRANCE, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_SUPERCHARGE, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_SHADOW, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_RHYTMIC, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(AURA_APOTHEOSIS, new EffectMethodWrapper(EffectAuraApplication, EffectAuraRemoval));
			tempDictionary.Add(TOWERING, new EffectMethodWrapper(ToweringApplication, ToweringRemoval));
			tempDictionary.Add(FLEETING, new EffectMethodWrapper(FleetingApplication, FleetingRemoval));
			tempDictionary.Add(MARK, new EffectMethodWrapper(MarkApplication, MarkRemoval));
			// MATURITY registers a tick method, unlike TOWERING, FLEETING and MARK just above it.
			tempDictionary.Add(MATURITY, new EffectMethodWrapper(MaturityApplication, MaturityRemoval, MaturityTick));
			tempDictionary.Add(SANITY_BOND, new EffectMethodWrapper(SanityBondApplication, SanityBondRemoval));
			tempDictionary.Add(IN_SIGHT, new EffectMethodWrapper(InSightApplication));
			tempDictionary.Add(ABANDON, new EffectMethodWrapper(AbandonApplication, AbandonRemoval));
			tempDictionary.Add(BODYGUARD, new EffectMethodWrapper(BodyguardApplication, BodyguardRemoval));
			tempDictionary.Add(DECEPTION, new EffectMethodWrapper(DeceptionApplication, DeceptionRemoval));
			// UNDEATH registers a tick method along with its pair; AURA_UNDEATH above is a
			// separate key on the shared aura pair.
			tempDictionary.Add(UNDEATH, new EffectMethodWrapper(UndeathApplication, UndeathRemoval, UndeathTick));
			tempDictionary.Add(ANNIHILATE, new EffectMethodWrapper(AnnihilateApplication));
			// ANTAGONISM and its PAIN_, FEAR_ and GRIEF_ variants each have their own pair, unlike
			// the resistance keys, which share the additive pair.
			tempDictionary.Add(ANTAGONISM, new EffectMethodWrapper(AntagonismApplication, AntagonismRemoval));
			tempDictionary.Add(PAIN_ANTAGONISM, new EffectMethodWrapper(PainAntagonismApplication, PainAntagonismRemoval));
			tempDictionary.Add(FEAR_ANTAGONISM, new EffectMethodWrapper(FearAntagonismApplication, FearAntagonismRemoval));
			tempDictionary.Add(GRIEF_ANTAGONISM, new EffectMethodWrapper(GriefAntagonismApplication, GriefAntagonismRemoval));
			tempDictionary.Add(TARGETED, new EffectMethodWrapper(TargetedApplication, TargetedRemoval));
			// REACH uses the additive buff or debuff pair, so it goes through the same methods as
			// the resistance and healing keys.
			tempDictionary.Add(REACH, new EffectMethodWrapper(BuffOrDebuffAdditiveApplication, BuffOrDebuffAdditiveRemoval));
			tempDictionary.Add(SWIFTNESS, new EffectMethodWrapper(SwiftnessApplication, SwiftnessRemoval));
			// SUMMON_DOPPEL is application-only and DOPPEL carries a removal.
			tempDictionary.Add(SUMMON_DOPPEL, new EffectMethodWrapper(SummonDoppelApplication));
			tempDictionary.Add(DOPPEL, new EffectMethodWrapper(DoppelApplication, DoppelRemoval));
			tempDictionary.Add(MAGNIFY, new EffectMethodWrapper(MagnifyApplication, MagnifyRemoval));
			tempDictionary.Add(HAUNTED, new EffectMethodWrapper(HauntedApplication, HauntedRemoval));
			tempDictionary.Add(SHARPSHOOTER, new EffectMethodWrapper(SharpshooterApplication, SharpshooterRemoval));
			tempDictionary.Add(RESURRECTION_SICKNESS, new EffectMethodWrapper(ResurrectionSicknessApplication, ResurrectionSicknessRemoval));
			tempDictionary.Add(ENRAPT_LISTENER, new EffectMethodWrapper(EnraptListenerApplication, EnraptListenerRemoval));
			tempDictionary.Add(SILENT_CHOIR, new EffectMethodWrapper(SilentChoirApplication, SilentChoirRemoval));
			// TRAIL_FIERY_GROUND is registered with the Ablaze pair, while every other TRAIL_ key
			// below uses TrailOnMovement, so a change to TrailOnMovement does not reach
			// fiery-ground trails.
			tempDictionary.Add(TRAIL_FIERY_GROUND, new EffectMethodWrapper(AblazeApplication, AblazeRemoval));
			tempDictionary.Add(TRAIL_FOUL_GROUND, new EffectMethodWrapper(TrailOnMovementApplication, TrailOnMovementRemoval));
			tempDictionary.Add(TRAIL_TEARPOOL, new EffectMethodWrapper(TrailOnMovementApplication, TrailOnMovementRemoval));
			tempDictionary.Add(TRAIL_CORRUPTION, new EffectMethodWrapper(TrailOnMovementApplication, TrailOnMovementRemoval));
			tempDictionary.Add(TRAIL_HAZE, new EffectMethodWrapper(TrailOnMovementApplication, TrailOnMovementRemoval));
			tempDictionary.Add(TRAIL_FLOW, new EffectMethodWrapper(TrailOnMovementApplication, TrailOnMovementRemoval));
			tempDictionary.Add(TRAIL_SLUDGE, new EffectMethodWrapper(TrailOnMovementApplication, TrailOnMovementRemoval));
			tempDictionary.Add(TRAIL_MINES, new EffectMethodWrapper(TrailOnMovementApplication, TrailOnMovementRemoval));
			// All the EMANATE_ keywords share the Emanate triple, so they also share one tick
			// method.
			tempDictionary.Add(EMANATE_FOUL_GROUND, new EffectMethodWrapper(EmanateApplication, EmanateRemoval, EmanateTick));
			tempDictionary.Add(EMANATE_HOLY_GROUND, new EffectMethodWrapper(EmanateApplication, EmanateRemoval, EmanateTick));
			tempDictionary.Add(EMANATE_FIERY_GROUND, new EffectMethodWrapper(EmanateApplication, EmanateRemoval, EmanateTick));
			tempDictionary.Add(EMANATE_SILENT_MELODY, new EffectMethodWrapper(EmanateApplication, EmanateRemoval, EmanateTick));
			tempDictionary.Add(EMANATE_HAZE, new EffectMethodWrapper(EmanateApplication, EmanateRemoval, EmanateTick));
			// SHRIEK carries a tick method, while SHIELD_BASH right after it is application-only.
			tempDictionary.Add(SHRIEK, new EffectMethodWrapper(ShriekApplication, ShriekRemoval, ShriekTick));
			tempDictionary.Add(SHIELD_BASH, new EffectMethodWrapper(ShieldBashApplication));
			// ANALYSIS and FOCUSED_LISTENER both register a tick method.
			tempDictionary.Add(ANALYSIS, new EffectMethodWrapper(AnalysisApplication, AnalysisRemoval, AnalysisTick));
			tempDictionary.Add(FOCUSED_LISTENER, new EffectMethodWrapper(FocusedListenerApplication, FocusedListenerRemoval, FocusedListenerTick));
			tempDictionary.Add(GRACE, new EffectMethodWrapper(GraceApplication, GraceRemoval));
			tempDictionary.Add(FLIGHT, new EffectMethodWrapper(FlightApplication, FlightRemoval));
			tempDictionary.Add(OVERCHARGE, new EffectMethodWrapper(OverchargeApplication, OverchargeRemoval));
			tempDictionary.Add(ENLIGHTENED, new EffectMethodWrapper(EnlightenedApplication, EnlightenedRemoval));
			tempDictionary.Add(DEFILE, new EffectMethodWrapper(DefileApplication, DefileRemoval));
			tempDictionary.Add(BRITTLE, new EffectMethodWrapper(BrittleApplication, BrittleRemoval));
			tempDictionary.Add(UNBENDING_DISCIPLINE, new EffectMethodWrapper(UnbendingDisciplineApplication, UnbendingDisciplineRemoval));
			tempDictionary.Add(LIMITLESS, new EffectMethodWrapper(LimitlessApplication, LimitlessRemoval));
			tempDictionary.Add(FRENZY, new EffectMethodWrapper(FrenzyApplication, FrenzyRemoval));
			// PATIENCE_HP and PATIENCE_POWER are separate keys with separate pairs.
			tempDictionary.Add(PATIENCE_HP, new EffectMethodWrapper(PatienceHPApplication, PatienceHPRemoval));
			tempDictionary.Add(PATIENCE_POWER, new EffectMethodWrapper(PatiencePowerApplication, PatiencePowerRemoval));
			tempDictionary.Add(HOPE, new EffectMethodWrapper(HopeApplication, HopeRemoval));
			tempDictionary.Add(INNOCENCE, new EffectMethodWrapper(InnocenceApplication, InnocenceRemoval));
			tempDictionary.Add(HEMATOPHAGE, new EffectMethodWrapper(HematophageApplication, HematophageRemoval));
			tempDictionary.Add(DEMOLITIONIST, new EffectMethodWrapper(DemolitionistApplication, DemolitionistRemoval));
			// SIMULATED is the last entry and carries a tick method. A keyword added after it must
			// also use a key not yet present, or Add throws before EffectMethods is assigned.
			tempDictionary.Add(SIMULATED, new EffectMethodWrapper(SimulatedApplication, SimulatedRemoval, SimulatedTick)); 

			// Set the interpreter's dictionary to this new one.
			EffectMethods = tempDictionary;
		}
	}
}
