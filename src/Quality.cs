/*
 * Quality levels numbered upward from NORMAL at 0 to LEGENDARY at 4.
 */
using UnityEngine;

public enum Quality
{
    NORMAL,
    UNCOMMON,
    RARE,
    EPIC,
    LEGENDARY
}
