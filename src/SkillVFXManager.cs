/*
 * Plays the particle and sound effects of a cast skill, tile by tile and wave by wave.
 * DisplaySkillVFX starts a coroutine that sorts the affected tiles into timed waves with
 * ReturnSkillCastingPositionsByWave and stores them on the skill action. It then walks the effects
 * in order, picks a particle id for each, and starts a separate wave coroutine per effect. Each
 * wave coroutine waits for the wave's delay and then starts DisplayEffectVFX, which plays a sound
 * and spawns one particle per tile. A dictionary created per cast is shared by all of that cast's
 * effect coroutines and records which method names were already shown on each tile.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Debugging;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Utility;

public class SkillVFXManager
{
   #region Private Fields

   private ParticleManager _particleManager;
   /// <summary>
   /// Source of the timing settings: the gap between effect displays, the base delay between waves
   /// and the delay before gameplay effects trigger.
   /// </summary>
   private VFXScriptableObject _vfxSo;
   private AudioManager _audioManager;

   #endregion

   #region Interface methods

   /// <summary>
   /// Returns at once, because the display runs as a coroutine. A zero or negative delayBeforeStart
   /// starts the display without waiting.
   /// </summary>
   public void DisplaySkillVFX(SkillAction skillAction, float delayBeforeStart = 0f)
   {
      CoroutineManager.Instance.CallCoroutine(DisplaySkillVFXRoutine(skillAction, delayBeforeStart));
   }

   private IEnumerator DisplaySkillVFXRoutine(SkillAction skillAction, float delayBeforeStart)
   {
      // If delay was given at start of routine
      if (delayBeforeStart > 0)
      {
         yield return new WaitForSeconds(delayBeforeStart);
      }

      // If any effect has the method name Push pull, the gap between effect displays is zero for
      // the whole cast, so all effects start without waiting between them. Otherwise each effect
      // waits delayBetweenEffectVfxDisplay seconds after the previous one starts.
      float delayBetweenVfxDisplay = skillAction.Effects.Find(x=>x.MethodName == "Push pull")!=null?0:_vfxSo.delayBetweenEffectVfxDisplay;

      // Getting skill casting waves
      Dictionary<Position2D, List<string>> alreadyDisplayedMethodNames = new Dictionary<Position2D, List<string>>();
      // The waves are computed once per cast and shared by every effect, so all effects follow the
      // same tile timing. They are also kept on the skill action in CastWaves.
      List<SkillCastWave> waves = ReturnSkillCastingPositionsByWave(skillAction.AffectedTiles, 
         skillAction.TargetPosition, skillAction.Caster.Position, skillAction.Skill.AoeTargetingType, _vfxSo);
      skillAction.CastWaves = waves;
      // Starts empty. Afterwards it holds the particle id of the previously displayed effect,
      // which DisplayEffectVFX compares against so that the same sound is not replayed back to
      // back.
      string lastParticleId = "";

      for (int i = 0; i < skillAction.Effects.Count; i++)
      {
         Effect effect = skillAction.Effects[i];

         // Special effects
         if (effect.MethodName == "Dash" || effect.MethodName == "Teleport" || effect.MethodName == "Teleport to center" || effect.MethodName == "Position swap" ||
             DebugParameters.Instance.ShouldExcludeVFX(effect.MethodName) || effect.ApplicationVfxOverride == "HIDDEN")
         {
            // A skipped effect starts no display and leaves lastParticleId unchanged, so the next
            // shown effect is compared against the last one actually shown.
            continue;
         }

         // An ApplicationVfxOverride that is null or empty falls back to the method name, and the
         // branches below may still replace the id.
         string particleId = string.IsNullOrEmpty(effect.ApplicationVfxOverride) ? effect.MethodName : effect.ApplicationVfxOverride;
         
         // Handles dynamic blast VFX
         if (skillAction.Skill.Id == "Auto-attack")
         {
            // Auto-attack skills use this particle for every non-skipped effect, whatever the
            // method name or override.
            particleId = "Auto-attack pain_T0";
         }
         else if (particleId == "Instant damage" || particleId == "Instant lifesteal")
         {
            Modifier dmgTypeMod = effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Dmg type");
            if (dmgTypeMod == null)
            {
               WLog.LogError("Instant damage VFX display requested with no damage type", WLog.LogLevel.fundamental);
               // A missing Dmg type modifier ends the whole routine, so this effect and every
               // later effect of the cast show no VFX. Effect coroutines that were already started
               // keep running.
               yield break;
            }
            // The damage-type variant comes from the Dmg type modifier value. A value outside
            // these four cases keeps the generic id.
            switch (dmgTypeMod.Value)
            {
               case (int)DamageType.pain: particleId = "Instant damage pain"; break;
               case (int)DamageType.fear: particleId = "Instant damage fear"; break;
               case (int)DamageType.grief: particleId = "Instant damage grief"; break;
               case (int)DamageType.pure: particleId = "Instant damage pure"; break;
            }
         }
         else if (particleId == "Blood burst")
         {
            Modifier dmgTypeMod = effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Dmg type");
            if (dmgTypeMod == null)
            {
               WLog.LogError("Instant damage VFX display requested with no damage type", WLog.LogLevel.fundamental);
               yield break;
            }
            // Same four-way mapping as for instant damage. An unmatched value keeps Blood burst as
            // the id.
            switch (dmgTypeMod.Value)
            {
               case (int)DamageType.pain: particleId = "Blood burst pain"; break;
               case (int)DamageType.fear: particleId = "Blood burst fear"; break;
               case (int)DamageType.grief: particleId = "Blood burst grief"; break;
               case (int)DamageType.pure: particleId = "Blood burst pure"; break;
            }
         }
         else if (particleId == "Shield bash")
         {
            Modifier dmgTypeMod = effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Dmg type");
            if (dmgTypeMod == null)
            {
               WLog.LogError("Instant damage VFX display requested with no damage type", WLog.LogLevel.fundamental);
               yield break;
            }
            switch (dmgTypeMod.Value)
            {
               case (int)DamageType.pain: particleId = "Shield bash pain"; break;
               case (int)DamageType.fear: particleId = "Shield bash fear"; break;
               case (int)DamageType.grief: particleId = "Shield bash grief"; break;
               case (int)DamageType.pure: particleId = "Shield bash pure"; break;
            }
         }
         else if (particleId == "Push pull")
         {
            Modifier moveAction = effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Move");
            if (moveAction == null)
            {
               WLog.LogError("Push/Pull VFX display requested with no move value", WLog.LogLevel.fundamental);
               yield break;
            }
            // Negative Move values show Push, while zero and positive values show Pull. For
            // example, Move -2 gives Push and Move 0 gives Pull.
            if (moveAction.Value < 0)
            {
               particleId = "Push";
            }
            else
            {
               particleId = "Pull";
            }
         }


         // The coroutine is started but not awaited, so effects overlap in time and are offset
         // only by delayBetweenVfxDisplay. skillEffectCount counts all effects, skipped ones
         // included, and is used only for the sound pitch.
         CoroutineManager.Instance.CallCoroutine(DisplayEffectWaves(skillAction, effect, waves, alreadyDisplayedMethodNames, 
            skillAction.Effects.Count, lastParticleId, particleId));
         
         // If delay was defined between skill effects
         if (delayBetweenVfxDisplay > 0)
         {
            yield return new WaitForSeconds(delayBetweenVfxDisplay);
         }
         
         lastParticleId = particleId;
      }
   }
   
   
   #endregion

   #region Private methods

   /// <summary>
   /// Runs once per effect. Caster-targeted effects show one particle on the caster, with no wave
   /// timing and no sound. Other effects go through the waves in order and wait each wave's delay
   /// before starting its display.
   /// </summary>
   private IEnumerator DisplayEffectWaves(SkillAction skillAction, Effect effect, List<SkillCastWave> waves, Dictionary<Position2D, List<string>> alreadyDisplayedMethodNames, 
      int skillEffectCount, string lastParticleId, string particleId)
   {
      // Reused for every wave and cleared at the start of each, so it holds only the tiles picked
      // in the current wave.
      List<Position2D> affectedTiles = new List<Position2D>();
      
      //If AoE cast was caster only, wave does not apply and we should display a single particle
      if (effect.TargetType == EffectTargetType.CASTER)
      {
         // Determining particle position
         Vector3 pos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(skillAction.Caster.Position.x, skillAction.Caster.Position.y);

         // Display particle VFX
         _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, particleId, pos, Vector3.zero);
      }
      else
      {
         foreach (SkillCastWave wave in waves)
         {
            // Clear previous affected tile list
            affectedTiles.Clear();

            foreach (Position2D participatingPos in wave.wavePositions)
            {
               // Hit-damage effects show on every tile every time. Any other method name shows on
               // a tile only the first time it appears there during this cast, so two effects with
               // the same non-hit method name on one tile display it once.
               if (Effect.DealsHitDamage(effect.MethodName)
                   || !alreadyDisplayedMethodNames.ContainsKey(participatingPos)
                   || !alreadyDisplayedMethodNames[participatingPos].Contains(effect.MethodName))
               {
                  if (alreadyDisplayedMethodNames.ContainsKey(participatingPos))
                  {
                     alreadyDisplayedMethodNames[participatingPos].Add(effect.MethodName);
                  }
                  else
                  {
                     alreadyDisplayedMethodNames.Add(participatingPos, new List<string>() { effect.MethodName });
                  }
                  affectedTiles.Add(participatingPos);
               }
            }

            // We delay skill effect VFX displays to match the waves
            if (wave.actualPreWaveDelay > 0)
            {
               // ReturnSkillCastingPositionsByWave sets the first wave's delay to zero, so it
               // starts at once. Later waves each wait their own delay, which spreads the waves
               // out one after another.
               yield return new WaitForSeconds(wave.actualPreWaveDelay);
            }

            // Started even when no tile passed the filter. With an empty list no particle spawns,
            // but the sound can still play.
            CoroutineManager.Instance.CallCoroutine(DisplayEffectVFX(skillAction, effect, affectedTiles, 
               skillEffectCount, lastParticleId, particleId));
         }
      }
   }

   /// <summary>
   /// Plays the effect sound and then spawns one particle per tile, all in one go. It has no waits,
   /// so the yield break only makes it a coroutine. Because it is called once per wave, a
   /// multi-wave effect can play its sound once per wave.
   /// </summary>
   private IEnumerator DisplayEffectVFX(SkillAction skillAction, Effect effect, List<Position2D> tiles, 
      int skillEffectCount, string lastParticleId, string particleId)
   {
      // If sound determined was different from last one
      if (lastParticleId != particleId)
      {
         // Determine pitch
         float pitch = Mathf.Max(1 - (skillEffectCount - 1) * 0.05f, 0.4f);

         // Pitch drops by 0.05 for each effect of the skill beyond the first, with a floor of 0.4.
         // For example, 3 effects give 1 - 2 * 0.05 = 0.9, and 13 or more effects give 0.4. The
         // particle id doubles as the sound id.
         _audioManager.PlaySound(AudioManager.SFXType.effectSFX, particleId, 0, pitch);
      }

      for (int i = 0; i < tiles.Count; i++)
      {
         Position2D pos = tiles[i];
         // Determining particle position
         Vector3 isometricPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(pos.x, pos.y);

         _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, particleId, isometricPos, Vector3.zero);
      }

      yield break;
   }

   #endregion

   #region Utilities

   /// <summary>
   /// Splits the affected tiles into waves ordered for display, according to the AoE targeting
   /// type. It then drops empty waves and fills in their delays from vfxSo. A targeting type that
   /// matches no case returns an empty list.
   /// </summary>
   public static List<SkillCastWave> ReturnSkillCastingPositionsByWave(List<Position2D> affectedPositions,
      Position2D centerPosition, Position2D casterPosition, AoeTargetingType targetingType, VFXScriptableObject vfxSo)
   {
      List<SkillCastWave> returnedWaves = new List<SkillCastWave>();

      int distance;

      switch (targetingType)
      {
         case AoeTargetingType.inner:

            // Determining distances to center
            distance = 0;
            foreach (Position2D pos in affectedPositions)
            {
               distance = GridUtility.GetManhattanDistance(centerPosition, pos);
               // Adds waves up to the needed index, so a wave's index equals the Manhattan
               // distance. Distances that no tile has leave empty waves, which are removed below.
               // For example, center (0,0) with tiles (0,0) and (2,1) gives waves at indices 0 and
               // 3, plus empty ones at 1 and 2.
               while (distance >= returnedWaves.Count)
               {
                  returnedWaves.Add(new SkillCastWave());
               }

               // After the loop the list is reversed, so the farthest ring plays first and the
               // center plays last.
               returnedWaves[distance].AddPosition(pos);
            }

            // Farthest positions come first
            returnedWaves.Reverse();

            break;

         case AoeTargetingType.targeted:
         case AoeTargetingType.other:
         case AoeTargetingType.totem:
         case AoeTargetingType.automatonMelee:
         case AoeTargetingType.totemDelayed:
         case AoeTargetingType.automatonRanged:
         case AoeTargetingType.melee:

            // All tiles show together in a single wave with the default multiplier.
            returnedWaves.Add(new SkillCastWave(1, 0, affectedPositions));

            break;

         case AoeTargetingType.wave:
         // Same grouping by Manhattan distance as inner, but without the reversal, so the display
         // spreads outward from the center.
         case AoeTargetingType.targetedWave: //Waves may not begin at the skill targets

            // Determining distances to center
            distance = 0;
            foreach (Position2D pos in affectedPositions)
            {
               distance = GridUtility.GetManhattanDistance(centerPosition, pos);
               while (distance >= returnedWaves.Count)
               {
                  returnedWaves.Add(new SkillCastWave());
               }

               returnedWaves[distance].AddPosition(pos);
            }

            break;

         case AoeTargetingType.meteor3:
         case AoeTargetingType.meteor5:
         case AoeTargetingType.meteor7:
            distance = 0;
            foreach (Position2D pos in affectedPositions)
            {
               distance = GridUtility.GetMaxAxisDistance(centerPosition, pos);
               // Waves at indices 0 and 1 get multiplier 1. Later waves get 0.5, so the rings from
               // index 2 outward follow each other at half the base delay. The first remaining
               // wave is zeroed at the end anyway.
               while (distance >= returnedWaves.Count)
               {
                  // First 2 waves shouldn't have any delay
                  if (returnedWaves.Count < 2)
                  {
                     returnedWaves.Add(new SkillCastWave());
                  }
                  else
                  {
                     returnedWaves.Add(new SkillCastWave(0.5f, 0));
                  }
               }

               returnedWaves[distance].AddPosition(pos);
            }

            break;

         case AoeTargetingType.inline:
         case AoeTargetingType.tripeInline:

            // Determine direction
            bool xcheck = (centerPosition - casterPosition).x != 0;
            distance = 0;
            foreach (Position2D pos in affectedPositions)
            {
               // The axis is x when center and caster differ in x, and y otherwise, so a center on
               // the caster's tile uses y. Distance counts along that axis only. For example,
               // caster (0,0), center (3,0) and tile (5,0) give distance 2.
               if (xcheck)
               {
                  distance = Mathf.Abs(pos.x - centerPosition.x);
               }
               else
               {
                  distance = Mathf.Abs(pos.y - centerPosition.y);
               }

               while (distance >= returnedWaves.Count)
               {
                  // Every wave on the line, distance 0 included, uses half the base delay.
                  returnedWaves.Add(new SkillCastWave(0.5f, 0));
               }

               returnedWaves[distance].AddPosition(pos);
            }

            break;

         case AoeTargetingType.twinHeaded:

            // Exactly two waves: the center tile alone, then every other tile. Either one is
            // dropped below if it ends up empty.
            returnedWaves.Add(new SkillCastWave());
            returnedWaves.Add(new SkillCastWave());

            foreach (Position2D pos in affectedPositions)
            {
               if (pos == centerPosition)
               {
                  returnedWaves[0].AddPosition(pos);
               }
               else
               {
                  returnedWaves[1].AddPosition(pos);
               }
            }

            break;

         case AoeTargetingType.random:
            // The wave count is the tile count times a random factor between 0.02 and 0.1, rounded
            // and clamped to 1..10, so it is never zero. For example, 50 tiles with factor 0.06
            // give 3 waves: two of 50 / 3 = 16 tiles, and a last one holding the remaining 18.
            // With no tiles, one empty wave is made and later removed.
            int waveCount = Mathf.Clamp(Mathf.RoundToInt(affectedPositions.Count * Random.Range(0.02f, 0.1f)), 1, 10);
            int tilesPerWave = affectedPositions.Count / waveCount;
            List<Position2D> remainingPositions = new List<Position2D>();
            foreach(Position2D affectedPosition in affectedPositions)
            {
               remainingPositions.Add(affectedPosition);
            }
            
            // We add all positions to waves
            for (int i = 0; i < waveCount; i++)
            {
               // New wave
               SkillCastWave newWave = new SkillCastWave();
               
               // If not last wave
               if (i < waveCount - 1)
               {
                  for (int j = 0; j < tilesPerWave; j++)
                  {
                     // Removing the picked position stops it from being drawn again for another
                     // wave.
                     Position2D recoveredPosition = remainingPositions.GetRandom();
                     newWave.AddPosition(recoveredPosition);
                     remainingPositions.Remove(recoveredPosition);
                  }
               }
               else
               {
                  // The last wave takes whatever is left, which absorbs the remainder of the
                  // integer division.
                  newWave.AddPositions(remainingPositions);
               }
               
               // We add the wave to the list
               returnedWaves.Add(newWave);
            }
            

            break;
      }

      // We remove the empty waves
      for (int i = 0; i < returnedWaves.Count; i++)
      {
         SkillCastWave wave = returnedWaves[i];
         // If no positions, removing from list
         if (wave.wavePositions.Count == 0)
         {
            returnedWaves.RemoveAt(i);
            // Stepping i back re-checks the wave that RemoveAt shifted into this index.
            i--;
         }
         else
         {
            // We apply all remaining delays
            if (vfxSo != null)
            {
               // The delay in seconds is the multiplier times the base delay; for example, base
               // 0.4 and multiplier 0.5 give 0.2. With a null vfxSo, both delays stay at their
               // default of zero.
               wave.actualPreWaveDelay = wave.preWaveDelayMultiplier * vfxSo.baseDelayBetweenVfxWaves;
               wave.delayBeforeEffectApplication = vfxSo.delayBeforeGameplayEffectTrigger;
            }
         }
      }

      // Set first wave delay to 0
      if (returnedWaves.Count > 0)
      {
         // The first remaining wave starts without a delay, whatever its multiplier was.
         returnedWaves[0].actualPreWaveDelay = 0;
      }

      return returnedWaves;
   }

   #endregion

   #region Accessors

   /// <summary>
   /// The display routine reads the VFX settings object directly for the gap between effect
   /// displays.
   /// </summary>
   public SkillVFXManager(ParticleManager particleManager, VFXScriptableObject vfxSo, AudioManager audioManager)
   {
      this._particleManager = particleManager;
      this._vfxSo = vfxSo;
      this._audioManager = audioManager;
   }

   #endregion

}
