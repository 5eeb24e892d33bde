/*
 * Factions are single-bit flags, so one mask can hold several; none is zero, the empty mask.
 */
using System;

[Flags]
public enum Faction
{
    none = 0,
    other = 1 << 0,
    scavengers = 1 << 1,
    faceless = 1 << 2,
    remnants = 1 << 3,
    mushrooms = 1 << 4,
    chimaera = 1 << 5,
    constructs = 1 << 6,
    corruption = 1 << 7,
    Conclave = 1 << 8
}
