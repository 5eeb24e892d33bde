/*
 * Tracks a true/false effect state together with the names of its sources. Value turns true when
 * any source is added and false once the last source is removed, so the flag follows whether any
 * source remains.
 */
using System.Collections.Generic;
using System.Linq;
using Mitevel.Basics;
using UnityEngine;

public class BoolEffectAttribute: IEffectAttribute
{
   public bool Value { get; private set; }
   public List<string> Sources { get; private set; }

   public BoolEffectAttribute()
   {
      Value = false;
      Sources = new List<string>();
   }

   public bool HasValue()
   {
      return Value;
   }
   
   public void AddSource(string sourceName)
   {
      if (!Value)
         Value = true;

      if (!Sources.Contains(sourceName))
         Sources.Add(sourceName);
   }
   public void RemoveSource(string sourceName)
   {
      if(Sources.Contains(sourceName))
         Sources.Remove(sourceName);
      
      if(Sources.Count == 0)
         Value = false;
   }

   /// <summary>
   /// ToList gives the clone its own list, so adding or removing sources on the clone leaves this
   /// instance unchanged.
   /// </summary>
   public IEffectAttribute Clone()
   {
      return new BoolEffectAttribute()
      {
         Value = Value,
         Sources = Sources.ToList()
      };
   }
}
