/*
 * Describes an area of effect as a boolean grid with a center cell, in two forms: AreaOfEffectData
 * holds the raw serialized fields, and AreaOfEffect is built from it, turning centerX and centerY
 * into a Position2D and deriving IsAoe from the grid size. Both types offer Clone, which copies
 * the grid array so that changing a clone's cells leaves the source untouched.
 */
using System;
using Psyche.WareMan.GameData;
using UnityEngine;
using Mitevel.Basics;

[Serializable]
public class AreaOfEffect
{
	
    public string Id { get; private set; }
    
	public bool[,] AOEMatrix { get; private set; }
	public Position2D Center { get; private set; }
	public bool IsAoe { get; private set;}
	public int LongestAxis { get; private set; }

	public AreaOfEffect Clone()
	{
		// Create a deep copy of the AOEMatrix
		bool[,] clonedMatrix = (bool[,])AOEMatrix.Clone();

		// Create a copy of Center
		Position2D clonedCenter = new Position2D(Center.x, Center.y);

		// Create a new AreaOfEffect object with the cloned values
		return new AreaOfEffect((string)Id.Clone(), clonedMatrix, clonedCenter, IsAoe, LongestAxis);
	}
	
	public AreaOfEffect(string Id, bool[,] AOEMatrix, Position2D Center, bool IsAoe, int LongestAxis)
	{
		this.Id = Id;
		this.AOEMatrix = AOEMatrix;
		this.Center = Center;
		this.IsAoe = IsAoe;
		this.LongestAxis = LongestAxis;
	}
	
	/// <summary>
	/// Id is set to empty and LongestAxis stays at its default of zero. IsAoe is true whenever
	/// either dimension exceeds one, so a 1x1 grid gives false and a 3x1 grid gives true.
	/// </summary>
	public AreaOfEffect(bool[,] AOEMatrix, Position2D Center)
	{
		this.Id = "";
		this.AOEMatrix = AOEMatrix;
		this.Center = Center;
		this.IsAoe = (AOEMatrix.GetLength(0) > 1) || (AOEMatrix.GetLength(1) > 1);
	}

	public AreaOfEffect(AreaOfEffectData aoeData)
	{
		this.Id = aoeData.Id;
		this.AOEMatrix = aoeData.aoeMatrix;
		this.Center = new Position2D(aoeData.centerX, aoeData.centerY);
		this.IsAoe = (AOEMatrix.GetLength(0) > 1) || (AOEMatrix.GetLength(1) > 1);
		this.LongestAxis = aoeData.longestAxis;
	}

}

[Serializable]
public class AreaOfEffectData: IGameData
{
	public string Id{ get; set; }
	public bool[,] aoeMatrix;
	public int centerX;
	public int centerY;
	public int longestAxis;
	
	public IGameData Clone()
	{
		// Create a deep copy of the AOEMatrix
		bool[,] clonedMatrix = (bool[,])aoeMatrix.Clone();

		// Create a new AreaOfEffectData object with the cloned values
		return new AreaOfEffectData((string)Id.Clone(), clonedMatrix, centerX, centerY, longestAxis);
	}

	[Newtonsoft.Json.JsonConstructor]
	public AreaOfEffectData(string Id, bool[,] aoeMatrix, int centerX, int centerY, int longestAxis)
	{
		this.Id = Id;
		this.aoeMatrix = aoeMatrix;
		this.centerX = centerX;
		this.centerY = centerY;
		this.longestAxis = longestAxis;
	}

	
	/// <summary>
	/// The default is a single true cell centered at 0,0. AreaOfEffect turns this into a non-AoE
	/// shape because both dimensions are one.
	/// </summary>
	public AreaOfEffectData()
	{
		this.Id = "";
		this.aoeMatrix = new bool[,] { { true } };
		this.centerX = 0;
		this.centerY = 0;
		this.longestAxis = 0;
	}
	

} 
