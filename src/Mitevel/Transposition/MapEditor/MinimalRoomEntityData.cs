/*
 * Describes one entity placed in a room: grid position, target, actor and destructible flags,
 * entity id, interaction data, unlock condition id and Quality. The parameterless constructor sets
 * isActor true and every string empty; Newtonsoft.Json builds instances through the attributed
 * constructor; Clone returns a field-by-field copy.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

namespace Mitevel.Transposition.MapEditor
{
    [Serializable]
    public class MinimalRoomEntityData
    {
        public Vector2Int position;
        public bool isTarget;
        public bool isActor;
        public bool isDestructible;
        public string entityId;
        public string interactionData;
        public string unlockConditionId;
        public Quality quality;

        public MinimalRoomEntityData()
        {
            this.position = Vector2Int.zero;
            this.isTarget = false;
            this.isActor = true;
            this.isDestructible = false;
            this.entityId = "";
            this.interactionData = "";
            this.unlockConditionId = "";
            this.quality = Quality.NORMAL;
        }

        [JsonConstructor]
        public MinimalRoomEntityData(Vector2Int position, bool isTarget, bool isActor, bool isDestructible, string entityId, string interactionData, string unlockConditionId, Quality quality)
        {
            this.position = position;
            this.isTarget = isTarget;
            this.isActor = isActor;
            this.isDestructible = isDestructible;
            this.entityId = entityId;
            this.interactionData = interactionData;
            this.unlockConditionId = unlockConditionId;
            this.quality = quality;
        }

        public MinimalRoomEntityData Clone()
        {
            // A null interactionData becomes an empty string in the copy, so a clone never carries
            // null there; an empty one stays empty.
            string cloneInteraction = String.IsNullOrEmpty(this.interactionData) ? "" : this.interactionData;
            
            // (string)entityId.Clone() throws if entityId is null, while unlockConditionId is
            // assigned directly, so a null there passes into the copy unchanged.
            return new MinimalRoomEntityData
            {
                position = new Vector2Int(this.position.x, this.position.y),
                isTarget = this.isTarget,
                isActor = this.isActor,
                isDestructible = this.isDestructible,
                entityId = (string)this.entityId.Clone(),
                interactionData = cloneInteraction,
                unlockConditionId = this.unlockConditionId,
                quality = this.quality
            };
        }
    }
}
