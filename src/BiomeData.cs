/*
 * Holds per-biome configuration and turns its serialized lists into lookups for level content.
 * Sub-biome getters scan a per-sub-biome list and fall back to the biome-wide default when no
 * usable entry matches. Weight getters build maps from each even tier to id-to-rollWeight tables
 * on first call, because Unity does not serialize dictionaries. Id getters build id-to-data maps
 * in the same lazy way. Caches are reused once built, so later edits to the source lists go
 * unseen, except on the destructible path, which rebuilds when a sub-biome table comes back empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Collections;

[Serializable]
public class BiomeData
{
	public Biome biome;
	public SubBiome compatibleSubBiomes;
	public Tier minTier;

	/// <summary>
	/// The attribute lets data stored under the name biomeEnvironmentData load into this field.
	/// </summary>
	[UnityEngine.Serialization.FormerlySerializedAs("biomeEnvironmentData")]
	public BiomeEnvironmentData defaultBiomeEnvironmentData;

	public List<BiomeEnvironmentDataPerSubBiome> environmentDataPerSubBiomes;

	public Sprite patientUiBanner;

	public string defaultDoorEntityId;
	public string defaultDoorTileId;

	public string defaultChestEntityId;

	public List<DoorPerSubBiome> doorPerSubBiomes;

	public List<InteractiblesPerSubBiome> interactiblesPerSubBiome;

	public List<InteractibleData> destructibles;
	public List<InteractibleData> explosives;
	public List<InteractibleData> interactibles;
	public List<InteractibleData> badThoughts;

	public List<InteractibleData> memories;
	public List<MerchantPerTier> merchantEntities;
	public List<MemoryProbability> memoryProbabilities;

	private Dictionary<Tier, Dictionary<string, float>> _destructiblesDict = null;
	private Dictionary<Tier, Dictionary<string, float>> _explosivesDict = null;
	private Dictionary<Tier, Dictionary<string, float>> _interactiblesDict = null;
	private Dictionary<Tier, Dictionary<string, float>> _badThoughtDict = null;
	private Dictionary<Tier, Dictionary<string, float>> _memoriesDict = null;
	private Dictionary<Tier, string> _merchantEntitiesDict = null;
	private Dictionary<RoomType, MemoryProbability> _memoryProbabilitiesDict = null;

	private Dictionary<string, InteractibleData> _interactibleDataDict = null;
	private Dictionary<string, InteractibleData> _memoryDataDict = null;

	public BiomeEnvironmentData GetSubBiomeOrDefaultEnvironmentData(SubBiome subBiome)
	{
		// HasFlag keeps entries whose flags include every bit of subBiome, so an entry flagged A|B
		// matches a query of A but not A|C. Only the first match is used, and one of its
		// environment data entries is picked through GetRandom.
		List<BiomeEnvironmentDataPerSubBiome> data = environmentDataPerSubBiomes
			.Where(data => data.subBiomes.HasFlag(subBiome))?.ToList();
		if (data != null && data.Count > 0 && data[0].environmentData != null)
		{
			return data[0].environmentData.GetRandom();
		}
		return defaultBiomeEnvironmentData;
	}

	public string GetSubBiomeDoorEntityId(SubBiome subBiome)
	{
		// This test matches when the entry shares any bit with subBiome, so A|B also matches A|C.
		// A first match with an empty door id still falls back to the default.
		List<DoorPerSubBiome> data = doorPerSubBiomes
			.Where(doors => (doors.subBiomes & subBiome) != 0)?.ToList();
		if (data != null && data.Count > 0 && !string.IsNullOrEmpty(data[0].doorEntityId))
		{
			return data[0].doorEntityId;
		}
		return defaultDoorEntityId;
	}

	public Sprite GetSubBiomeTransposerLogSprite(SubBiome subBiome)
	{
		// Each matching entry contributes the sprite of its first environment data entry, so every
		// matched entry needs at least one. The first sprite wins; with no match the default
		// environment's sprite is returned.
		List<Sprite> data = environmentDataPerSubBiomes
			.Where(envData => (envData.subBiomes & subBiome) != 0)
			.Select(envData => envData.environmentData[0].transposerLogBackground)
			.ToList();
		if (!data.NullOrEmpty())
		{
			return data[0];
		}
		return defaultBiomeEnvironmentData.transposerLogBackground;
	}

	public string GetSubBiomeDoorTileId(SubBiome subBiome)
	{
		// HasFlag requires all of subBiome's bits, while the entity id lookup above accepts any
		// overlap, so the two can settle on different entries for the same query.
		List<DoorPerSubBiome> data = doorPerSubBiomes
			.Where(doors => doors.subBiomes.HasFlag(subBiome))?.ToList();
		if (data != null && data.Count > 0 && !string.IsNullOrEmpty(data[0].doorTileId))
		{
			return data[0].doorTileId;
		}
		return defaultDoorTileId;
	}

	public Dictionary<string, float> GetDestructibleWeights(Tier tier, SubBiome subBiome)
	{
		if (_destructiblesDict == null)
		{
			PopulateInteractibleDicts();
		}

		List<InteractiblesPerSubBiome> data = interactiblesPerSubBiome
						.Where(data => data.subBiomes.HasFlag(subBiome))?.ToList();
		if (!data.NullOrEmpty())
		{
			//Don't want to say that this SHOULD be filled only at the start if the dict is populated in PopulateInteractibleDicts (and unity doesn't serialize public dicts)
			if (data.Where(data => data.destructiblesDict.NullOrEmpty()).ToList()
				?.Count > 0)
			{
				PopulateInteractibleDicts();
			}
			// The int overload of Random.Range excludes its upper bound, so one matching entry is
			// picked uniformly. tier must be one of the even values 0 to 10, or the indexer throws
			// KeyNotFoundException.
			return data[UnityEngine.Random.Range(0, data.Count)].destructiblesDict[tier];
		}
		return _destructiblesDict[tier];
	}

	/// <summary>
	/// Like the other weight getters, this returns the cached table for tier, which holds every
	/// entry whose minTier is at or below it.
	/// </summary>
	public Dictionary<string, float> GetExplosiveWeights(Tier tier)
	{
		if (_explosivesDict == null)
		{
			PopulateInteractibleDicts();
		}
		return _explosivesDict[tier];
	}

	public Dictionary<string, float> GetInteractibleWeights(Tier tier)
	{
		if (_interactiblesDict == null)
		{
			PopulateInteractibleDicts();
		}
		return _interactiblesDict[tier];
	}
	
	public Dictionary<string, float> GetBadThoughtWeights(Tier tier)
	{
		if (_badThoughtDict == null)
		{
			PopulateInteractibleDicts();
		}
		return _badThoughtDict[tier];
	}

	public InteractibleData GetInteractibleData(string id)
	{
		if (_interactibleDataDict == null)
		{
			PopulateInteractibleDataDict();
		}
		// Unknown ids yield a fresh default InteractibleData instead of throwing, unlike
		// GetMemoryData, whose indexer throws KeyNotFoundException.
		if (_interactibleDataDict.ContainsKey(id) == false)
		{
			return new InteractibleData();
		}
		return _interactibleDataDict[id];
	}

	public Dictionary<string, float> GetMemoryWeights(Tier tier)
	{
		if (_memoriesDict == null)
		{
			PopulateInteractibleDicts();
		}
		return _memoriesDict[tier];
	}

	public InteractibleData GetMemoryData(string id)
	{
		if (_memoryDataDict == null)
		{
			PopulateMemoryDataDict();
		}
		return _memoryDataDict[id];
	}

	/// <summary>
	/// The first MerchantPerTier listed for a tier wins; a tier with no entry throws
	/// KeyNotFoundException.
	/// </summary>
	public string GetMerchantEntity(Tier tier)
	{
		if (_merchantEntitiesDict == null)
		{
			PopulateMerchantDict();
		}
		return _merchantEntitiesDict[tier];
	}

	/// <summary>
	/// Only the first MemoryProbability per room type is kept; a missing room type throws.
	/// </summary>
	public MemoryProbability GetMemoryProbability(RoomType roomType)
	{
		if (_memoryProbabilitiesDict == null)
		{
			PopulateMemoryProbabilityDict();
		}
		return _memoryProbabilitiesDict[roomType];
	}

	private void PopulateInteractibleDicts()
	{
		_destructiblesDict = new Dictionary<Tier, Dictionary<string, float>>();
		_explosivesDict = new Dictionary<Tier, Dictionary<string, float>>();
		_interactiblesDict = new Dictionary<Tier, Dictionary<string, float>>();
		_badThoughtDict = new Dictionary<Tier, Dictionary<string, float>>();
		_memoriesDict = new Dictionary<Tier, Dictionary<string, float>>();

		//Biome data
		for (int i = 0; i <= 10; i += 2)
		{
			// The loop casts 0, 2, 4, 6, 8 and 10 to Tier, so six tiers are built. Tables are
			// cumulative: an entry with minTier 4 appears in tiers 4, 6, 8 and 10. The nested
			// ContainsKey checks always pass because the maps were just recreated.
			Tier tier = (Tier)i;
			if (_destructiblesDict.ContainsKey(tier) == false)
			{
				// ToDictionary throws ArgumentException on a repeated id, so ids must be unique
				// within each of the five lists.
				Dictionary<string, float> dict = destructibles.Where(x => x.minTier <= tier)
							.ToDictionary(data => data.id, data => data.rollWeight);
				_destructiblesDict.Add(tier, dict);
				if (_explosivesDict.ContainsKey(tier) == false)
				{
					Dictionary<string, float> dict2 = explosives.Where(x => x.minTier <= tier)
						.ToDictionary(data => data.id, data => data.rollWeight);
					_explosivesDict.Add(tier, dict2);
					if (_interactiblesDict.ContainsKey(tier) == false)
					{
						Dictionary<string, float> dict3 = interactibles.Where(x => x.minTier <= tier)
							.ToDictionary(data => data.id, data => data.rollWeight);
						_interactiblesDict.Add(tier, dict3);
						if (_badThoughtDict.ContainsKey(tier) == false)
						{
							Dictionary<string, float> dict4 = badThoughts.Where(x => x.minTier <= tier)
								.ToDictionary(data => data.id, data => data.rollWeight);
							_badThoughtDict.Add(tier, dict4);
							if (_memoriesDict.ContainsKey(tier) == false)
							{
								Dictionary<string, float> dict5 = memories.Where(x => x.minTier <= tier)
									.ToDictionary(data => data.id, data => data.rollWeight);
								_memoriesDict.Add(tier, dict5);
							}
						}
					}
				}
			}
		}

		//Biome area variation data
		for (int i = 0; i < interactiblesPerSubBiome.Count; i++)
		{
			InteractiblesPerSubBiome data = interactiblesPerSubBiome[i];
			// Each sub-biome entry gets a new per-tier map built from its own destructibles by the
			// same cumulative minTier rule, replacing any table it held.
			data.destructiblesDict = new Dictionary<Tier, Dictionary<string, float>>();
			for (int tierInt = 0; tierInt <= 10; tierInt += 2)
			{
				Tier tier = (Tier)tierInt;
				if (data.destructiblesDict.ContainsKey(tier) == false)
				{
					Dictionary<string, float> dict = data.destructibles.Where(x => x.minTier <= tier)
							.ToDictionary(data => data.id, data => data.rollWeight);
					data.destructiblesDict.Add(tier, dict);
				}
			}
			//I don't know why this is necessary, but it is!
			interactiblesPerSubBiome[i] = data;
		}
	}

	private void PopulateMerchantDict()
	{
		_merchantEntitiesDict = new Dictionary<Tier, string>();
		foreach(MerchantPerTier merchantPerTier in merchantEntities)
		{
			if (_merchantEntitiesDict.ContainsKey(merchantPerTier.tier) == false)
			{
				_merchantEntitiesDict.Add(merchantPerTier.tier, merchantPerTier.entityId);
			}
		}
	}

	private void PopulateMemoryProbabilityDict()
	{
		_memoryProbabilitiesDict = new Dictionary<RoomType, MemoryProbability>();
		foreach (MemoryProbability prob in memoryProbabilities)
		{
			if (_memoryProbabilitiesDict.ContainsKey(prob.roomType) == false)
			{
				_memoryProbabilitiesDict.Add(prob.roomType, prob);
			}
		}
	}

	private void PopulateInteractibleDataDict()
	{
		_interactibleDataDict = new Dictionary<string, InteractibleData>();
		// Lists are merged in the order interactibles, destructibles, explosives, badThoughts, and
		// the first list holding an id keeps it. Memories stay out of this map and have their own.
		foreach (InteractibleData data in interactibles)
		{
			if (_interactibleDataDict.ContainsKey(data.id) == false)
			{
				_interactibleDataDict.Add(data.id, data);
			}
		}
		foreach (InteractibleData data in destructibles)
		{
			if (_interactibleDataDict.ContainsKey(data.id) == false)
			{
				_interactibleDataDict.Add(data.id, data);
			}
		}
		foreach (InteractibleData data in explosives)
		{
			if (_interactibleDataDict.ContainsKey(data.id) == false)
			{
				_interactibleDataDict.Add(data.id, data);
			}
		}
		foreach (InteractibleData data in badThoughts)
		{
			if (_interactibleDataDict.ContainsKey(data.id) == false)
			{
				_interactibleDataDict.Add(data.id, data);
			}
		}
	}

	private void PopulateMemoryDataDict()
	{
		_memoryDataDict = new Dictionary<string, InteractibleData>();
		foreach (InteractibleData data in memories)
		{
			if (_memoryDataDict.ContainsKey(data.id) == false)
			{
				_memoryDataDict.Add(data.id, data);
			}
		}
	}
}
