/*
 * Sub-biomes are single-bit flags with None as zero, so masks combine them.
 */
using System;

[Flags]
public enum SubBiome
{
    None = 0,
    DeadSlums = 1 << 0,
    ToxicSewers = 1 << 1,
    GhostTown = 1 << 2,
    DerangedForest = 1 << 3,
    ScorchedLandscape = 1 << 4,
    HollowRuins = 1 << 5
}
