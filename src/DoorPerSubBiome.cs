/*
 * Pairs a set of SubBiome flags with a door entity id and a door tile id.
 */
using System;

[Serializable]
public struct DoorPerSubBiome
{
    public SubBiome subBiomes;
    public string doorEntityId;
    public string doorTileId;
}
