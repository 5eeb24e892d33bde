/*
 * Describes one attribute for loading through Json.NET: the JsonConstructor fills every field by
 * parameter name, and the label properties build text keys from Id each time they are read instead
 * of being stored.
 */
using System;
using Mitevel;
using Newtonsoft.Json;

public class AttributeInfo : IGameData
{
    public string Id { get; set; }
    /// <summary>
    /// The key is a fixed prefix plus Id with spaces removed, so Id "Move Speed" gives
    /// "attrInfoLabel_MoveSpeed"; JsonIgnore keeps it out of the JSON, and a null Id makes the
    /// getter throw.
    /// </summary>
    [JsonIgnore] public string label { get { return "attrInfoLabel_" + Id.Replace(" ", ""); } }
    [JsonIgnore] public string gearMenuLabel { get { return "attrInfoGearMenuLabel_" + Id.Replace(" ", ""); } }
    public DescColorType labelColorType;
    public Mitevel.Attribute.ValueType attributeValueType;
    public ValueDisplayPrefix valueDisplayPrefix;
    public ValueDisplayRule valueDisplayRule;
    public AttributeType attributeType;
    public bool displaysOnGearMenu;
    public bool hiddenAtDefaultvalue;
    public bool transfersToSummons;
    public bool transfersToImpulses;

    public enum AttributeType
    {
        offense,
        defense,
        misc,
        summons,

    }

    public enum ValueDisplayPrefix
    {
        none,
        plus,
        minus
    }

    public enum ValueDisplayRule
    {
        wholeValue,
        minus100,
        minusFrom100,
        divide100
    }

    [JsonConstructor]
    public AttributeInfo(string Id, DescColorType labelColorType, Mitevel.Attribute.ValueType attributeValueType, ValueDisplayPrefix valueDisplayPrefix, ValueDisplayRule valueDisplayRule, AttributeType attributeType, bool displaysOnGearMenu, bool hiddenAtDefaultvalue, bool transfersToSummons, bool transfersToImpulses)
    {
        this.Id = Id;
        this.labelColorType = labelColorType;
        this.attributeValueType = attributeValueType;
        this.valueDisplayPrefix = valueDisplayPrefix;
        this.valueDisplayRule = valueDisplayRule;
        this.attributeType = attributeType;
        this.displaysOnGearMenu = displaysOnGearMenu;
        this.hiddenAtDefaultvalue = hiddenAtDefaultvalue;
        this.transfersToSummons = transfersToSummons;
        this.transfersToImpulses = transfersToImpulses;
    }

    public AttributeInfo() { }

    /// <summary>
    /// Returns this same instance rather than a copy, so a change made through the result also
    /// changes the original.
    /// </summary>
    public IGameData Clone()
    {
        return this;
    }
}
