/*
 * Holds one serializable reward entry: item type, id, quantity range, weight and drop flags. Clone
 * and the full constructor copy all nine fields, while the parameterless constructor fills in
 * defaults.
 */
using System;
using Mitevel;
using Mitevel.Basics;

[Serializable]
public class EntityRewardData
{
	public GenericItem.eItemType type;
	public string id;
	public int guaranteedQuality;
	public Position2D quantityRange;
	public bool isUnique;
	public float weight;
	public int minEnhance;
	public bool repeatable;
	public bool guaranteedDrop;
	public EntityRewardData Clone()
	{
		return new EntityRewardData(
			type, id, guaranteedQuality, quantityRange, isUnique, weight, minEnhance, repeatable, guaranteedDrop);
	}
	/// <summary>
	/// Assigns each argument to the field of the same name, with no range or null checks.
	/// </summary>
	public EntityRewardData(
		GenericItem.eItemType type,
		string id,
		int guaranteedQuality, 
		Position2D quantityRange, 
		bool isUnique, 
		float weight,
		int minEnhance,
		bool repeatable,
		bool guaranteedDrop)
	{
		this.type = type;
		this.id = id;
		this.guaranteedQuality = guaranteedQuality;
		this.quantityRange = quantityRange;
		this.isUnique = isUnique;
		this.weight = weight;
		this.minEnhance = minEnhance;
		this.repeatable = repeatable;
		this.guaranteedDrop = guaranteedDrop;
	}
	/// <summary>
	/// Gives an empty id, a zero quantity range and a weight of 1, with guaranteedQuality at -1
	/// rather than 0.
	/// </summary>
	public EntityRewardData()
	{
		this.type = GenericItem.eItemType.synapse;
		this.id = "";
		this.guaranteedQuality = -1;
		this.quantityRange = new Position2D(0, 0);
		this.isUnique = false;
		this.weight = 1;
		this.minEnhance = 0;
		this.repeatable = false;
		this.guaranteedDrop = false;
	}
}
