// Stand-in for the game's Steamworks.NET manager (SteamManager, a global MonoBehaviour) and the Steam client behind it: a sign-in and platform service that reports itself
// initialized with the local user (by an obfuscated account name), the machine's country and language, and keeps the achievements unlocked in memory. It owns no licence check.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    static readonly HashSet<string> unlockedAchievements = new HashSet<string>();

    static SteamManager()
    {
        EngineLoop.Cleared += unlockedAchievements.Clear;
    }

    public bool Initialized => true;

    // Stand-in only: the achievements unlocked so far.
    public static IReadOnlyCollection<string> UnlockedAchievements => unlockedAchievements;

    public static void UnlockAchievement(string achievementId)
    {
        if (!string.IsNullOrEmpty(achievementId))
            unlockedAchievements.Add(achievementId);
    }

    // A stable, non-reversible name for the local user: the first 16 hex digits of the SHA-256 of the account name.
    public string GetObfuscatedAccountName()
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName));
        return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    // The machine's two-letter country code, as Steam's IP country ("US" when the region is not known).
    public string GetPlayerCountryCode()
    {
        try
        {
            string region = new RegionInfo(CultureInfo.CurrentCulture.Name).TwoLetterISORegionName;
            return region.Length == 2 && region != "IV" ? region : "US";
        }
        catch (ArgumentException)
        {
            return "US";
        }
    }

    // The machine's language, in Steam's form ("english", "french"...; "english" when not known).
    public string GetPlayerSteamUILanguage()
    {
        CultureInfo culture = CultureInfo.CurrentUICulture;
        while (!culture.Parent.Equals(CultureInfo.InvariantCulture) && !culture.Equals(CultureInfo.InvariantCulture))
            culture = culture.Parent;
        return culture.Equals(CultureInfo.InvariantCulture) ? "english" : culture.EnglishName.ToLowerInvariant();
    }
}
