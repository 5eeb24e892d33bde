/*
 * Serializable count of remaining days, set by the JSON constructor or zero by default.
 */
using Newtonsoft.Json;
using UnityEngine;

[System.Serializable]
public class CurrentAreaEventState
{
    public int remainingDays;

    [JsonConstructor]
    public CurrentAreaEventState(int remainingDays)
    {
        this.remainingDays = remainingDays;
    }

    public CurrentAreaEventState()
    {
        remainingDays = 0;
    }
}
