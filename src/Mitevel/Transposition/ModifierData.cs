namespace Mitevel.Transposition
{
    /// <summary>
    /// A modifier as effect data stores it: the attribute it changes and its value, a whole
    /// number, a decimal ratio or a text (such as a tile effect id).
    /// </summary>
    public class ModifierData
    {
        public string modifiedAttribute;
        public object value;

        public ModifierData Clone()
        {
            return new ModifierData(modifiedAttribute, value);
        }

        public ModifierData(string modifiedAttribute, object value)
        {
            this.modifiedAttribute = modifiedAttribute;
            this.value = value;
        }

        public ModifierData()
        {
            modifiedAttribute = "";
            value = 0L;
        }
    }
}
