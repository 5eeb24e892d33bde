/*
 * For a RoomType, holds a probability plus two count ranges stored as Position2D pairs.
 */
using System;

[Serializable]
public struct MemoryProbability
{
    public RoomType roomType;
    public Mitevel.Basics.Position2D countRange;
    public float probability;
    public Mitevel.Basics.Position2D memoryHoldingEntityCountRange;
}
