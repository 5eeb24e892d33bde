/*
 * Lists shake event kinds, numbered from apparitionSpawn at 0 through patientAttentionAware at 9.
 */
using UnityEngine;

public enum ShakeEvent
{
    apparitionSpawn,
    apparitionDespawn,
    playerDown,
    playerRes,
    bossDead,
    roomCompletion,
    instability,
    storytelling_weak,
    dialogue_weak,
    patientAttentionAware
}
