/*
 * Keeps an ordered list of stack values for one effect and a running sum of them in
 * CurrentTotalValue. Each method that changes the list calls RecalculateTotalValue afterwards, so
 * the total matches the list. Edits made through the list returned by GetStackValues skip that
 * step and leave the total stale until the next change. Clone copies the list, so the copy can
 * change on its own.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Utility;

public class EffectStacks
{
    private List<long> _stackValues;
    public long CurrentTotalValue { get; private set; }

    public List<long> GetStackValues()
    {
        return _stackValues;
    }

    public int GetStackCount()
    {
        // Reports 0 before the first AddStack, while the list is still null.
        return _stackValues?.Count ?? 0;
    }

    public void AddStack(long value)
    {
        _stackValues ??= new List<long>();
        _stackValues.Add(value);
        RecalculateTotalValue();
    }

    public void RemoveStack(int value)
    {
        // Removes only the first entry equal to value; a value that is not present leaves the list
        // as it is.
        _stackValues.Remove(value);
        RecalculateTotalValue();
    }

    public void RemoveLastXStacks(int count)
    {
        // count must not exceed the number of stacks, or RemoveRange throws.
        _stackValues.RemoveRange(_stackValues.Count - count, count);
        RecalculateTotalValue();
    }

    public void RemoveFirstXStacks(int count)
    {
        _stackValues.RemoveRange(0, count);
        RecalculateTotalValue();
    }

    public void ReplaceStack(long newValue, IntEffectAttribute.CalculationMethod calculationMethod)
    {
        switch (calculationMethod)
        {
            case IntEffectAttribute.CalculationMethod.HIGHEST_VALUE:
                int smallestNumberInd = Utility.GetSmallestNumberIndex(_stackValues);
                if (_stackValues[smallestNumberInd] < newValue)
                {
                    _stackValues[smallestNumberInd] = newValue;
                }
                break;
            case IntEffectAttribute.CalculationMethod.LOWEST_VALUE:
                int highestNumberInd = Utility.GetHighestNumberIndex(_stackValues);
                if (_stackValues[highestNumberInd] > newValue)
                {
                    _stackValues[highestNumberInd] = newValue;
                }
                break;
            default:
                // Any other calculation method overwrites the newest stack, so the list must hold
                // at least one entry.
                _stackValues[_stackValues.Count - 1] = newValue;
                break;
        }
        RecalculateTotalValue();
    }

    private void RecalculateTotalValue()
    {
        CurrentTotalValue = 0;
        foreach (long num in _stackValues)
        {
            CurrentTotalValue += num;
        }
    }

    public EffectStacks Clone()
    {
        return new EffectStacks
        {
            _stackValues = this._stackValues?.ToList(),
            CurrentTotalValue = this.CurrentTotalValue
        };
    }
}
