/*
 * Serializable threshold that pairs an insight value with its rewards; Clone copies each reward,
 * so edits to the copy leave the source untouched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class InsightThreshold
{
    public int insightThreshold;
    public List<InsightThresholdReward> rewards;

    public InsightThreshold Clone()
    {
        // A null source list clones to a new empty list rather than null.
        List<InsightThresholdReward> rewards = new List<InsightThresholdReward>();

        if (this.rewards != null)
        {
            foreach (var reward in this.rewards)
            {
                rewards.Add(reward.Clone());
            }
        }

        return new InsightThreshold(insightThreshold, rewards);
    }

    public InsightThreshold(int insightThreshold, List<InsightThresholdReward> rewards)
    {
        this.insightThreshold = insightThreshold;
        this.rewards = rewards;
    }

    public InsightThreshold()
    {
        insightThreshold = 1;
        rewards = new List<InsightThresholdReward>();
    }
}
