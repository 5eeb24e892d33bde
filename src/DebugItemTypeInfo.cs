/*
 * Serializable record pairing an item type with its item ids and two compatibility flags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class DebugItemTypeInfo
{
    public GenericItem.eItemType itemType;
    [HideInInspector]
    public List<string> itemIds;
    public bool isQualityCompatible;
    public bool isTierCompatible;
}
