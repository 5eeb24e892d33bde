using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Tiles;
using Mitevel.Transposition;


/// <summary>
/// (CLIENT) Manages audiovisuals of all tile effects
/// </summary>
public class TileEffectsAudioVisualState
{
   private ParticleManager _particleManager;
   private AudioManager _audioManager;
   private TileVisualEffectManager _tileVfxManager;
   private TranspositionIconDisplayManager _iconManager;
   private GameDataDatabase _gameDataDb;

   /// <summary>
   /// Audiovisual feedback of each tile, per tile effect id
   /// </summary>
   private Dictionary<Position2D, Dictionary<string, TileEffectFeedbackParams>> _tileEffectFeedback = new Dictionary<Position2D, Dictionary<string, TileEffectFeedbackParams>>();
   
   public const string SPAWN_PARTICLE_SUFFIX = "_spawn";

   /// <summary>
   /// Dictionary containing all vfx associated with line of sight blockers
   /// </summary>
   private Dictionary<Position2D, int> _blockLineOfSightVfx = new Dictionary<Position2D, int>();

   #region Public interface

   /// <summary>
   /// Displays "Blocks Line of Sight" VFX on position
   /// </summary>
   public void AddBlocksLineOfSightVfx(Position2D pos)
   {
      // Z is replaced with the dynamic sort value so the marker layers correctly with objects on
      // the tile.
      Vector3 particlePos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(pos.x, pos.y);
      particlePos = new Vector3(particlePos.x, particlePos.y, IsometricWorldManager.Instance.GetDynamicZSorting(particlePos));
      
      int particleId = _particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, "Blocks line of sight", particlePos, Vector3.zero);

      // Check if vfx already exists on this tile. If yes, remove it
      if (_blockLineOfSightVfx.ContainsKey(pos))
      {
         // Releases the old particle first so it does not stay on screen once its id is
         // overwritten.
         RemoveBlocksLineOfSightVfx(pos, true);
      }

