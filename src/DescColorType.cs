/*
 * Lists colour categories for descriptions: gameplay and target roles, damage kinds, the five
 * Quality names, letter grades and a few plain colours, numbered from zero in declaration order.
 */
using UnityEngine;

public enum DescColorType
{
    Gameplay,
    Damage,
    Healing,
    Enemy,
    Ally,
    Self,
    Tile,
    Awareness,
    Debuff,
    damagePure,
    damagePain,
    damageFear,
    damageGrief,
    normal,
    uncommon,
    rare,
    epic,
    legendary,
    neutral,
    grey,
    gradeSpecial,
    gradeS,
    gradeA,
    gradeB,
    gradeC,
    gradeD,
    gradeE,
    gradeF,
    hp,
    instability,
    white,
}
