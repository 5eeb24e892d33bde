/*
 * Describes a serializable group of entities: its kind, where it may appear (biome, sub-biome and
 * room type), its tier and faction, its member entity and interaction ids, per-entry actor flags
 * and scoring values. Newtonsoft.Json rebuilds it through the attributed constructor, and the
 * parameterless constructor yields a filled-in default. Clone returns a copy whose lists can be
 * changed without touching the source.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Mitevel.Transposition
{
    #region Group Data
    [System.Serializable]
    public class EntityGroupData : IGameData
    {
        public string Id { get; set; }
        public enum GroupType
        {
            MONSTERS, REWARDS, BUFF
        }
        public GroupType groupType;
        public Biome compatibleBiomes;
        public SubBiome compatibleSubBiomes;
        public RoomType compatibleRoomTypes;
        public Tier tier;
        public Faction factions;
        /// <summary>
        /// Stored on its own and not derived from entityIds.Count; nothing in this class keeps the
        /// two in step.
        /// </summary>
        public int numberOfEntities;

        public List<string> entityIds;
        public List<string> interactionIds;

        /// <summary>
        /// Nothing here keeps this list the same length as entityIds or interactionIds.
        /// </summary>
        public List<bool> isActor;

        public int difficultyValue;
        public int rewardValue;
        public int targetIndex;
        public int floor;

        /// <summary>
        /// Reads entityIds at targetIndex on each access. With an empty list and the default index
        /// 0, this throws ArgumentOutOfRangeException, so a target exists only once entityIds holds
        /// at least targetIndex + 1 entries.
        /// </summary>
        public string TargetId { get { return entityIds[targetIndex]; } }

        #region Cloning/Constructors
        /// <summary>
        /// Newtonsoft.Json calls this when deserializing and binds JSON properties to parameters by
        /// name. The lists are stored as passed, not copied, so the caller's list objects become
        /// this instance's lists.
        /// </summary>
        [JsonConstructor]
        public EntityGroupData(string Id, GroupType groupType, Biome compatibleBiomes, SubBiome compatibleSubBiomes, RoomType compatibleRoomTypes, Tier tier, Faction factions, int numberOfEntities, List<string> entityIds, List<string> interactionIds, List<bool> isActor, int difficultyValue = 0, int rewardValue = 0, int targetIndex = 0, int floor = 0)
        {
            this.Id = Id;
            this.groupType = groupType;
            this.tier = tier;
            this.factions = factions;
            this.compatibleBiomes = compatibleBiomes;
            this.compatibleSubBiomes = compatibleSubBiomes;
            this.compatibleRoomTypes = compatibleRoomTypes;
            this.numberOfEntities = numberOfEntities;
            this.entityIds = entityIds;
            this.interactionIds = interactionIds;
            this.isActor = isActor;
            this.difficultyValue = difficultyValue;
            this.rewardValue = rewardValue;
            this.targetIndex = targetIndex;
            this.floor = floor;
        }

        /// <summary>
        /// Builds a default with empty strings and empty lists rather than null, so Clone can run
        /// on it without hitting a null.
        /// </summary>
        public EntityGroupData()
        {
            Id = "";
            groupType = GroupType.MONSTERS;
            compatibleBiomes = Biome.DesolateNightmares;
            compatibleSubBiomes = SubBiome.DeadSlums;
            compatibleRoomTypes = RoomType.COMBAT;
            tier = Tier.T0;
            // Casts the literal 0 to Faction instead of naming a member.
            factions = 0;
            numberOfEntities = 0;
            entityIds = new List<string>();
            interactionIds = new List<string>();
            isActor = new List<bool>();
            difficultyValue = 0;
            rewardValue = 0;
            targetIndex = 0;
            floor = 0;
        }

        /// <summary>
        /// Copies every field into a fresh instance and rebuilds the three lists, so adding to or
        /// removing from the clone's lists leaves the source unchanged. Id, entityIds,
        /// interactionIds and isActor are dereferenced without checks, so a null in any of them
        /// throws NullReferenceException.
        /// </summary>
        public IGameData Clone()
        {
            EntityGroupData clone = new EntityGroupData();

            // string.Clone returns the same instance, so the clone shares these immutable strings
            // and only the lists holding them are new.
            clone.Id = (string)Id.Clone();
            clone.groupType = groupType;
            clone.compatibleBiomes = compatibleBiomes;
            clone.compatibleSubBiomes = compatibleSubBiomes;
            clone.compatibleRoomTypes = compatibleRoomTypes;
            clone.tier = tier;
            clone.factions = factions;
            clone.numberOfEntities = numberOfEntities;

            clone.entityIds = new List<string>();
            foreach (string entityId in entityIds)
            {
                clone.entityIds.Add((string)entityId.Clone());
            }

            clone.interactionIds = new List<string>();
            foreach (string interactId in interactionIds)
            {
                clone.interactionIds.Add((string)interactId.Clone());
            }

            clone.isActor = new List<bool>();
            // The collection expression reads the isActor field, while inside the body the name
            // means the loop's bool.
            foreach (bool isActor in isActor)
            {
                clone.isActor.Add(isActor);
            }

            clone.difficultyValue = difficultyValue;
            clone.rewardValue = rewardValue;
            clone.targetIndex = targetIndex;
            clone.floor = floor;

            return clone;
        }

        #endregion
    }
    #endregion
}
