/*
 * Two attention states, with Unaware at zero and therefore the default value.
 */
using UnityEngine;

public enum PatientAttention
{
    Unaware,
    Aware
}
