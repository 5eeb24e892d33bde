/*
 * Applies, removes and ticks the status effects of transposition entities. Most application
 * handlers add a source to the target's flag for that status through FlagApplication, which also
 * turns the effect's numeric duration modifiers into stat modifiers under the effect's tag; the
 * paired removal handler takes the same source off and drops those stat modifiers. Daze, Slumber,
 * thorns and vengeance instead keep a number per effect tag in a counter combined by highest
 * value, which their tick handlers read or count down. Some handlers also interrupt the target's
 * controller, strip opposing effects, update the entity id, line of sight or pacified count, or
 * send an audio-visual notification. Because a flag can hold several sources, removals that mirror
 * it elsewhere re-read the status value instead of assuming it went false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Patterns;
using UnityEngine;

namespace Mitevel.Transposition
{
    /// <summary>
    /// The statuses: a flag in the target's status component that the turn flow, the AI, the action
    /// builder and the damage rules read, set while the effect lasts and cleared when it ends. Most
    /// routines only name their flag; the ones below them also act on something else.
    /// </summary>
    public partial class EffectInterpreter
    {
        #region Disables and their counters
        /// <summary>
        /// Each disable sets its flag before interrupting the target, and the interrupt scope
        /// differs: stun, dormant and slumber cancel all, silence only nonDamaging actions and
        /// disarm only damaging ones.
        /// </summary>
        private void StunApplication(EffectParameterWrapper param) { FlagApplication(param, STUN); Interrupt(param.Target, EffectInterruptType.all); }
        private void StunRemoval(EffectParameterWrapper param) { FlagRemoval(param, STUN); }
        private void SilenceApplication(EffectParameterWrapper param) { FlagApplication(param, SILENCE); Interrupt(param.Target, EffectInterruptType.nonDamaging); }
        private void SilenceRemoval(EffectParameterWrapper param) { FlagRemoval(param, SILENCE); }
        private void DisarmApplication(EffectParameterWrapper param) { FlagApplication(param, DISARM); Interrupt(param.Target, EffectInterruptType.damaging); }
        private void DisarmRemoval(EffectParameterWrapper param) { FlagRemoval(param, DISARM); }
        private void DormantApplication(EffectParameterWrapper param) { FlagApplication(param, DORMANT); Interrupt(param.Target, EffectInterruptType.all); }
        private void DormantRemoval(EffectParameterWrapper param) { FlagRemoval(param, DORMANT); }
        /// <summary>
        /// Root and numb only set their flags; nothing is interrupted, so an action already under
        /// way continues.
        /// </summary>
        private void RootApplication(EffectParameterWrapper param) { FlagApplication(param, ROOT); }
        private void RootRemoval(EffectParameterWrapper param) { FlagRemoval(param, ROOT); }
        private void NumbApplication(EffectParameterWrapper param) { FlagApplication(param, NUMB); }
        private void NumbRemoval(EffectParameterWrapper param) { FlagRemoval(param, NUMB); }

        /// <summary>
        /// Grounding takes the flight away for as long as it lasts.
        /// </summary>
        private void GroundApplication(EffectParameterWrapper param) { FlagApplication(param, GROUND); param.Target.StatusComponent.RemoveAnyEffect(FLIGHT); }
        /// <summary>
        /// Removal clears only the ground flag; the flight effects taken away by GroundApplication
        /// are not given back, so flight has to be applied anew.
        /// </summary>
        private void GroundRemoval(EffectParameterWrapper param) { FlagRemoval(param, GROUND); }

        /// <summary>
        /// The counter-statuses end the disables they withstand (see IsResisted): Unyielding stun,
        /// root and push, Alert the lighter disables, Vocal silence, Deft disarm, Swift root.
        /// </summary>
        private void UnyieldingApplication(EffectParameterWrapper param) { FlagApplication(param, UNYIELDING); RemoveMatchingEffects(param, x => x == STUN || x == ROOT); }
        private void UnyieldingRemoval(EffectParameterWrapper param) { FlagRemoval(param, UNYIELDING); }
        /// <summary>
        /// RemoveMatchingEffects tests each effect name on the target against the predicate; here
        /// five disables match, and removing Alert later does not bring any of them back.
        /// </summary>
        private void AlertApplication(EffectParameterWrapper param) { FlagApplication(param, ALERT); RemoveMatchingEffects(param, x => x == DISARM || x == SILENCE || x == DAZE || x == NUMB || x == DORMANT); }
        private void AlertRemoval(EffectParameterWrapper param) { FlagRemoval(param, ALERT); }
        private void VocalApplication(EffectParameterWrapper param) { FlagApplication(param, VOCAL); RemoveMatchingEffects(param, x => x == SILENCE); }
        private void VocalRemoval(EffectParameterWrapper param) { FlagRemoval(param, VOCAL); }
        private void DeftApplication(EffectParameterWrapper param) { FlagApplication(param, DEFT); RemoveMatchingEffects(param, x => x == DISARM); }
        private void DeftRemoval(EffectParameterWrapper param) { FlagRemoval(param, DEFT); }
        private void SwiftApplication(EffectParameterWrapper param) { FlagApplication(param, SWIFT); RemoveMatchingEffects(param, x => x == ROOT); }
        private void SwiftRemoval(EffectParameterWrapper param) { FlagRemoval(param, SWIFT); }

        /// <summary>
        /// Daze burns its "Daze" AP at each of the target's turns.
        /// </summary>
        private void DazeApplication(EffectParameterWrapper param)
        {
            // The counter value is the sum of the effect's "Daze" duration modifiers, floored at
            // 1: modifiers 2 and 1 give 3, while a sum of 0 or -2 gives 1. It is stored under this
            // effect's tag, so two Daze effects keep separate entries and HIGHEST_VALUE combines
            // them.
            Counter(param.Target, DAZE).AddSource(param.Effect.Tag, Math.Max(1, SumLong(param.Effect.GetDurationModifiers(DAZE))), IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
        }

        private void DazeRemoval(EffectParameterWrapper param)
        {
            // Only this effect's entry is removed; a Daze from another effect keeps its own value
            // in the counter.
            Counter(param.Target, DAZE).RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
        }

        private void DazeTick(EffectParameterWrapper param)
        {
            // Only actors have AP, and a dead actor is skipped, so a Daze on any other entity
            // ticks without effect.
            if (!(param.Target is TranspositionActor actor) || actor.IsDead)
                return;
            // The AP taken is this effect's own stored value, read by tag rather than the combined
            // highest: a Daze stored as 2 passes 2 to UpdateAP, and the AP_BURN notification
            // follows.
            actor.UpdateAP(TranspositionActor.APUpdateType.REMOVE_ALL, (int)Counter(actor, DAZE).GetSourceValue(param.Effect.Tag));
            CallbackNotify(AudioVisualEventOrchestrator.AP_BURN, actor, null);
        }

        /// <summary>
        /// Slumber counts down its turns ("Slumber", or the effect's duration) and disables the
        /// entity until they are spent.
        /// </summary>
        private void SlumberApplication(EffectParameterWrapper param)
        {
            // A "Slumber" value on the effect sets the turn count, with Max(1, Duration) as the
            // fallback: no value and a duration of 3 gives 3 turns, and a duration of 0 gives 1.
            long turns = FindLong(param.Effect, SLUMBER, Math.Max(1, param.Effect.Duration));
            Counter(param.Target, SLUMBER).AddSource(param.Effect.Tag, turns, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
            Interrupt(param.Target, EffectInterruptType.all);
        }

        private void SlumberRemoval(EffectParameterWrapper param)
        {
            Counter(param.Target, SLUMBER).RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
        }

        /// <summary>
        /// Each tick lowers this effect's count by one. From 3 it stores 2; from 1 it leaves the
        /// source removed, which empties this effect's share of the counter but does not end the
        /// effect itself.
        /// </summary>
        private void SlumberTick(EffectParameterWrapper param)
        {
            IntEffectAttribute slumber = Counter(param.Target, SLUMBER);
            long left = slumber.GetSourceValue(param.Effect.Tag) - 1;
            // The old source is removed before the lower count is added, so the stored value
            // becomes exactly the decremented count.
            slumber.RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
            if (left > 0)
                slumber.AddSource(param.Effect.Tag, left, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
        }

        /// <summary>
        /// Enthrall grows by a stack each turn; at ENTHRALL_DISABLE_STACKS the enthralled entity
        /// walks to the choir instead of acting.
        /// </summary>
        private void EnthrallApplication(EffectParameterWrapper param)
        {
            // Application adds the effect's stack delta, passing ENTHRALL_DISABLE_STACKS to
            // AddStacks as its limit argument.
            AddStacks(param, ENTHRALL, StackDelta(param.Effect), ENTHRALL_DISABLE_STACKS);
        }

        /// <summary>
        /// ClearStacks is used instead of subtracting this effect's delta, so removal wipes the
        /// enthrall stacks through that helper.
        /// </summary>
        private void EnthrallRemoval(EffectParameterWrapper param) { ClearStacks(param, ENTHRALL); }

        private void EnthrallTick(EffectParameterWrapper param)
        {
            // Each tick adds exactly one stack, then checks the combined EnthrallValue. Once it
            // reaches ENTHRALL_DISABLE_STACKS, the interrupt notification is sent on that tick and
            // on every later tick while the value stays at or above it.
            AddStacks(param, ENTHRALL, 1, ENTHRALL_DISABLE_STACKS);
            if (param.Target.StatusComponent.EnthrallValue >= ENTHRALL_DISABLE_STACKS)
                CallbackNotify(AudioVisualEventOrchestrator.ENRAPT_LISTENER_INTERRUPT, param.Target, null);
        }

        /// <summary>
        /// Only a living actor with a controller can be interrupted; any other entity, a dead actor
        /// or an actor without a controller is left unchanged.
        /// </summary>
        private void Interrupt(TranspositionEntity target, EffectInterruptType interruptType)
        {
            if (target is TranspositionActor actor && actor.Controller != null && !actor.IsDead)
                actor.Controller.TryInterrupt(interruptType);
        }
        #endregion

        #region Targeting statuses
        /// <summary>
        /// A taunted entity must aim at its taunter, whose EID the flag holds.
        /// </summary>
        private void TauntApplication(EffectParameterWrapper param) { FlagApplication(param, "Taunted"); }
        /// <summary>
        /// Taunt uses the literal key "Taunted", and ProvokeRemoval reads that same key when it
        /// looks for taunts to end.
        /// </summary>
        private void TauntRemoval(EffectParameterWrapper param) { FlagRemoval(param, "Taunted"); }
        private void ProvokeApplication(EffectParameterWrapper param) { FlagApplication(param, PROVOKE); }

        /// <summary>
        /// When the provoker stops provoking, the taunts it cast end too.
        /// </summary>
        private void ProvokeRemoval(EffectParameterWrapper param)
        {
            // The provoker's own source goes first. If another provoke source still keeps
            // ProvokeValue true, the taunts stay in place.
            FlagRemoval(param, PROVOKE);
            if (param.Target.StatusComponent.ProvokeValue)
                return;
            // ToList iterates over a snapshot of the turn order, so removing effects inside the
            // loop does not change the sequence being walked.
            foreach (TranspositionActor taunted in _turnBasedEncounterManager.EntitiesInTurnOrder.ToList())
            {
                // A taunt belongs to this provoker when the "Taunted" flag lists the provoker's
                // EID string among its sources; every TAUNT effect on that entity is then removed.
                if (!taunted.IsDead && Flag(taunted, "Taunted").Sources.Contains(param.Target.EID.ToString()))
                    taunted.StatusComponent.RemoveAnyEffect(TAUNT);
            }
        }

        private void FurtiveApplication(EffectParameterWrapper param) { FlagApplication(param, FURTIVE); }
        private void FurtiveRemoval(EffectParameterWrapper param) { FlagRemoval(param, FURTIVE); }

        /// <summary>
        /// An immaterial or invisible entity's id says so too, which the grid and pathfinding read.
        /// </summary>
        private void ImmaterialApplication(EffectParameterWrapper param) { FlagApplication(param, IMMATERIAL); param.Target.EID.immaterial = true; }
        /// <summary>
        /// The immaterial bit on the id is set from the remaining flag value rather than cleared,
        /// so another immaterial source keeps it true.
        /// </summary>
        private void ImmaterialRemoval(EffectParameterWrapper param) { FlagRemoval(param, IMMATERIAL); param.Target.EID.immaterial = param.Target.StatusComponent.ImmaterialValue; }
        private void InvisibleApplication(EffectParameterWrapper param) { FlagApplication(param, INVISIBLE); param.Target.EID.invisible = true; }

        /// <summary>
        /// As with immaterial, the invisible bit follows whatever flag value remains after this
        /// source is removed.
        /// </summary>
        private void InvisibleRemoval(EffectParameterWrapper param) { FlagRemoval(param, INVISIBLE); param.Target.EID.invisible = param.Target.StatusComponent.InvisibleValue; }

        private void CamouflageApplication(EffectParameterWrapper param) { FlagApplication(param, CAMOUFLAGE); }
        private void CamouflageRemoval(EffectParameterWrapper param) { FlagRemoval(param, CAMOUFLAGE); }
        private void ConcealedApplication(EffectParameterWrapper param) { FlagApplication(param, CONCEALED); }
        private void ConcealedRemoval(EffectParameterWrapper param) { FlagRemoval(param, CONCEALED); }
        private void ShadowedApplication(EffectParameterWrapper param) { FlagApplication(param, SHADOWED); }
        private void ShadowedRemoval(EffectParameterWrapper param) { FlagRemoval(param, SHADOWED); }
        private void OnTheWatchApplication(EffectParameterWrapper param) { FlagApplication(param, ON_THE_WATCH); }
        private void OnTheWatchRemoval(EffectParameterWrapper param) { FlagRemoval(param, ON_THE_WATCH); }
        private void IsolatedApplication(EffectParameterWrapper param) { FlagApplication(param, ISOLATED); }
        private void IsolatedRemoval(EffectParameterWrapper param) { FlagRemoval(param, ISOLATED); }
        private void MarkApplication(EffectParameterWrapper param) { FlagApplication(param, MARK); }
        private void MarkRemoval(EffectParameterWrapper param) { FlagRemoval(param, MARK); }

        /// <summary>
        /// A targeted entity knows which foes aim at it: one source per targeter.
        /// </summary>
        private void TargetedApplication(EffectParameterWrapper param)
        {
            // The caster's EID string serves as both source key and value, so each targeter
            // appears once however many targeting effects it casts. param.caster must be non-null
            // here.
            Strings(param.Target, TARGETED).AddSource(param.caster.EID.ToString(), param.caster.EID.ToString());
        }

        private void TargetedRemoval(EffectParameterWrapper param)
        {
            // Removal is keyed by the caster alone, so it drops that targeter's entry whichever of
            // its effects ends.
            Strings(param.Target, TARGETED).RemoveSource(param.caster.EID.ToString());
        }
        #endregion

        #region Defensive statuses
        private void ImperviousApplication(EffectParameterWrapper param) { FlagApplication(param, IMPERVIOUS); }
        private void ImperviousRemoval(EffectParameterWrapper param) { FlagRemoval(param, IMPERVIOUS); }
        private void InvulnerableApplication(EffectParameterWrapper param) { FlagApplication(param, INVULNERABLE); }
        private void InvulnerableRemoval(EffectParameterWrapper param) { FlagRemoval(param, INVULNERABLE); }
        private void TenaciousApplication(EffectParameterWrapper param) { FlagApplication(param, TENACIOUS); }
        private void TenaciousRemoval(EffectParameterWrapper param) { FlagRemoval(param, TENACIOUS); }
        private void RebirthApplication(EffectParameterWrapper param) { FlagApplication(param, REBIRTH); }
        private void RebirthRemoval(EffectParameterWrapper param) { FlagRemoval(param, REBIRTH); }
        private void ReflectiveApplication(EffectParameterWrapper param) { FlagApplication(param, REFLECTIVE); }
        private void ReflectiveRemoval(EffectParameterWrapper param) { FlagRemoval(param, REFLECTIVE); }
        /// <summary>
        /// Fireproofing also ends any fiery-ground tile effect already on the target.
        /// </summary>
        private void FireproofApplication(EffectParameterWrapper param) { FlagApplication(param, FIREPROOF); param.Target.StatusComponent.RemoveAnyEffect(TILE_EFFECT_FIERY_GROUND); }
        private void FireproofRemoval(EffectParameterWrapper param) { FlagRemoval(param, FIREPROOF); }
        private void LightFootedApplication(EffectParameterWrapper param) { FlagApplication(param, LIGHT_FOOTED); }
        private void LightFootedRemoval(EffectParameterWrapper param) { FlagRemoval(param, LIGHT_FOOTED); }

        /// <summary>
        /// A flying entity is lifted off the ground: a grounded one cannot take off.
        /// </summary>
        private void FlightApplication(EffectParameterWrapper param)
        {
            // While grounded, the application does nothing: no flag source and no stat modifiers
            // are added, so a later FlightRemoval has nothing to take off.
            if (param.Target.StatusComponent.GroundValue)
                return;
            FlagApplication(param, FLIGHT);
        }

        private void FlightRemoval(EffectParameterWrapper param) { FlagRemoval(param, FLIGHT); }

        /// <summary>
        /// Thorns and vengeance hold the damage they send back to an attacker (see ReactToHit).
        /// </summary>
        private void ThornedApplication(EffectParameterWrapper param) { ValueApplication(param, THORNED, THORNED); }
        /// <summary>
        /// The counter key and the duration-modifier name are the same string for thorns, and
        /// likewise for vengeance.
        /// </summary>
        private void ThornedRemoval(EffectParameterWrapper param) { ValueRemoval(param, THORNED); }
        private void VengefulApplication(EffectParameterWrapper param) { ValueApplication(param, VENGEFUL, VENGEFUL); }
        private void VengefulRemoval(EffectParameterWrapper param) { ValueRemoval(param, VENGEFUL); }

        /// <summary>
        /// Undeath keeps the entity from dying (see ResolveLethalDamage) while its on-tick "Hp"
        /// drains it each turn; at the end, an undead at its last Hp dies.
        /// </summary>
        private void UndeathApplication(EffectParameterWrapper param) { FlagApplication(param, UNDEATH); }

        private void UndeathRemoval(EffectParameterWrapper param)
        {
            FlagRemoval(param, UNDEATH);
            // The final point of damage is dealt only when four conditions hold: the target is
            // alive, no other Undeath source remains, Hp is at most 1, and the effect's Duration
            // is 0. A target left at Hp 1 then takes 1 unaltered damage and drops to 0.
            if (!param.Target.IsDead && !param.Target.StatusComponent.UndeathValue && param.Target.GetAttribute("Hp").CurrentValue <= 1
                && param.Effect.Duration == 0)
                DealUnalteredDamage(1, param.Target);
        }

        private void UndeathTick(EffectParameterWrapper param)
        {
            // The drain is the sum of the effect's on-tick "Hp" modifiers. Only a positive total
            // deals pure tick damage: -3 and 5 give 2, while a total of 0 or less does nothing.
            long drain = SumLong(param.Effect.GetOnTickModifiers("Hp"));
            if (drain > 0)
                DealTickDamage(param, drain, DamageType.pure);
        }
        #endregion

        #region Offensive statuses
        /// <summary>
        /// The double-damage status uses the literal key "Supercharge".
        /// </summary>
        private void NextMoveDealsDoubleApplication(EffectParameterWrapper param) { FlagApplication(param, "Supercharge"); }
        private void NextMoveDealsDoubleRemoval(EffectParameterWrapper param) { FlagRemoval(param, "Supercharge"); }
        private void GhostApplication(EffectParameterWrapper param) { FlagApplication(param, GHOST); }
        private void GhostRemoval(EffectParameterWrapper param) { FlagRemoval(param, GHOST); }
        private void RagingApplication(EffectParameterWrapper param) { FlagApplication(param, RAGING); }
        private void RagingRemoval(EffectParameterWrapper param) { FlagRemoval(param, RAGING); }
        private void PragmatismApplication(EffectParameterWrapper param) { FlagApplication(param, PRAGMATISM); }
        private void PragmatismRemoval(EffectParameterWrapper param) { FlagRemoval(param, PRAGMATISM); }
        private void SadismApplication(EffectParameterWrapper param) { FlagApplication(param, SADISM); }
        private void SadismRemoval(EffectParameterWrapper param) { FlagRemoval(param, SADISM); }
        private void SharpshooterApplication(EffectParameterWrapper param) { FlagApplication(param, SHARPSHOOTER); }
        private void SharpshooterRemoval(EffectParameterWrapper param) { FlagRemoval(param, SHARPSHOOTER); }
        private void FocusApplication(EffectParameterWrapper param) { FlagApplication(param, FOCUS); }
        private void FocusRemoval(EffectParameterWrapper param) { FlagRemoval(param, FOCUS); }
        private void DeceptionApplication(EffectParameterWrapper param) { FlagApplication(param, DECEPTION); }
        private void DeceptionRemoval(EffectParameterWrapper param) { FlagRemoval(param, DECEPTION); }
        private void EnlightenedApplication(EffectParameterWrapper param) { FlagApplication(param, ENLIGHTENED); }
        private void EnlightenedRemoval(EffectParameterWrapper param) { FlagRemoval(param, ENLIGHTENED); }
        private void UnbendingDisciplineApplication(EffectParameterWrapper param) { FlagApplication(param, UNBENDING_DISCIPLINE); }
        private void UnbendingDisciplineRemoval(EffectParameterWrapper param) { FlagRemoval(param, UNBENDING_DISCIPLINE); }
        private void HematophageApplication(EffectParameterWrapper param) { FlagApplication(param, HEMATOPHAGE); }
        private void HematophageRemoval(EffectParameterWrapper param) { FlagRemoval(param, HEMATOPHAGE); }
        private void SwiftnessApplication(EffectParameterWrapper param) { FlagApplication(param, SWIFTNESS); }
        private void SwiftnessRemoval(EffectParameterWrapper param) { FlagRemoval(param, SWIFTNESS); }
        private void EnraptListenerApplication(EffectParameterWrapper param) { FlagApplication(param, ENRAPT_LISTENER); }
        private void EnraptListenerRemoval(EffectParameterWrapper param) { FlagRemoval(param, ENRAPT_LISTENER); }
        private void AntagonismApplication(EffectParameterWrapper param) { FlagApplication(param, ANTAGONISM); }
        private void AntagonismRemoval(EffectParameterWrapper param) { FlagRemoval(param, ANTAGONISM); }

        /// <summary>
        /// Doom marks its victim with the doomcaster's EID: when it runs out (not when it is cleared,
        /// as the doomcaster's death clears it) the victim dies.
        /// </summary>
        private void DoomApplication(EffectParameterWrapper param) { FlagApplication(param, DOOM); }

        private void DoomRemoval(EffectParameterWrapper param)
        {
            FlagRemoval(param, DOOM);
            // The kill happens only when the Duration has reached 0, the target is alive, and the
            // caster exists and is alive. The damage is Hp plus Shield, so Hp 40 and Shield 15
            // give 55 unaltered damage, taking the shield and all Hp.
            if (param.Effect.Duration == 0 && !param.Target.IsDead && param.caster != null && !param.caster.IsDead)
                DealUnalteredDamage(param.Target.GetAttribute("Hp").CurrentValue + param.Target.GetAttribute("Shield").CurrentValue, param.Target);
        }

        private void DoomCasterApplication(EffectParameterWrapper param) { FlagApplication(param, DOOMCASTER); }
        private void DoomCasterRemoval(EffectParameterWrapper param) { FlagRemoval(param, DOOMCASTER); }

        /// <summary>
        /// All in grants its "Available instants" now; what is left of them is taken back when it
        /// ends.
        /// </summary>
        private void AllInApplication(EffectParameterWrapper param)
        {
            FlagApplication(param, ALL_IN);
            // The granted instants are the summed on-application "Available instants" modifiers,
            // narrowed to int and passed to RestoreApGeneric.
            RestoreApGeneric((int)SumLong(param.Effect.GetOnApplicationModifiers(TranspositionActor.AVAILABLE_INSTANTS)), param.Target);
        }

        private void AllInRemoval(EffectParameterWrapper param)
        {
            FlagRemoval(param, ALL_IN);
            if (param.Target is TranspositionActor actor && !actor.IsDead)
            {
                // Removal recomputes the same summed amount from the effect's modifiers and passes
                // it to UpdateAP with REMOVE_ALL. This happens only for a living actor and is
                // followed by the AP_BURN notification.
                actor.UpdateAP(TranspositionActor.APUpdateType.REMOVE_ALL, (int)SumLong(param.Effect.GetOnApplicationModifiers(TranspositionActor.AVAILABLE_INSTANTS)));
                CallbackNotify(AudioVisualEventOrchestrator.AP_BURN, actor, null);
            }
        }
        #endregion

        #region Entity kinds and markers
        private void TankyApplication(EffectParameterWrapper param) { FlagApplication(param, TANKY); }
        private void TankyRemoval(EffectParameterWrapper param) { FlagRemoval(param, TANKY); }
        private void InsightfulApplication(EffectParameterWrapper param) { FlagApplication(param, INSIGHTFUL); }
        private void InsightfulRemoval(EffectParameterWrapper param) { FlagRemoval(param, INSIGHTFUL); }
        private void FascinatingfulApplication(EffectParameterWrapper param) { FlagApplication(param, FASCINATING); }
        private void FascinatingRemoval(EffectParameterWrapper param) { FlagRemoval(param, FASCINATING); }
        private void RichApplication(EffectParameterWrapper param) { FlagApplication(param, RICH); }
        private void RichRemoval(EffectParameterWrapper param) { FlagRemoval(param, RICH); }
        private void FadeAwayApplication(EffectParameterWrapper param) { FlagApplication(param, FADING_AWAY); }
        private void FadeAwayRemoval(EffectParameterWrapper param) { FlagRemoval(param, FADING_AWAY); }
        private void MemoryHolderApplication(EffectParameterWrapper param) { FlagApplication(param, MEMORY_HOLDER); }
        private void MemoryHolderRemoval(EffectParameterWrapper param) { FlagRemoval(param, MEMORY_HOLDER); }
        private void FleetingApplication(EffectParameterWrapper param) { FlagApplication(param, FLEETING); }
        private void FleetingRemoval(EffectParameterWrapper param) { FlagRemoval(param, FLEETING); }
        private void LockedApplication(EffectParameterWrapper param) { FlagApplication(param, LOCKED); }
        private void LockedRemoval(EffectParameterWrapper param) { FlagRemoval(param, LOCKED); }

        /// <summary>
        /// A scrambled entity's widgets show nonsense; the orchestrator redraws them from the flag.
        /// </summary>
        private void ScrambledApplication(EffectParameterWrapper param) { FlagApplication(param, SCRAMBLED); }
        /// <summary>
        /// Only the removal refreshes the effects widget, so the display is redrawn once the
        /// scrambled flag is gone.
        /// </summary>
        private void ScrambledRemoval(EffectParameterWrapper param) { FlagRemoval(param, SCRAMBLED); CallbackNotify(AudioVisualEventOrchestrator.UPDATE_EFFECTS_WIDGET, param.Target, null); }

        /// <summary>
        /// A towering entity blocks the line of sight of the tile it stands on.
        /// </summary>
        private void ToweringApplication(EffectParameterWrapper param)
        {
            // Three states are kept in step: the flag, the status component's towering setting and
            // the line-of-sight blocking held by the positioning manager.
            FlagApplication(param, TOWERING);
            param.Target.StatusComponent.SetTowering(true);
            _positioningManager.UpdateEntityBlocksLos(param.Target, true);
        }

        private void ToweringRemoval(EffectParameterWrapper param)
        {
            FlagRemoval(param, TOWERING);
            // The towering setting and line-of-sight blocking follow the remaining flag value, so
            // another towering source keeps the tile blocked.
            bool towering = param.Target.StatusComponent.ToweringValue;
            param.Target.StatusComponent.SetTowering(towering);
            _positioningManager.UpdateEntityBlocksLos(param.Target, towering);
        }

        /// <summary>
        /// A pacified entity stays out of the fight; the encounter recounts who is hostile.
        /// </summary>
        private void PacifyApplication(EffectParameterWrapper param) { FlagApplication(param, "Pacified"); _turnBasedEncounterManager.UpdatePacifiedStatus(); }
        /// <summary>
        /// The encounter recounts pacified entities after both application and removal, so its
        /// count follows every change of the flag.
        /// </summary>
        private void PacifyRemoval(EffectParameterWrapper param) { FlagRemoval(param, "Pacified"); _turnBasedEncounterManager.UpdatePacifiedStatus(); }

        /// <summary>
        /// Ends a pacification at once, whatever duration it had left.
        /// </summary>
        private void UnpacifyApplication(EffectParameterWrapper param)
        {
            // Any PACIFY effect on the target is removed whatever its remaining duration, and the
            // encounter recounts afterwards.
            param.Target.StatusComponent.RemoveAnyEffect(PACIFY, false, false, true);
            _turnBasedEncounterManager.UpdatePacifiedStatus();
        }

        /// <summary>
        /// Every entity of the arena is unpacified, and the arena shows it.
        /// </summary>
        private void ArenaUnpacifyApplication(EffectParameterWrapper param)
        {
            // Dead entities and entities that are not pacified are skipped. Each pacified entity
            // loses its PACIFY effects and gets its own ARENA_UNPACIFY notification, and the
            // encounter recounts once after the loop.
            foreach (TranspositionEntity entity in _turnBasedEncounterManager.GetAllEntities())
            {
                if (entity.IsDead || !entity.StatusComponent.Pacified)
                    continue;
                entity.StatusComponent.RemoveAnyEffect(PACIFY, false, false, true);
                CallbackNotify(AudioVisualEventOrchestrator.ARENA_UNPACIFY, entity, null);
            }
            _turnBasedEncounterManager.UpdatePacifiedStatus();
        }

        private void SetSummonedApplication(EffectParameterWrapper param) { FlagApplication(param, SUMMONED); }
        private void SetSummonedRemoval(EffectParameterWrapper param) { FlagRemoval(param, SUMMONED); }
        private void SetReplicaApplication(EffectParameterWrapper param) { FlagApplication(param, REPLICA); }
        private void SetReplicaRemoval(EffectParameterWrapper param) { FlagRemoval(param, REPLICA); }
        private void DoppelApplication(EffectParameterWrapper param) { FlagApplication(param, DOPPEL); }
        private void DoppelRemoval(EffectParameterWrapper param) { FlagRemoval(param, DOPPEL); }

        /// <summary>
        /// A simulated entity is a projection: it acts like the real one but loses its on-tick "Hp"
        /// each turn, and vanishes when the simulation ends.
        /// </summary>
        private void SimulatedApplication(EffectParameterWrapper param) { FlagApplication(param, SIMULATED); }

        private void SimulatedRemoval(EffectParameterWrapper param)
        {
            FlagRemoval(param, SIMULATED);
            // The entity is removed through the death manager only when no other Simulated source
            // remains, it is still alive, and this effect ran out with Duration 0.
            if (!param.Target.StatusComponent.SimulatedValue && !param.Target.IsDead && param.Effect.Duration == 0)
                _deathManager.KillEntity(param.Target, true);
        }

        private void SimulatedTick(EffectParameterWrapper param)
        {
            // The decay is the summed on-tick "Hp"; when positive, it is dealt as unaltered damage
            // rather than through DealTickDamage as Undeath does.
            long decay = SumLong(param.Effect.GetOnTickModifiers("Hp"));
            if (decay > 0)
                DealUnalteredDamage(decay, param.Target);
        }

        /// <summary>
        /// Sets the phase-2 flag of a boss for good and lets its new form be seen.
        /// </summary>
        private void Phase2Application(EffectParameterWrapper param)
        {
            // The effect tag itself is added as the flag source instead of FlagSource(param). The
            // stat modifiers and the widget refresh follow.
            Flag(param.Target, "Phase_2").AddSource(param.Effect.Tag);
            ApplyDurationStatModifiers(param, false);
            CallbackNotify(AudioVisualEventOrchestrator.UPDATE_EFFECTS_WIDGET, param.Target, null);
        }
        #endregion

        #region Flag helpers
        /// <summary>
        /// Sets the flag under its source, and the effect's duration modifiers that name a stat the
        /// target has become modifiers of that stat.
        /// </summary>
        private void FlagApplication(EffectParameterWrapper param, string key)
        {
            // FlagSource(param) supplies the key for both this call and FlagRemoval, so each
            // removal takes off exactly the source its application added. addMissing is false, so
            // only stats the target already has are changed.
            Flag(param.Target, key).AddSource(FlagSource(param));
            ApplyDurationStatModifiers(param, false);
        }

        private void FlagRemoval(EffectParameterWrapper param, string key)
        {
            // Stat modifiers are removed by the effect's tag, so those of another effect on the
            // same stats remain.
            Flag(param.Target, key).RemoveSource(FlagSource(param));
            RemoveDurationStatModifiers(param);
        }

        /// <summary>
        /// Holds the summed duration modifier of that name as the effect's value; the strongest
        /// source counts.
        /// </summary>
        private void ValueApplication(EffectParameterWrapper param, string key, string modifier)
        {
            // Unlike Daze, the sum has no floor: modifiers 4 and 3 store 7, and no modifiers store
            // whatever SumLong returns for none.
            Counter(param.Target, key).AddSource(param.Effect.Tag, SumLong(param.Effect.GetDurationModifiers(modifier)), IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
        }

        private void ValueRemoval(EffectParameterWrapper param, string key)
        {
            Counter(param.Target, key).RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
        }

        /// <summary>
        /// The effect's numeric duration modifiers become modifiers of the target's stats of the same
        /// name, under the effect's tag: a decimal one multiplies the stat, a whole one adds to it.
        /// Only stats the target has are touched, unless the effect is a buff or debuff (addMissing).
        /// </summary>
        private void ApplyDurationStatModifiers(EffectParameterWrapper param, bool addMissing)
        {
            // Modifiers are grouped by the attribute they name, so each stat receives one combined
            // modifier per effect. A null DurationModifiers list yields no groups.
            foreach (IGrouping<string, Modifier> group in param.Effect.DurationModifiers?.GroupBy(x => x.ModifiedAttribute) ?? Enumerable.Empty<IGrouping<string, Modifier>>())
            {
                // A group is skipped whole when any of its values is a string, or when the target
                // lacks the stat and addMissing is false.
                if (group.Any(x => ValueOf(x) is string) || (!addMissing && param.Target.TryGetAttribute(group.Key) == null))
                    continue;
                // The first value's type decides the kind. Multiplicative factors add up their
                // excess over 1, so 1.2 and 1.1 give 1.3 rather than 1.32; whole values are
                // summed, so 5 and -2 give 3.
                if (ValueOf(group.First()) is float)
                    SetMultiplicativeModifier(param.Target, group.Key, param.Effect.Tag, 1f + group.Sum(x => ToFloat(ValueOf(x)) - 1f));
                else
                    SetAdditiveModifier(param.Target, group.Key, param.Effect.Tag, group.Sum(x => ToLong(ValueOf(x))));
            }
        }

        private void RemoveDurationStatModifiers(EffectParameterWrapper param)
        {
            if (param.Effect.DurationModifiers == null)
                return;
            // Removal is attempted for every distinct attribute the effect names, including those
            // that ApplyDurationStatModifiers skipped, and only entries under this effect's tag
            // are cleared.
            foreach (string attribute in param.Effect.DurationModifiers.Select(x => x.ModifiedAttribute).Distinct())
                RemoveModifiers(param.Target, attribute, param.Effect.Tag);
        }
        #endregion
    }
}
