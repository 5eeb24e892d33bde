using System.Collections.Generic;
using System.Linq;
using Mitevel.Basics;
using UnityEngine;

/// <summary>
/// A numeric state built from named sources, each holding stacks. Value is recalculated from them
/// with the given method.
/// </summary>
public class IntEffectAttribute: IEffectAttribute
{
   public long Value { get; set; }
   public Dictionary<string,EffectStacks> Sources { get; private set; }

   public enum CalculationMethod { HIGHEST_VALUE, LOWEST_VALUE, ADD }

   public IntEffectAttribute()
   {
      Value = 0;
      Sources = new Dictionary<string,EffectStacks>();
   }

   public IntEffectAttribute(int initialValue)
   {
      Value = initialValue;
      Sources = new Dictionary<string,EffectStacks>();
   }

   public bool HasValue()
   {
      return Value != 0;
   }
   
   public void AddSource(string sourceName, long value, CalculationMethod calculationMethod, int stackLimit)
   {
      // effects of the same name stack rather than replace each other
      if (!Sources.ContainsKey(sourceName))
      {
         var stacks = new EffectStacks();
         stacks.AddStack(value);
         Sources.Add(sourceName, stacks);
      }
      else
      {
         var stackedEffect = Sources[sourceName];
         // At the stack limit the count stays fixed and the value is merged into the last stack by
         // the calculation method.
         if (stackedEffect.GetStackCount() >= stackLimit)
         {
            // if the stack limit is reached, the value of the current instant replaces the value of the most recent stack
            stackedEffect.ReplaceStack(value, calculationMethod);
         }
         else
         {
            stackedEffect.AddStack(value);
         }
         
         // replace the collection's current value with the new value containing it's updated stacks
         Sources[sourceName] = stackedEffect;
      }
      
      // The method passed in decides how the sources combine, so every caller on one attribute
      // should pass the same method.
      RecalculateValue(calculationMethod);
   }
   
   /// <summary>
   /// Removes all stacks of an int effect source with a given name from this state attribute and recalculates it's value
   /// </summary>
   /// <param name="sourceName">the method name of the <see cref="EffectParameterWrapper"/> requesting this change</param>
   /// <param name="calculationMethod"> the <see cref="CalculationMethod"/> to apply</param>
   public void RemoveSource(string sourceName, CalculationMethod calculationMethod)
   {
      if (Sources.ContainsKey(sourceName))
         Sources.Remove(sourceName);

      RecalculateValue(calculationMethod);
   }

   /// <summary>
   /// Removes a given number of stacks of an int effect source with a given name from this state attribute and recalculates it's value
   /// </summary>
   /// <param name="sourceName">the method name of the <see cref="EffectParameterWrapper"/> requesting this change</param>
   /// <param name="count">count of stacks to remove</param>
   /// <param name="calculationMethod"> the <see cref="CalculationMethod"/> to apply</param>
   public void RemoveSourceStacks(string sourceName, int count, CalculationMethod calculationMethod)
   {
      if (Sources.ContainsKey(sourceName))
      {
         var stackedEffect = Sources[sourceName];
         // Asking for as many stacks as exist, or more, removes the whole source.
         if (count >= stackedEffect.GetStackCount())
            RemoveSource(sourceName, calculationMethod);
         else 
            stackedEffect.RemoveLastXStacks(count);
      }

      RecalculateValue(calculationMethod);
   }

   /// <summary>
   /// Clears all sources of this attribute and resets it's value to 0
   /// </summary>
   public void ClearSources()
   {
      Sources.Clear();
      // With no sources HIGHEST_VALUE yields 0, so the method used here does not matter.
      RecalculateValue(CalculationMethod.HIGHEST_VALUE);
   }

   
   /// <summary>
   /// Recalculates the value of this <see cref="IntEffectAttribute"/> based on the current contents of its <see cref="Sources"/> dictionary
   /// </summary>
   /// <param name="calculationMethod"> the <see cref="CalculationMethod"/> to apply</param>
   private void RecalculateValue(CalculationMethod calculationMethod)
   {
      switch (calculationMethod)
      {
         case CalculationMethod.HIGHEST_VALUE:
            // Starts at 0, so sources with only negative totals give 0.
            long highestValue = 0;
            foreach (var source in Sources.Values)
            {
               if (source.CurrentTotalValue > highestValue)
                  highestValue = source.CurrentTotalValue;
            }

            Value = highestValue;
            break;

         case CalculationMethod.LOWEST_VALUE:
            // With no sources Value is 0.
            long lowestValue = long.MaxValue;
            foreach (var source in Sources.Values)
            {
               if (source.CurrentTotalValue < lowestValue)
                  lowestValue = source.CurrentTotalValue;
            }

            Value = Sources.Count == 0 ? 0 : lowestValue;
            break;

         case CalculationMethod.ADD:
            Value = 0;
            foreach (var source in Sources.Values)
            {
               Value += source.CurrentTotalValue;
            }

            break;
      }
   }

   /// <summary>
   /// Returns the total value of a given source name. 0 if not present
   /// </summary>
   /// <param name="tag">the key of the source to return the value from</param>
   /// <returns>the value of a given source as int</returns>
   public long GetSourceValue(string tag)
   {
      if (Sources.ContainsKey(tag))
         return Sources[tag].CurrentTotalValue;
      else return 0;
   }

   /// <summary>
   /// returns the number of stacks a given source effect
   /// </summary>
   /// <param name="tag">the key of the source to return the stacks from</param>
   /// <returns>the value of a given source stacks as int</returns>
   public int GetSourceStackCount(string tag)
   {
      if (Sources.ContainsKey(tag))
         return Sources[tag].GetStackCount();
      else return 0;
   }

   /// <summary>
   /// Returns the total number of stacks in all sources
   /// </summary>
   public int GetAllStackCount()
   {
      if (Sources == null)
         return 0;
      
      int count = 0;
      foreach (var source in Sources.Values)
      {
         count += source.GetStackCount();
      }

      return count;
   }

   public IEffectAttribute Clone()
   {
      return new IntEffectAttribute()
      {
         Value = Value,
         Sources = Sources.ToDictionary(x => x.Key, x => x.Value.Clone())
      };
   }
}
