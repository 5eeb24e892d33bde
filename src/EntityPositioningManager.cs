/*
 * Keeps entity positions and grid tile occupancy in step. Each move or swap updates both the
 * entity's own position and the entity ID held by the tile. When the player is involved outside
 * combat, it also re-checks whether the player's tile lets them leave the room. The grid,
 * encounter and map managers come from the constructor; the game state is stored but not read
 * here.
 */
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Tiles;
using Mitevel.TurnBasedEncounter;


public class EntityPositioningManager
{
    private IGridManager _gridManager;
    private ITurnBasedEncounterManager _tbeManager;
    private MapManager _mapManager;
    private GameState _gameState;

    //----------------------------- M0VING ENTITIES ACCORDING TO CONTEXT -------------------------------//
    public void MoveEntity(IEntity movingEntity, Position2D position, bool isNewGrid = false)
    {
        // When isNewGrid is true, no old tile is cleared. EntitySpawner passes true when it first
        // places a spawned entity.
        if (!isNewGrid)
            _gridManager.GetTile(movingEntity.Position).ClearEntity();

        // The entity and its new tile are both updated from the same position argument, so the
        // entity's position and the tile's held ID agree afterwards.
        movingEntity.SetPosition(position);
        _gridManager.GetTile(position).SetEntity(movingEntity.EID, movingEntity.Towering);

        // Only a player move made outside combat refreshes whether the room can be exited.
        if (movingEntity.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid())
        {
            if (_tbeManager.IsOutOfCombat)
            {
                UpdatePlayerEntityExitStatus();
            }
        }
    }

    public void SwapEntityPositions(IEntity entityA, IEntity entityB)
    {
        // tempPosition is A's original tile. After the swap it holds B, and newPosA holds A.
        Position2D tempPosition = entityA.Position;
        Position2D newPosA = entityB.Position;
        Position2D newPosB = tempPosition;

        entityA.SetPosition(newPosA);
        entityB.SetPosition(newPosB);

        // Both tiles are overwritten with the other entity's ID, so neither tile needs ClearEntity
        // first.
        _gridManager.GetTile(tempPosition).SetEntity(entityB.EID, entityB.Towering);
        _gridManager.GetTile(newPosA).SetEntity(entityA.EID, entityA.Towering);

        if (entityA.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid()
            || entityB.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid())
            if (_tbeManager.IsOutOfCombat)
                UpdatePlayerEntityExitStatus();
    }

    public void UpdatePlayerEntityExitStatus()
    {
        var playerExitDirection =
            _gridManager.GetTile(Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().Position).Exit;

        // Exit values above 1 are cast to MapRoom.Exits, and the map manager decides the exit
        // state. Any other value, or being in combat, sets INVALID.
        if (playerExitDirection > 1 && _tbeManager.IsOutOfCombat)
        {
            _tbeManager.SetCanExitRoom(_mapManager.CanExitState((MapRoom.Exits)playerExitDirection));
        }
        else
        {
            _tbeManager.SetCanExitRoom(PlayerRoomExitState.INVALID);
        }
    }

    public void ClearEntityPosition(IEntity clearedEntity)
    {
        // Positions outside the grid are ignored, so GetTile is never called with them.
        if (_gridManager.IsWithinMatrixBoundaries(clearedEntity.Position))
        {
            var tile = _gridManager.GetTile(clearedEntity.Position);
            // HOOK FOR SPAWNING R DESTROYING MULTIPLE ENTITIES AND CLEARING NEW ENTITY WITH PREVIOUS ENTITY DURING PASSIVE/AURA
            if (tile.HeldEntity == clearedEntity.EID)
                tile.ClearEntity();
        }
    }

    public void UpdateEntityBlocksLos(IEntity entity, bool state)
    {
        var tile = _gridManager.GetTile(entity.Position);
        
        // The line-of-sight flag changes only when the entity's tile actually holds this entity.
        if (tile.HeldEntity == entity.EID)
        {
            _gridManager.GetTile(entity.Position).SetEntityBlocksLos(state);
        }
    }

    //---------------------------------INITIALIZATION----------------------------------------//
    public EntityPositioningManager(IGridManager gridManager, ITurnBasedEncounterManager tbeManager,
        MapManager mapManager, GameState gameState)
    {
        _gridManager = gridManager;
        _tbeManager = tbeManager;
        _mapManager = mapManager;
        _gameState = gameState;
    }
}
