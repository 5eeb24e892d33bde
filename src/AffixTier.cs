/*
 * Describes the value ranges an affix can roll from a given minimum tier; Clone copies the range
 * entries into a new list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
[Serializable]
public class AffixTier
{
    public Tier minTier;
    public List<Range> valueRanges;

    public AffixTier Clone() 
    {
        List<Range> rangeClone = new List<Range>();

        // A null valueRanges gives the clone an empty list, not null.
        if(valueRanges != null)
        {
            foreach (Range range in valueRanges) 
            {
                rangeClone.Add(range);
            }
        }
        return new AffixTier(minTier, rangeClone); 
    }

    [JsonConstructor]
    public AffixTier(Tier minTier, List<Range> valueRanges) 
    { 
        this.minTier = minTier;
        this.valueRanges = valueRanges;
    }

    public AffixTier() 
    { 
        minTier = Tier.T0;
        valueRanges = new List<Range>();
    }
}