      _blockLineOfSightVfx.Add(pos, particleId);
   }
   
   /// <summary>
   /// Removes "Blocks Line of Sight" VFX from position
   /// </summary>
   public void RemoveBlocksLineOfSightVfx(Position2D pos, bool removeFromCollection)
   {
      // If there is no vfx on this position, we quit
      if(!_blockLineOfSightVfx.ContainsKey(pos))
         return;

      // Retrieve particleId
      int particleId = _blockLineOfSightVfx[pos];

      // Release fo particle if it is valid
      if(particleId != -1)
         _particleManager.ReleaseParticleObject(particleId);
      
      // Removing from collection
      if (removeFromCollection)
      {
         _blockLineOfSightVfx.Remove(pos);
      }
   }
   
   /// <summary>
   /// Removes all blocks line of sight VFX
   /// </summary>
   public void RemoveAllBlocksLineOfSightVfx()
   {
      // For each VFX
      foreach (Position2D pos in _blockLineOfSightVfx.Keys)
      {
         // Passes false because removing keys while looping over them would throw. The dictionary
         // is cleared afterwards instead.
         RemoveBlocksLineOfSightVfx(pos, false);
      }
      
      _blockLineOfSightVfx.Clear();
   }
   

   /// <summary>
   /// Returns whether this tile already has some graphic feedback for this effect method
   /// </summary>
   public bool DoesTileContainEffectMethodFeedback(Position2D pos, string tileEffectId)
   {
      // Side effect: adds an empty entry for the tile. The display method relies on it, and the
      // release method removes it once it is empty again.
      CreateDictionaryEntryIfItDoesntExist(pos);
      
      // Check if this tile graphics already contain the given effect id
      return _tileEffectFeedback[pos].ContainsKey(tileEffectId);
   }
   
   /// <summary>
   /// Adds a tile to the state that has audiovisual feedback
   /// </summary>
   public void TryDisplayTileEffectAudioVisualFeedback(Position2D pos, string tileEffectId, bool useMoveVfx = false)
   {
      // Double checks, already checked in controller
      if (DoesTileContainEffectMethodFeedback(pos, tileEffectId))
      {
         return;
      }
      
      // Display audiovisual feedback
      TileEffectFeedbackParams feedbackParams = DisplayTileEffectAudioVisualFeedbackInternal(pos, tileEffectId, useMoveVfx);
      
      // The entry exists because the check above created it.
      _tileEffectFeedback[pos].Add(tileEffectId, feedbackParams);
   }
   
   /// <summary>
   /// Release audiovisual state associated with a method on a tile
   /// </summary>
   public void TryReleaseTileEffectAudioVisualFeedback(Position2D pos, string tileEffectId)
   {
      // Return if this tile doesn't have this effect
      if (!DoesTileContainEffectMethodFeedback(pos, tileEffectId))
      {
         return;
      }
      
      // Release this parameter set and its vfx
      TileEffectFeedbackParams feedbackParams = _tileEffectFeedback[pos][tileEffectId];
      
      // Release feedback
      ReleaseTileEffectAudioVisualFeedbackInternal(feedbackParams);
      
      // Remove association from dictionary
      _tileEffectFeedback[pos].Remove(tileEffectId);
      
      // Remove dictionary if it's empty
      if (_tileEffectFeedback[pos].Count == 0)
      {
         // Keeps the dictionary from building up empty entries for tiles that were only checked.
         _tileEffectFeedback.Remove(pos);
      }
   }
   
   /// <summary>
   /// Toggles the audiovisual feedback on all tile graphics, for example when they are inactive
   /// </summary>
   public void ToggleTileEffectAudioVisualFeedback(Position2D pos, bool state)
   {
      // return if this position has no visuals registered
      if (!IsThereAnyFeedbackOnPosition(pos))
      {
         return;
      }

      // For each method graphics on this tile
      foreach (TileEffectFeedbackParams feedbackParams in _tileEffectFeedback[pos].Values)
      {
         // Tile particles are the only visual assets the tile has
         if(feedbackParams.particlesId != -1)
            _particleManager.ToggleParticleObjectVisuals(feedbackParams.particlesId, state);
      }
   }

   #endregion

   #region Utils

   /// <summary>
   /// Creates a tile graphics dictionary if it doesn't exist for this tile
   /// </summary>
   private void CreateDictionaryEntryIfItDoesntExist(Position2D pos)
   {
      if (!_tileEffectFeedback.ContainsKey(pos))
      {
         _tileEffectFeedback.Add(pos, new Dictionary<string, TileEffectFeedbackParams>());
      }
   }
   
   /// <summary>
   /// Returns whether there currently is any visual feedback on the given position
   /// </summary>
   private bool IsThereAnyFeedbackOnPosition(Position2D pos)
   {
      return _tileEffectFeedback.ContainsKey(pos) && _tileEffectFeedback[pos].Count > 0;
   }
   
   /// <summary>
   /// Displays audiovisual feedback and icon for a tile method
   /// </summary>
   private TileEffectFeedbackParams DisplayTileEffectAudioVisualFeedbackInternal(Position2D pos, string tileEffectId, bool useMoveVfx)
   {
      Vector3 vfxPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(pos.x, pos.y);
      vfxPos = new Vector3(vfxPos.x, vfxPos.y, IsometricWorldManager.Instance.GetDynamicZSorting(vfxPos));
      
      // Retrieve associated effect
      TileEffectData tileData = _gameDataDb.GetTileEffectDataInstance(tileEffectId);
      // Retrieve first tier for description purposes
      Effect firstTierEffect = _gameDataDb.GetEffectInstance(tileData.effectIdsPerTier.Values.FirstOrDefault());
      
      EffectInfo effectInfo = DescriptionParser.GetEffectInfo(firstTierEffect.MethodName);
      
      // All ids start at -1 and the icon at null, so the release step skips assets that were never
      // created.
      TileEffectFeedbackParams feedbackParams = new TileEffectFeedbackParams();
      
      // Display tile vfx if requested
      if (effectInfo.tileEffectFeedbackType != TileVisualEffectManager.TileEffectType.NONE)
      {
         feedbackParams.tileFeedbackId = _tileVfxManager.DisplayTileEffects(new List<Position2D> {pos},
            effectInfo.tileEffectFeedbackType);
      }

      // The lasting particle is always requested, whether or not the effect info asks for tile
      // feedback.
      feedbackParams.particlesId = _particleManager.DisplayParticleObject(ParticleManager.VFXType.tileEffect, tileData.lastingVfx, vfxPos, Vector3.zero);
      
      // Display spawn vfx if there was one
      string spawnVfx = useMoveVfx ? tileData.moveVfx : tileData.spawnVfx;
      if (!string.IsNullOrEmpty(spawnVfx))
      {
         _particleManager.DisplayParticleObject(ParticleManager.VFXType.tileEffect, spawnVfx, vfxPos, Vector3.zero);
         _audioManager.PlaySound(AudioManager.SFXType.effectSFX, spawnVfx, 0, 1f);
      }

      
      // Add icon if required
      if (effectInfo.iconType != TranspositionIconDisplayManager.TranspoIconType.None)
      {
         feedbackParams.icon =
            _iconManager.DisplayIcon(vfxPos, effectInfo.iconType, 0, null, firstTierEffect.MethodName);
      }
      
      return feedbackParams;
   }
   
   /// <summary>
   /// Release a parameter set for tile audiovisual feedback and its assets
   /// </summary>
   private void ReleaseTileEffectAudioVisualFeedbackInternal(TileEffectFeedbackParams feedbackParams)
   {
      // Remove tile vfx if had one
      if (feedbackParams.tileFeedbackId >= 0)
      {
         _tileVfxManager.ReleaseTileEffects(feedbackParams.tileFeedbackId);
      }

      // Remove particle
      if (feedbackParams.particlesId >= 0)
      {
         _particleManager.ReleaseParticleObject(feedbackParams.particlesId);
      }

      // Remove icon
      if (feedbackParams.icon != null)
      {
         _iconManager.ReleaseObject(feedbackParams.icon);
      }
   }

   #endregion

   public TileEffectsAudioVisualState(ParticleManager particleManager, AudioManager audioManager, TileVisualEffectManager tileVfxManager, TranspositionIconDisplayManager iconManager, GameDataDatabase gameDataDb)
   {
      _particleManager = particleManager;
      _audioManager = audioManager;
      _tileVfxManager = tileVfxManager;
      _iconManager = iconManager;
      _gameDataDb = gameDataDb;
   }
}

/// <summary>
/// Encompasses all information about audio visuals of a tile method
/// </summary>
public class TileEffectFeedbackParams
{
   public int tileFeedbackId;
   public int particlesId;
   public TranspoIcon icon;

   public TileEffectFeedbackParams()
   {
      tileFeedbackId = -1;
      particlesId = -1;
      icon = null;
   }
}

/// <summary>
/// Parameters to indicate to turn a tileEffect on or off
/// </summary>
public class TileEffectVisualToggleParams
{
   /// <summary>
   /// Defaults to an invalid position and off.
   /// </summary>
   public Position2D pos;
   public bool state;

   public TileEffectVisualToggleParams()
   {
      pos = Position2D.invalid;
      state = false;
   }

   public TileEffectVisualToggleParams(Position2D pos, bool state)
   {
      this.pos = pos;
      this.state = state;
   }
}
