/*
 * Copies one tile's premade room data so that the copy holds its own entity object and its own
 * list of effect ids.
 */
using System;
using System.Collections.Generic;

namespace Mitevel.Transposition.MapEditor
{
    /// <summary>
    /// What a premade room places on one tile: an entity and the ids of the tile effects on it.
    /// </summary>
    [Serializable]
    public class MinimalRoomTileData
    {
        public MinimalRoomEntityData heldEntity;
        public List<string> heldTileEffects;

        public MinimalRoomTileData Clone()
        {
            MinimalRoomTileData clone = new MinimalRoomTileData();
            // A tile without an entity keeps a null entity in the clone.
            if (heldEntity != null)
            {
                // A new entity object receives each field in turn; a field added to
                // MinimalRoomEntityData is carried over only if it is also copied here.
                clone.heldEntity = new MinimalRoomEntityData();
                clone.heldEntity.position = heldEntity.position;
                clone.heldEntity.isTarget = heldEntity.isTarget;
                clone.heldEntity.isActor = heldEntity.isActor;
                clone.heldEntity.isDestructible = heldEntity.isDestructible;
                clone.heldEntity.entityId = heldEntity.entityId;
                clone.heldEntity.interactionData = heldEntity.interactionData;
                clone.heldEntity.unlockConditionId = heldEntity.unlockConditionId;
                clone.heldEntity.quality = heldEntity.quality;
            }
            // The ids are copied into a new list, so adding or removing ids on the clone leaves
            // the source unchanged; a null list stays null.
            clone.heldTileEffects = heldTileEffects != null ? new List<string>(heldTileEffects) : null;
            return clone;
        }
    }
}
