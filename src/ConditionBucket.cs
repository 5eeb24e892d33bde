/*
 * Groups conditions under one logical mode (AND, OR or NOT) and deep-copies them by cloning each
 * condition into a new list. The default constructor makes an empty AND bucket, while the JSON
 * constructor keeps the list reference it is given.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Transposition;

[Serializable]
public class ConditionBucket
{
    public enum eBucketType
    {
        AND,
        OR,
        NOT
    }

    public eBucketType bucketType;
    public List<Condition> conditions;

    /// <summary>
    /// Precondition: conditions must be non-null, because it is enumerated without a check; a null
    /// entry inside the list would also fail on Clone.
    /// </summary>
    public ConditionBucket Clone()
    {
        List<Condition> conditions = new List<Condition>();

        foreach (var condition in this.conditions)
        {
            conditions.Add(condition.Clone());
        }

        return new ConditionBucket(this.bucketType, conditions);
    }

    public ConditionBucket()
    {
        this.bucketType = eBucketType.AND;
        this.conditions = new List<Condition>();
    }

    [JsonConstructor]
    public ConditionBucket(eBucketType bucketType, List<Condition> conditions)
    {
        this.bucketType = bucketType;
        this.conditions = conditions;
    }
}
