/*
 * Holds one glossary entry: an id, title and description keys, and a category tag.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using Mitevel.Basics;

[Serializable]
public class GlossaryData : IGameData
{
    public static string GAME_TAG_LOCKEY = "glossaryTag_game";
    public static string WORLD_TAG_LOCKEY = "glossaryTag_world";
    public static string EFFECTS_TAG_LOCKEY = "glossaryTag_effects";
    public static string STATS_TAG_LOCKEY = "glossaryTag_stats";
    
    public enum Tag
    {
        Game = 0,
        World = 1,
        Effects = 2,
        Stats = 3,
    }

    public string titleLocKey;
    public string descrLocKey;
    public Tag tag;

    #region IGameData

    public string Id {get;set;}

    #endregion
    
    /// <summary>
    /// Json.NET fills these parameters by matching their names to JSON property names, so renaming
    /// one stops that field from loading.
    /// </summary>
    [JsonConstructor()]
    public GlossaryData(string id, string titleLocKey, string descrLocKey, Tag tag)
    {
        Id = id;
        this.titleLocKey = titleLocKey;
        this.descrLocKey = descrLocKey;
        this.tag = tag;
    }

    public GlossaryData()
    {
        Id = "";
        titleLocKey = "";
        descrLocKey = "";
        tag = Tag.Game;
    }

    /// <summary>
    /// The copy gets the same four values, and its fields are strings and an enum, so editing one
    /// instance never affects the other.
    /// </summary>
    public IGameData Clone() =>
        new GlossaryData(Id, titleLocKey, descrLocKey, tag);
}
