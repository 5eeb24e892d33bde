using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Scriptable objects/Transpo Reward SO")]
public class TranspositionRewardSO : ScriptableObject
{
    public List<RoomCompletionPulse> rewardRoomCompletionPulses;
    public List<RoomCompletionPulse> supportRoomCompletionPulses;
    public float pulseCardXOffset;
    /// <summary>
    /// Private, non-serialized caches built on request and kept for the lifetime of this
    /// asset instance; the reward cache is rebuilt when a different tier is requested.
    /// </summary>
    private Dictionary<int, float> _rewardPulseProbabilities;
    private Tier _rewardPulseTier;
    private Dictionary<int, float> _supportPulseProbabilities;
    /// <summary>
    /// Keys are indices into rewardRoomCompletionPulses and values are their probabilityFactor
    /// weights. Only pulses whose minTier is at or below tier are included. The cache is rebuilt
    /// whenever the requested tier differs from the one it was built for.
    /// </summary>
    public Dictionary<int, float> GetRewardPulseProbabilityDict(Tier tier)
    {
        if (_rewardPulseProbabilities == null || _rewardPulseTier != tier)
        {
            _rewardPulseProbabilities = new Dictionary<int, float>();
            _rewardPulseTier = tier;

            for (int i = 0; i < rewardRoomCompletionPulses.Count; i++)
            {
                var roomCompletionPulse = rewardRoomCompletionPulses[i];

                if (tier >= roomCompletionPulse.minTier)
                {
                    _rewardPulseProbabilities.Add(i, roomCompletionPulse.probabilityFactor);
                }
            }
        }
        
        return _rewardPulseProbabilities;
    }
    /// <summary>
    /// Every support pulse is included, keyed by its list index.
    /// </summary>
    public Dictionary<int, float> GetSupportPulseProbabilityDict()
    {
        if (_supportPulseProbabilities == null)
        {
            _supportPulseProbabilities = new Dictionary<int, float>();

            for (int i = 0; i < supportRoomCompletionPulses.Count; i++)
            {
                _supportPulseProbabilities.Add(i, supportRoomCompletionPulses[i].probabilityFactor);
            }
        }

        return _supportPulseProbabilities;
    }
}
