/*
 * Pairs an event name with its properties, both held as plain strings.
 */
using UnityEngine;

public struct AnalyticsEvent
{
    public string eventName;
    public string eventProperties;
}
