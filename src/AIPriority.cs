/*
 * Orders priority levels numerically, from Highest at 0 through One to Ten, up to Lowest at 11.
 */
using Newtonsoft.Json;
using UnityEngine;

public enum AIPriority
{
    Highest = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
    Five = 5,
    Six = 6,
    Seven = 7,
    Eight = 8,
    Nine = 9,
    Ten = 10,
    Lowest = 11
}
