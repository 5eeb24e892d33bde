/*
 * Serializable snapshot of hub-level game state: patients, three shop item maps, area data, the
 * time, bar and alterthought sub-states, the scheduled fields and the map ship position. It holds
 * no logic beyond a coordinate setter. Json.NET restores it through the full constructor, while
 * the parameterless one builds a starting state with empty collections.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using UnityEngine.InputSystem;

[Serializable]
public class HubState
{
    public int version;
    public bool isEarlyAccess;
    
    public List<Patient> currentPatients;

    public Dictionary<string, ShopItem> currencyShopItems;
    public Dictionary<string, ShopItem> shardShopItems;
    public Dictionary<string, ShopItem> buybackShopItems;

    public Area currentArea;
    public Dictionary<string, AreaState> areaStates;
    public string areaMapHash;

    public bool travelEnabled;
    /// <summary>
    /// These initializers run first, but both constructors assign these flags again, so the
    /// constructor values are the ones that hold.
    /// </summary>
    public bool allPatientsAreMaxTier = false;
    public bool areaEventsToggledOnMap = false;
    
    public TimeState timeState;
    public HubBarState barState;
    public AlterthoughtState alterthoughtState;

    public List<int> availableSilhouetteSpots;
    
    public int scheduledTimePass;
    public bool scheduledBackFromTranspoEvents;
    public ReputationLevel scheduledReputationThresholdReach;

    public bool isShopUp;
    public int shopSellSortMode;

    public float mapShipPositionX;
    public float mapShipPositionY;

    /// <summary>
    /// Writes both coordinates in one call; they are kept as two floats instead of one vector.
    /// </summary>
    public void SetMapShipPosition(float x, float y)
    {
        mapShipPositionX = x;
        mapShipPositionY = y;
    }
    
    /// <summary>
    /// Json.NET matches each parameter to a JSON property by name, so the parameter order need not
    /// follow the field order. A property missing from the saved JSON arrives as its type default,
    /// so an older save that lacks a field gets null collections or false flags here.
    /// </summary>
    [JsonConstructor()]
    public HubState(int version, bool isEarlyAccess, List<Patient> currentPatients, Dictionary<string, ShopItem> currencyShopItems,
        Dictionary<string, ShopItem> shardShopItems, Dictionary<string, ShopItem> buybackShopItems, Area currentArea,
        Dictionary<string, AreaState> areaStates, string areaMapHash, bool travelEnabled, TimeState timeState,
        HubBarState barState, AlterthoughtState alterthoughtState, List<int> availableSilhouetteSpots, int scheduledTimePass,
        bool scheduledBackFromTranspoEvents,
        ReputationLevel scheduledReputationThresholdReach,
        bool isShopUp, int shopSellSortMode, float mapShipPositionX, float mapShipPositionY, bool allPatientsAreMaxTier, bool areaEventsToggledOnMap)
    {
        this.version = version;
        this.isEarlyAccess = isEarlyAccess;
        this.currentPatients = currentPatients;
        this.currencyShopItems = currencyShopItems;
        this.shardShopItems = shardShopItems;
        this.buybackShopItems = buybackShopItems;
        this.currentArea = currentArea;
        this.areaStates = areaStates;
        this.areaMapHash = areaMapHash;
        this.travelEnabled = travelEnabled;
        this.timeState = timeState;
        this.barState = barState;
        this.alterthoughtState = alterthoughtState;
        this.availableSilhouetteSpots = availableSilhouetteSpots;
        this.scheduledTimePass = scheduledTimePass;
        this.scheduledBackFromTranspoEvents = scheduledBackFromTranspoEvents;
        this.scheduledReputationThresholdReach = scheduledReputationThresholdReach;
        this.isShopUp = isShopUp;
        this.shopSellSortMode = shopSellSortMode;
        this.mapShipPositionX = mapShipPositionX;
        this.mapShipPositionY = mapShipPositionY;
        this.allPatientsAreMaxTier = allPatientsAreMaxTier;
        this.areaEventsToggledOnMap = areaEventsToggledOnMap;
    }

    /// <summary>
    /// Starting state: every collection and the time, bar and alterthought sub-states are created
    /// fresh. currentArea, areaMapHash, travelEnabled and the three scheduled fields are left
    /// unassigned and keep their type defaults.
    /// </summary>
    public HubState()
    {
        version = 0;
        isEarlyAccess = false;
        currentPatients = new List<Patient>();
        currencyShopItems = new Dictionary<string, ShopItem>();
        buybackShopItems = new Dictionary<string, ShopItem>();

        shardShopItems = new Dictionary<string, ShopItem>();
        areaStates = new Dictionary<string, AreaState>();
        timeState = new TimeState();
        alterthoughtState = new AlterthoughtState();
        availableSilhouetteSpots = new List<int>();
        barState = new HubBarState();
        isShopUp = false;
        shopSellSortMode = 0;
        mapShipPositionX = 0f;
        mapShipPositionY = 0f;
        allPatientsAreMaxTier = false;
        areaEventsToggledOnMap = false;
    }
}
