/*
 * A labelled setting whose value is stored as object, with a ValueType tag that says which kind of
 * value it holds. Clone copies it and can reset the value to that kind's zero.
 */
using System;
using Newtonsoft.Json;

[System.Serializable]
public class AffixValue
{
    public string label;
    public object value;
    public ValueType valueType;
    
    /// <summary>
    /// With resetValue set, int, float, string and bool tags get 0, 0f, "" and false. Any other tag
    /// keeps the old value. The label and tag are always kept.
    /// </summary>
    public AffixValue Clone(bool resetValue = false)
    {
        object newValue = this.value;
        if (resetValue)
        {
            switch (this.valueType)
            {
                case ValueType.intType:
                    newValue = 0;
                    break;
                case ValueType.floatType:
                    newValue = 0f;
                    break;
                case ValueType.stringType:
                    newValue = "";
                    break;
                case ValueType.boolType:
                    newValue = false;
                    break;
            }
        }
        
        return new AffixValue(this.label, newValue, this.valueType);
    }
    
    public AffixValue()
    {
        this.label = "";
        this.value = 0;
        valueType = ValueType.intType;
    }

    [Newtonsoft.Json.JsonConstructor]
    public AffixValue(string label, object value, ValueType valueType)
    {
        this.label = label;
        this.value = value;
        this.valueType = valueType;
    }
}
