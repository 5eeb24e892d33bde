/*
 * Records a skill simulation's per-entity outcome in two parallel dictionaries, worst and best.
 * Every mutator applies the same change to both, creating an empty EffectsSimulationResult for an
 * entity on first use. GetOrCreateEID in the extension class provides that lazy creation.
 * GetAffectedEntities returns the union of both keys.
 */
using System.Collections.Generic;

public class SkillSimulationResult
{
	/// <summary>
	/// Both dictionaries are written identically by the methods of this class; direct writes from
	/// outside can make them differ.
	/// </summary>
	public Dictionary<EntityID, EffectsSimulationResult> WorstResult = new Dictionary<EntityID, EffectsSimulationResult>();
	public Dictionary<EntityID, EffectsSimulationResult> BestResult = new Dictionary<EntityID, EffectsSimulationResult>();
	public int SkillApCost;

	public void ApplyEffect(EntityID eid, string effect, long value1 = 0, long value2 = 0)
	{
		if (!WorstResult.ContainsKey(eid))
		{
			WorstResult.Add(eid, new EffectsSimulationResult());
		}

		// The same effect and values go to the worst and best entries alike.
		WorstResult[eid].ApplyEffect(effect, value1, value2);

		if (!BestResult.ContainsKey(eid))
		{
			BestResult.Add(eid, new EffectsSimulationResult());
		}

		BestResult[eid].ApplyEffect(effect, value1, value2);
	}

	public void RemoveEffect(EntityID eid, string effect)
	{
		if (!WorstResult.ContainsKey(eid))
		{
			WorstResult.Add(eid, new EffectsSimulationResult());
		}

		WorstResult[eid].RemoveEffect(effect);

		if (!BestResult.ContainsKey(eid))
		{
			BestResult.Add(eid, new EffectsSimulationResult());
		}

		BestResult[eid].RemoveEffect(effect);
	}

	public void SetReflected(EntityID eid, bool hasReflected)
	{
		WorstResult.GetOrCreateEID(eid).hasReflected = hasReflected;
		BestResult.GetOrCreateEID(eid).hasReflected = hasReflected;
	}

	public void InterruptSkill(EntityID eid)
	{
		WorstResult.GetOrCreateEID(eid).isInterrupted = true;
		BestResult.GetOrCreateEID(eid).isInterrupted = true;
	}

	public void ResistEffect(EntityID eid, string resistedEffect)
	{
		// The Contains check keeps each resisted effect listed once per entity; repeated calls add
		// nothing.
		if (!WorstResult.GetOrCreateEID(eid).ResistedEffect.Contains(resistedEffect))
		{
			WorstResult.GetOrCreateEID(eid).ResistedEffect.Add(resistedEffect);
		}
		if (!BestResult.GetOrCreateEID(eid).ResistedEffect.Contains(resistedEffect))
		{
			BestResult.GetOrCreateEID(eid).ResistedEffect.Add(resistedEffect);
		}
	}

	public override string ToString()
	{
		string res = "";
		res += "Worst result:\n";
		foreach (KeyValuePair<EntityID, EffectsSimulationResult> kvp in WorstResult)
		{
			res += "Simulation for EID " + kvp.Key.ToString() + ":\n";
			res += kvp.Value.ToString() + "\n";
		}
		res += "Best result:\n";
		foreach (KeyValuePair<EntityID, EffectsSimulationResult> kvp in BestResult)
		{
			res += "Simulation for EID " + kvp.Key.ToString() + ":\n";
			res += kvp.Value.ToString() + "\n";
		}
		return res;
	}

	/// <summary>
	/// Worst-result keys come first in dictionary order, then any best-only keys, with no
	/// duplicates.
	/// </summary>
	public List<EntityID> GetAffectedEntities()
	{
		List<EntityID> l = new List<EntityID>();
		foreach (KeyValuePair<EntityID, EffectsSimulationResult> kvp in WorstResult)
		{
			l.Add(kvp.Key);
		}

		foreach (KeyValuePair<EntityID, EffectsSimulationResult> kvp in BestResult)
		{
			if (!l.Contains(kvp.Key))
			{
				l.Add(kvp.Key);
			}
		}
		return l;
	}

	public void SetOppressTickThisTurn(EntityID eid, int value)
	{
		WorstResult.GetOrCreateEID(eid).OppressTicksThisTurn = value;
		BestResult.GetOrCreateEID(eid).OppressTicksThisTurn = value;
	}

	public int GetOppressTickThisTurn(EntityID eid)
	{
		// Reads only the worst result, and adds an empty entry for an unknown entity, so calling
		// it changes GetAffectedEntities.
		return WorstResult.GetOrCreateEID(eid).OppressTicksThisTurn;
	}
}

public static class SkillSimulationResultExt
{
	/// <summary>
	/// Inserts a new EffectsSimulationResult when the key is absent, then returns the stored
	/// instance so callers can mutate it in place.
	/// </summary>
	public static EffectsSimulationResult GetOrCreateEID(this Dictionary<EntityID, EffectsSimulationResult> dict, EntityID eid)
	{
		if (!dict.ContainsKey(eid))
		{
			dict.Add(eid, new EffectsSimulationResult());
		}
		return dict[eid];
	}
}
