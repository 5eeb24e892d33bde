/*
 * Manages effects laid on grid tiles. Each effect is built from data for a tier and added under
 * compatibility and replacement rules. It is applied at once to any entity standing on the tile,
 * removed singly or all at once, and counted down each turn when a "New turn" notification
 * arrives. EffectInterpreter does the storing, visuals and entity application; this class decides
 * which effects may coexist and keeps _tilesWithTileEffects as the set of tiles to visit when
 * counting down or clearing. Effect ids are matched as exact strings against data ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.CustomAttributes;
using Mitevel.Tiles;
using Mitevel.Mat.Reactables;
using Mitevel.Patterns;
using Mitevel.Backend;
using static Mitevel.Transposition.TranspositionEntity;
using Mitevel.Transposition;
using Mitevel.Basics;
using static Mitevel.Transposition.EntityGroupData;

public class TileEffectManager : IObserver
{
    EffectInterpreter _effectInterpreter;
    GridFunctions _gridFunctions;
    TurnBasedEncounterManager _tbeManager;
    GameDataDatabase _gameDataDb;

    /// <summary>
    /// Lists each tile once, since an added effect appends its tile only when it is not already
    /// listed.
    /// </summary>
    List<Tile> _tilesWithTileEffects;

    public TileEffectManager(EffectInterpreter effectInterpreter, GridFunctions gridFunctions, TurnBasedEncounterManager tbeManager, GameDataDatabase gameDataDb)
    {
        _effectInterpreter = effectInterpreter;
        _gridFunctions = gridFunctions;
        _tbeManager = tbeManager;
        _gameDataDb = gameDataDb;
        _tilesWithTileEffects = new List<Tile>();
    }

    /// <summary>
    /// The effect's tier comes from the caster, or is fixed to T0 by alwaysUseT0; a T3 caster
    /// without that flag uses effectIdsPerTier[T3].
    /// </summary>
    public void AddEffectToTile(string id, Position2D pos, TranspositionEntity caster, bool useMoveVfx = false, EntityID emanatedFrom = null)
    {
        TileEffectData effectData = _gameDataDb.GetTileEffectDataInstance(id);
        string effectId = effectData.alwaysUseT0 ? effectData.effectIdsPerTier[Tier.T0] : effectData.effectIdsPerTier[caster.Tier];
        TileEffect effect = new TileEffect(effectData.Id, effectData.name, caster, _gameDataDb.GetEffectInstance(effectId), 
            effectData.consumeType, effectData.targetType, effectData.duration, 
            effectData.interruptsMovement, effectData.unclearable, 
            effectData.onlyAppliesWhenStoppingOnTile, effectData.dontRemoveEffectIfWhenMovingOnItAgain,
            effectData.excludedFactions, effectData.avoidedByPlayerPathfinding, effectData.appliesOnEntities, 
            effectData.spawnVfx, effectData.lastingVfx, effectData.onTriggerVfx, emanatedFrom);
        AddEffectToTile(effect, pos, useMoveVfx);
    }

    public void AddEffectToTile(TileEffect tEffect, Position2D pos, bool useMoveVfx = false)
    {
        Tile tile = _gridFunctions.GetTilePublic(pos);
        if (tile != null)
        {
            // Effects are not laid on missing or non-traversable tiles.
            if (!tile.Traversable) return;

            if (!CanTileEffectApply(tEffect, tile)) return;

            // Display only the most recent instance of the same effect
            TileEffect findSameEffect = tile.AppliedEffects.Find(x => x.id == tEffect.id);
            if (findSameEffect != null)
            {
                // The older copy is removed without removing its emanation, since the same effect
                // is about to be placed again.
                RemoveSingleTileEffect(tile, findSameEffect, false);
            }

            _effectInterpreter.AddEffectToTile(tile, tEffect, useMoveVfx);
            if (!_tilesWithTileEffects.Contains(tile)) _tilesWithTileEffects.Add(tile);

            // EntityID.fake marks an empty tile; an occupant gets the enter effect at once,
            // limited to this effect's id.
            if (tile.HeldEntity != EntityID.fake)
            {
                TranspositionEntity newEntity = _tbeManager.GetEntity(tile.HeldEntity);
                _effectInterpreter.InterpretTileEffect(null, tile, newEntity, false, true, false, tEffect.id);
            }

            // Reactions run after the add, so adding Clear water to a tile with Fiery ground
            // leaves only Clear water.
            PostTileEffectApplicationLogic(tEffect, tile);
        }
    }

    /// <summary>
    /// Returns how many effects left the tile; 3 before and 0 after gives 3, and the tile stops
    /// being tracked once it is empty.
    /// </summary>
    public int RemoveTileEffects(Position2D pos, bool systemRemoval = true)
    {
        Tile tile = _gridFunctions.GetTilePublic(pos);
        int ogCount = tile.AppliedEffects.Count;
        RemoveTileEffectsInternal(tile, systemRemoval);
        if (tile.AppliedEffects.Count == 0)
        {
            _tilesWithTileEffects.Remove(tile);
        }
        return ogCount - tile.AppliedEffects.Count;
    }

    public void RemoveSingleTileEffect(Tile tile, string tileEffectId, bool removeEmanation = true)
    {
        TileEffect tEffect = tile.AppliedEffects.Find(x => x.id == tileEffectId);
        if (tEffect == null) return;
        RemoveSingleTileEffect(tile, tEffect, removeEmanation);
    }

    private void RemoveSingleTileEffect(Tile tile, TileEffect tileEffect, bool removeEmanation)
    {
        // Returns when the effect is already gone from the tile, for example when an earlier
        // reaction has taken it off.
        if (tile.AppliedEffects.Find(x => x.id == tileEffect.id) == null) return;

        // An occupant gets the exit side of the effect before it is removed.
        if (tile.HeldEntity != EntityID.fake)
        {
            TranspositionEntity newEntity = _tbeManager.GetEntity(tile.HeldEntity);
            _effectInterpreter.InterpretTileEffect(tile, null, newEntity, true, false, false, tileEffect.id);
        }

        _effectInterpreter.RemoveTileEffect(tile, tileEffect, removeEmanation);


        // Removing the last effect also runs the full tile clear and drops the tile from tracking.
        if (tile.AppliedEffects.Count == 0)
        {
            RemoveTileEffectsInternal(tile, true);
            _tilesWithTileEffects.Remove(tile);
        }
    }

    private void RemoveTileEffectsInternal(Tile tile, bool systemRemoval = true)
    {
        if (tile != null)
        {
            _effectInterpreter.RemoveTileEffects(tile, systemRemoval);
        }
    }

    /// <summary>
    /// Clears each tracked tile and then empties the list.
    /// </summary>
    public void RemoveAllTileEffects()
    {
        foreach (var tile in _tilesWithTileEffects)
        {
            RemoveTileEffectsInternal(tile);
        }
        _tilesWithTileEffects.Clear();
    }

    public void InterpretTileEffect(Position2D originPos, Position2D targetPos, TranspositionEntity entity, bool applyOriginExit = true, bool applyTargetEnter = true, bool isMidMovement = false)
    {
        Tile originTile = _gridFunctions.GetTilePublic(originPos);
        Tile targetTile = _gridFunctions.GetTilePublic(targetPos);

        _effectInterpreter.InterpretTileEffect(originTile, targetTile, entity, applyOriginExit, applyTargetEnter, isMidMovement);
    }

    /// <summary>
    /// Durations of -1 never expire; others drop by one per turn and are removed at zero, so a
    /// duration of 2 lasts through two new turns.
    /// </summary>
    private void ReduceTileEffectTurns()
    {
        if (_tilesWithTileEffects == null) return;

        for (int i = 0; i < _tilesWithTileEffects.Count; i++)
        {
            Tile tile = _tilesWithTileEffects[i];

            List<TileEffect> appliedEffects = tile.AppliedEffects;
            for (int j = 0; j < appliedEffects.Count; j++)
            {
                TileEffect tileEffect = appliedEffects[j];
                if (tileEffect.currentDuration != -1)
                {
                    tileEffect.currentDuration--;
                    if (tileEffect.currentDuration == 0)
                    {
                        RemoveSingleTileEffect(tile, tileEffect, true);
                        // Stepping j back keeps the next effect from being skipped once the
                        // expired one is taken out of the tile's list.
                        j--;
                        // Steps the tile index back when the tile has left the tracked list.
                        if (!_tilesWithTileEffects.Contains(tile)) i--;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Room effects map each effect id to its positions. Their caster is the interpreter's default
    /// for the data's casting team, their tier comes from the map tier rather than a caster, and
    /// they carry no emanation source.
    /// </summary>
    public void SpawnRoomEffects(MapRoom room, Tier mapTier)
    {
        if (room.TileEffectData == null)
        {
            WLog.LogWarning("Room tile effects is null", WLog.LogLevel.fundamental);
            return;
        }
        foreach (var effectId in room.TileEffectData.Keys)
        {
            TileEffectData effectData = _gameDataDb.GetTileEffectDataInstance(effectId);
            foreach (var pos in room.TileEffectData[effectId])
            {
                TranspositionEntity caster = effectData.defaultCastingTeam == TileEffectData.CastingTeam.allies ? _effectInterpreter.defaultTileEffectCasterPlayerTeam : _effectInterpreter.defaultTileEffectCasterEnemyTeam;
                string effectEffectId = effectData.alwaysUseT0 ? effectData.effectIdsPerTier[Tier.T0] : effectData.effectIdsPerTier[mapTier];
                TileEffect effect = new TileEffect(effectData.Id, effectData.name, caster, _gameDataDb.GetEffectInstance(effectEffectId),
                    effectData.consumeType, effectData.targetType, effectData.duration,
                    effectData.interruptsMovement, effectData.unclearable,
                    effectData.onlyAppliesWhenStoppingOnTile, effectData.dontRemoveEffectIfWhenMovingOnItAgain,
                    effectData.excludedFactions, effectData.avoidedByPlayerPathfinding, effectData.appliesOnEntities,
                    effectData.spawnVfx, effectData.lastingVfx, effectData.onTriggerVfx);

                AddEffectToTile(effect, pos);
            }
        }
    }

    /// <summary>
    /// Compatibility rules checked before placement; a false result drops the new effect and leaves
    /// the tile unchanged.
    /// </summary>
    private bool CanTileEffectApply(TileEffect tEffect, Tile tile)
    {
        // Only Clear water and Molten ground may go onto a tile holding Fiery ground or Molten
        // ground, so adding Haze to a Fiery ground tile returns false.
        if (tEffect.id != "Clear water" && tEffect.id != "Molten ground")
        {
            // Fiery Ground and Molten ground should never be on the same tile
            if (tile.AppliedEffects.Find(x => (x.id == "Fiery ground") || (x.id == "Molten ground")) != null)
            {
                return false;
            }
        }
        if (tEffect.id == "Tearpool")
        {
            // Tearpool can't be on a clear water tile
            if (tile.AppliedEffects.Find(x => x.id == "Clear water") != null)
            {
                return false;
            }
        }
        else if (tEffect.id == "Haze")
        {
            // Haze should not be able to be put overtop of Thick Haze
            if (tile.AppliedEffects.Find(x => x.id == "Thick haze") != null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Removes effects that the newly placed one displaces; each removal does nothing when that
    /// effect is absent from the tile.
    /// </summary>
    private void PostTileEffectApplicationLogic(TileEffect tEffect, Tile tile)
    {
        switch (tEffect.id)
        {
            case "Clear water":
                // Remove Fiery ground, Molten Ground, Tearpool, Sludge on spawn of clear water
                RemoveSingleTileEffect(tile, "Fiery ground");
                RemoveSingleTileEffect(tile, "Molten ground");
                RemoveSingleTileEffect(tile, "Tearpool");
                RemoveSingleTileEffect(tile, "Sludge");
                break;
            case "Fiery ground":
                // Remove Haze, Thick Haze, Tearpool, Foul Ground, Clear water, Sludge on spawn of Fiery ground
                RemoveSingleTileEffect(tile, "Haze");
                RemoveSingleTileEffect(tile, "Thick haze");
                RemoveSingleTileEffect(tile, "Tearpool");
                RemoveSingleTileEffect(tile, "Foul ground");
                RemoveSingleTileEffect(tile, "Tearpool");
                RemoveSingleTileEffect(tile, "Clear water");
                RemoveSingleTileEffect(tile, "Sludge");
                break;
            case "Molten ground":
                // Remove Fiery ground, Haze, Thick Haze, Tearpool, Foul Ground, Clear water, Sludge on spawn of Molten Ground
                RemoveSingleTileEffect(tile, "Fiery ground");
                RemoveSingleTileEffect(tile, "Haze");
                RemoveSingleTileEffect(tile, "Thick haze");
                RemoveSingleTileEffect(tile, "Tearpool");
                RemoveSingleTileEffect(tile, "Foul ground");
                RemoveSingleTileEffect(tile, "Tearpool");
                RemoveSingleTileEffect(tile, "Clear water");
                RemoveSingleTileEffect(tile, "Sludge");
                break;
            case "Thick haze":
                // Thick Haze/Haze should not be on the same tile
                RemoveSingleTileEffect(tile, "Haze");
                break;
        }
    }

    /// <summary>
    /// Only the "New turn" tag is handled; every other tag is ignored.
    /// </summary>
    public void ReceiveNotification(string tag, object subject)
    {
        if (tag == "New turn")
        {
            ReduceTileEffectTurns();
        }
    }
}
