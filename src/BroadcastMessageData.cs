/*
 * Data for one broadcast message: the area event it spawns, the consumables it costs and where it
 * may spawn. It also checks whether the evidence inventory can pay that cost and whether the event
 * can be spawned in the current hub state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseGeneration;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Mitevel.Collections;
using Mitevel.Patterns;
using static System.Linq.Enumerable;

[Serializable]
public class BroadcastMessageData : IGameData
{
    public string Id { get; set; }

    public bool spawnInRandomArea;
    public bool includeCurrentArea;
    public string spawnedAreaEvent;
    public Dictionary<string, int> requiredConsumables;

    [JsonConstructor]
    public BroadcastMessageData(string id, bool spawnInRandomArea, bool includeCurrentArea, string spawnedAreaEvent, Dictionary<string, int> requiredConsumables)
    {
        Id = id;
        this.spawnInRandomArea = spawnInRandomArea;
        this.includeCurrentArea = includeCurrentArea;
        this.spawnedAreaEvent = spawnedAreaEvent;
        this.requiredConsumables = requiredConsumables;
    }
    public BroadcastMessageData()
    {
        spawnInRandomArea = false;
        includeCurrentArea = false;
        spawnedAreaEvent = "";
        Id = "";
        requiredConsumables = null;
    }

    public IGameData Clone()
    { return new BroadcastMessageData(Id, spawnInRandomArea, includeCurrentArea, spawnedAreaEvent, requiredConsumables); }

    /// <summary>
    /// Indicates whether this ingredient set has enough resources to be broadcasted.
    /// </summary>
    /// <returns>True if the player has enough consumables, False otherwise.</returns>
    public bool HasEnoughResources(SimpleItemInventoryState evidenceInventory)
    {
        // Every entry is checked, and any single shortfall makes the result false. A null or empty
        // key counts as holding zero items, so such a key with a positive amount always fails.
        bool hasEnough = true;
        foreach (KeyValuePair<string, int> item in requiredConsumables)
        {
            int itemCount = string.IsNullOrEmpty(item.Key) ? 0 : evidenceInventory.GetItemIdCount(item.Key);
            if (item.Value > itemCount)
            { hasEnough = false; }
        }
        return hasEnough;
    }

    public bool IsEventAvailable(HubState hubState)
    {
        // Fails when no area has a non-null event dictionary that is empty, meaning there is no
        // free area to spawn in.
        if(hubState.areaStates.Where(x=>x.Value.currentAreaEvents != null && x.Value.currentAreaEvents.Count == 0).NullOrEmpty())
        { return false; }
        foreach (var areaState in hubState.areaStates.Values)
        {
            // The message is also unavailable while its event is already active in any area.
            if(areaState.currentAreaEvents != null && areaState.currentAreaEvents.ContainsKey(spawnedAreaEvent))
            { return false; }
        }
        return true;
    }
}
