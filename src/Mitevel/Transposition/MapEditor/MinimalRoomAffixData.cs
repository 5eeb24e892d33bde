/*
 * Serializable affix reference made of an id and a Tier; defaults are an empty id and Tier.T0,
 * Newtonsoft.Json uses the two-argument constructor, and Clone copies both fields into a new
 * instance.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

namespace Mitevel.Transposition.MapEditor
{


    [Serializable]
    public class MinimalRoomAffixData
    {
        public string id;
        public Tier tier;

        public MinimalRoomAffixData()
        {
            this.id = "";
            this.tier = Tier.T0;
        }

        [JsonConstructor]
        public MinimalRoomAffixData(string id, Tier tier)
        {
            this.id = id;
            this.tier = tier;
        }

        public MinimalRoomAffixData Clone()
        {
            return new MinimalRoomAffixData(this.id, this.tier);
        }
    }
}
