using Newtonsoft.Json;

namespace Mitevel.Transposition
{
    /// <summary>
    /// A lasting change to one attribute from levels, gear or the mind tree: added (intValue) or
    /// multiplied (floatValue, a ratio around 1). For prefix attributes such as "Effect stacks ",
    /// appendedAttributeString completes the name.
    /// </summary>
    [System.Serializable]
    public class PassiveModifier
    {
        public string modifiedAttribute;
        public bool isMultiplier;
        public long intValue;
        public float floatValue;
        public string appendedAttributeString;

        public PassiveModifier Clone()
        {
            return new PassiveModifier(modifiedAttribute, isMultiplier, intValue, floatValue, appendedAttributeString);
        }

        [JsonConstructor]
        public PassiveModifier(string modifiedAttribute, bool isMultiplier, long intValue, float floatValue, string appendedAttributeString = "")
        {
            this.modifiedAttribute = modifiedAttribute;
            this.isMultiplier = isMultiplier;
            this.intValue = intValue;
            this.floatValue = floatValue;
            this.appendedAttributeString = appendedAttributeString;
        }
    }
}
