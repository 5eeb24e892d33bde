/*
 * Pairs a Tier with the id of a merchant entity.
 */
using System;
using UnityEngine;

[Serializable]
public struct MerchantPerTier
{
    public Tier tier;
    public string entityId;
}
