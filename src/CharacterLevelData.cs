/*
 * Holds a character's level and XP progress and computes how much XP each level costs. AddToXp
 * adds XP, carries any surplus across as many levels as it covers and returns the count of levels
 * gained. CharacterData then calls LevelUp once for each of those levels.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;
using Mitevel.Transposition;

[Serializable]
public class CharacterLevelData
{
    public int Level { get; private set; }
    public int CurrentLevelExperience { get; private set; }
    public int XpToNextLevel { get; private set; }
    public long TotalXp { get; private set; }

    public const int HP_PER_LEVEL = 30;
    public const int DISC_PER_LEVEL = 130;

    public int CalculateXpToNextLevel(int nextLevel)
    {
        // Level 2 costs 40. Each step multiplies the cost by a rate for that band, so level 3
        // costs 50 and level 4 costs floor(62.5) = 62.
        float baseXp = 40;

        for (int i = 2; i < nextLevel; i++)
        {
            if (i <= 10)
                baseXp *= 1.25f;
            else if (i <= 50)
                baseXp *= 1.15f;
            else if (i <= 85)
                baseXp *= 1.14f;
            else
                baseXp *= 0.37f + (i / 100f);
        }
        return Mathf.FloorToInt(baseXp);
    }

    internal int AddToXp(int xp)
    {
        // At level 100 or above, the XP is discarded and nothing is stored.
        if (Level >= 100)
            return 0;

        int levelUpCount = 0;

        TotalXp += xp;
        CurrentLevelExperience += xp;
        var currentLevelToNextLevelExperience = CurrentLevelExperience - XpToNextLevel;

        // Surplus XP carries over, so one gain can cross several levels. From level 1 with 0 XP,
        // adding 100 leaves 60 after level 2's cost of 40. After level 3's cost of 50, 10 remains.
        // That is less than the 62 needed next, so the method returns 2 with 10 XP held.
        while (currentLevelToNextLevelExperience >= 0)
        {
            Level += 1;
            XpToNextLevel = CalculateXpToNextLevel(Level + 1);
            CurrentLevelExperience = currentLevelToNextLevelExperience;

            currentLevelToNextLevelExperience = CurrentLevelExperience - XpToNextLevel;
            levelUpCount++;
        }

        return levelUpCount;
    }

    internal void LevelUp(CharacterData characterData)
    {
        // Hp uses Reset ratio handling while Discipline keeps its current value. The final call
        // throws if the progression-point callback was never set.
        characterData.ApplyPassiveModifier("levelUp", new PassiveModifier("Hp", false, HP_PER_LEVEL, 0, ""), Mitevel.Attribute.RatioHandling.Reset);
        characterData.ApplyPassiveModifier("levelUp", new PassiveModifier("Discipline", false, DISC_PER_LEVEL, 0, ""), Mitevel.Attribute.RatioHandling.keepCurrentValue);
        characterData._addProgressionPointMethod();
    }

    /// <summary>
    /// TotalXp arrives as an int even though the property is a long.
    /// </summary>
    [JsonConstructor]
    public CharacterLevelData(int Level, int CurrentLevelExperience, int XpToNextLevel, int TotalXp)
    {
        this.Level = Level;
        this.CurrentLevelExperience = CurrentLevelExperience;
        this.XpToNextLevel = XpToNextLevel;
        this.TotalXp = TotalXp;
    }

    /// <summary>
    /// A new character starts at level 1 and needs 40 XP to reach level 2.
    /// </summary>
    public CharacterLevelData()
    {
        Level = 1;
        CurrentLevelExperience = 0;
        XpToNextLevel = CalculateXpToNextLevel(2);
        TotalXp = 0;
    }
}
