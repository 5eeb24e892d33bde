/*
 * Holds the casting rules for one skill as three lists of condition buckets (self, target and
 * global), along with a priority and a weight. Each Add method creates its list on first use and
 * passes it to AddConditionInternal. That method files the condition under the first bucket of the
 * requested type, creating the bucket if none exists. Clone rebuilds every list bucket by bucket
 * into a deep copy, while the JSON constructor stores whatever lists it receives.
 */
using System;
using System.Collections.Generic;
using Mitevel.Transposition;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.DialogueSystem;
using static ConditionBucket;
using Newtonsoft.Json;

[Serializable]
public class AISkillCastingConditions
{
    public List<ConditionBucket> selfConditions;
    public List<ConditionBucket> targetConditions;
    public List<ConditionBucket> globalConditions;
    public AIPriority skillPriority;
    public int priorityWeight;

    public void AddSelfCondition(ConditionBucket.eBucketType type, Condition condition)
    {
        if(selfConditions == null)
        {
            selfConditions = new List<ConditionBucket>();
        }
        AddConditionInternal(selfConditions, type, condition);
    }

    public void AddTargetCondition(ConditionBucket.eBucketType type, Condition condition)
    {
        if(targetConditions == null)
        {
            targetConditions = new List<ConditionBucket>();
        }
        AddConditionInternal(targetConditions, type, condition);
    }

    public void AddGlobalCondition(ConditionBucket.eBucketType type, Condition condition)
    {
        if (globalConditions == null)
        {
            globalConditions = new List<ConditionBucket>();
        }
        AddConditionInternal(globalConditions, type, condition);
    }

    private void AddConditionInternal(List<ConditionBucket> conditionBuckets, ConditionBucket.eBucketType type, Condition condition)
    {
        // Find returns the first bucket whose type matches, so a new condition always joins that
        // bucket. For example, adding two OR conditions to an empty list gives one OR bucket with
        // two entries.
        ConditionBucket bucket = conditionBuckets.Find(x => x.bucketType == type);
        if (bucket == null)
        {
            bucket = new ConditionBucket(type, new List<Condition>());
            conditionBuckets.Add(bucket);
        }
        // Duplicates are not filtered, so adding the same condition twice stores it twice in the
        // same bucket.
        bucket.conditions.Add(condition);
    }

    /// <summary>
    /// Precondition: all three lists must be non-null, because each is enumerated directly. The
    /// parameterless constructor ensures this, but the JSON constructor passes through whatever it
    /// is given.
    /// </summary>
    public AISkillCastingConditions Clone()
    {
        List<ConditionBucket> selfConditions = new List<ConditionBucket>();

        foreach (var selfCondition in this.selfConditions)
        {
            selfConditions.Add(selfCondition.Clone());
        }

        List<ConditionBucket> targetConditions = new List<ConditionBucket>();

        foreach (var targetCondition in this.targetConditions)
        {
            targetConditions.Add(targetCondition.Clone());
        }

        List<ConditionBucket> globalConditions = new List<ConditionBucket>();

        foreach (var globalCondition in this.globalConditions)
        {
            globalConditions.Add(globalCondition.Clone());
        }

        // The priority enum and the weight are value types, so passing them on gives the copy its
        // own values.
        return new AISkillCastingConditions(selfConditions, targetConditions, globalConditions, this.skillPriority, this.priorityWeight);
    }

    /// <summary>
    /// Defaults are three empty lists, priority Two and weight 1.
    /// </summary>
    public AISkillCastingConditions()
    {
        this.selfConditions = new List<ConditionBucket>();
        this.targetConditions = new List<ConditionBucket>();
        this.globalConditions = new List<ConditionBucket>();
        this.skillPriority = AIPriority.Two;
        this.priorityWeight = 1;
    }

    /// <summary>
    /// The lists are kept by reference rather than copied, so the caller's lists and this object
    /// share the same buckets.
    /// </summary>
    [JsonConstructor]
    public AISkillCastingConditions(List<ConditionBucket> selfConditions, List<ConditionBucket> targetConditions, List<ConditionBucket> globalConditions, AIPriority skillPriority, int priorityWeight)
    {
        this.selfConditions = selfConditions;
        this.targetConditions = targetConditions;
        this.globalConditions = globalConditions;
        this.skillPriority = skillPriority;
        this.priorityWeight = priorityWeight;
    }
}
