/*
 * Pairs an affix modifier with the integer value rolled for it; Clone deep-copies the modifier
 * through its own Clone and keeps the same chosen value.
 */
using System;
using Newtonsoft.Json;

[Serializable]
public class AffixModifierAndChosenValue
{
    public AffixModifier aMod;
    public int chosenValue;
    public bool isDummy;
    public AffixModifierAndChosenValue Clone()
    {
        return new AffixModifierAndChosenValue(aMod.Clone(), chosenValue);
    }

    [JsonConstructor]
    public AffixModifierAndChosenValue(AffixModifier aMod, int chosenValue)
    {
        this.aMod = aMod;
        this.chosenValue = chosenValue;
        this.isDummy = false;

    }
}
