/*
 * Trigger conditions are bit flags, so interaction and death can be combined.
 */
using System;
using UnityEngine;

using Newtonsoft.Json;

[Flags]
public enum InteractionTriggerConditions
{
    interaction = 1 << 0,
    death = 1 << 1
}
