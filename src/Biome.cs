/*
 * Biome values are single bits that can be combined; the struct pairs SubBiome flags with a list
 * of environment data.
 */
using System;

[Flags]
public enum Biome
{
    DesolateNightmares = 1 << 0,
    TwistedDream = 1 << 1,
}

[System.Serializable]
public struct BiomeEnvironmentDataPerSubBiome
{
    public SubBiome subBiomes;
    public System.Collections.Generic.List<BiomeEnvironmentData> environmentData;
}
