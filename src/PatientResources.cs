/*
 * Loads patient silhouette and portrait sprites from Unity Resources into six static dictionaries
 * keyed by sprite name, with male, female and special sets. The static constructor fills them the
 * first time the class is used, portraits before silhouettes, so callers can read any dictionary
 * without a setup call. GetRawGraphicId strips the leading group part from a graphic id.
 */
using System.Collections.Generic;
using UnityEngine;

public static class PatientResources
{
    /// <summary>
    /// Names for the three sprite groups that the dictionary pairs below are split into.
    /// </summary>
    public const string MALE_PREFIX = "Male";
    public const string FEMALE_PREFIX = "Female";
    public const string SPECIAL_PREFIX = "Special";

    /// <summary>
    /// Keyed by the sprite asset name; filled only by the static constructor.
    /// </summary>
    public static Dictionary<string, Sprite> maleSilhouettes;
    public static Dictionary<string, Sprite> femaleSilhouettes;
    public static Dictionary<string, Sprite> specialSilhouettes;

    public static Dictionary<string, Sprite> malePortraits;
    public static Dictionary<string, Sprite> femalePortraits;
    public static Dictionary<string, Sprite> specialPortraits;

    /// <summary>
    /// Each LoadAll returns every Sprite in that Resources subfolder. Dictionary.Add throws if two
    /// sprites in one folder share a name, and that exception would abort the static constructor.
    /// </summary>
    private static void InitializePatientSilhouetteResources()
    {
        string silhouettePath = "Sprites/Patient silhouettes/";

        maleSilhouettes = new Dictionary<string, Sprite>();
        Sprite[] boyPortraitSprites = Resources.LoadAll<Sprite>(silhouettePath + "male_silhouettes");
        foreach (Sprite portrait in boyPortraitSprites)
        {
            maleSilhouettes.Add(portrait.name, portrait);
        }

        femaleSilhouettes = new Dictionary<string, Sprite>();
        Sprite[] girlPortraitSprites = Resources.LoadAll<Sprite>(silhouettePath + "female_silhouettes");
        foreach (Sprite portrait in girlPortraitSprites)
        {
            femaleSilhouettes.Add(portrait.name, portrait);
        }

        specialSilhouettes = new Dictionary<string, Sprite>();
        Sprite[] specialPortraitSprites = Resources.LoadAll<Sprite>(silhouettePath + "special_silhouettes");
        foreach (Sprite portrait in specialPortraitSprites)
        {
            specialSilhouettes.Add(portrait.name, portrait);
        }

    }
    
    /// <summary>
    /// Uses the same loading scheme as the silhouettes, but reads the portrait subfolders under a
    /// separate root.
    /// </summary>
    private static void InitializePatientPortraitResources()
    {
        string portraitPath = "Sprites/Patient portraits/";

        malePortraits = new Dictionary<string, Sprite>();
        Sprite[] boyPortraitSprites = Resources.LoadAll<Sprite>(portraitPath + "male_portraits");
        foreach (Sprite portrait in boyPortraitSprites)
        {
            malePortraits.Add(portrait.name, portrait);
        }

        femalePortraits = new Dictionary<string, Sprite>();
        Sprite[] girlPortraitSprites = Resources.LoadAll<Sprite>(portraitPath + "female_portraits");
        foreach (Sprite portrait in girlPortraitSprites)
        {
            femalePortraits.Add(portrait.name, portrait);
        }

        specialPortraits = new Dictionary<string, Sprite>();
        Sprite[] specialPortraitSprites = Resources.LoadAll<Sprite>(portraitPath + "special_portraits");
        foreach (Sprite portrait in specialPortraitSprites)
        {
            specialPortraits.Add(portrait.name, portrait);
        }
    }

    /// <summary>
    /// Returns the text after the first slash, so "Male/abc" gives "abc". An id with no slash is
    /// logged as an error and returned unchanged.
    /// </summary>
    private static string GetRawGraphicId(string id)
    {
        if (id.Contains("/"))
        {
            return id.Substring(id.IndexOf("/") + 1);
        }
        else
        {
            WLog.LogError("Error: graphic id " + id + " doesn't have a / character", WLog.LogLevel.fundamental);
            return id;
        }
    }

    static PatientResources()
    {
        WLog.LogWarning("Building patient resources", WLog.LogLevel.fundamental);
        InitializePatientPortraitResources();
        InitializePatientSilhouetteResources();
    }
}
