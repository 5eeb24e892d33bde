/*
 * Editor helpers for the glossary data file. One adds a stats entry for each character attribute
 * missing from the glossary database; the other appends database keys that are absent from the
 * saved key list. Both save the database back to file.
 */
using System.Linq;
using UnityEditor;
using UnityEngine;
using Mitevel.Patterns;

public class GlossaryDebugFill : MonoBehaviour
{
    private void OnEnable()
    {
    }

    private void FillGlossaryAttributes()
    {
        GameState gameData = FindObjectOfType<GameState>();
        GameDataSaveManager gameDataManager = FindObjectOfType<GameDataSaveManager>();
        Database<GlossaryData> glossaryDatabase = gameDataManager.GetDataFromFile<GlossaryData>();
        foreach(string attrName in gameData.characterState.characterData.EntityAttributes.Keys.ToList())
        {
            // Spaces are stripped to build keys, so an attribute "Move Speed" yields
            // "stat_MoveSpeed". Existing keys are skipped, so repeat runs add nothing twice.
            string attrNameFormatted = attrName.Replace(" ", "");
            string keyAppendix = "stat_" + attrNameFormatted;
            if(!glossaryDatabase.database.ContainsKey(keyAppendix))
            {
                string nameLoc = "attrInfoLabel_" + attrNameFormatted;
                string descLoc = "statDesc_" + attrNameFormatted;
                // A loc key is stored only if its lookup returns non-empty text; otherwise the
                // field is set to an empty string.
                GlossaryData data = new(keyAppendix,
                    string.IsNullOrEmpty(LocUtility.Instance.GetLocStringText(nameLoc)) ? "" : nameLoc,
                    string.IsNullOrEmpty(LocUtility.Instance.GetLocStringText(descLoc)) ? "" : descLoc,
                    GlossaryData.Tag.Stats);
                glossaryDatabase.database.Add(keyAppendix, data);
                Debug.LogWarning($"Added entry {keyAppendix}");
            }
        }
        gameDataManager.SaveDataToFile(glossaryDatabase);
    }
    private void AddGlossaryIds()
    {
        GameDataSaveManager gameDataManager = FindObjectOfType<GameDataSaveManager>();
        Database<GlossaryData> glossaryDatabase = gameDataManager.GetDataFromFile<GlossaryData>();
        string[] savedKeys = glossaryDatabase.DatabaseKeys.value;

        foreach(string databaseKey in glossaryDatabase.database.Keys)
        {
            // Existing saved keys keep their order; missing ones are added at the end.
            if(!savedKeys.Contains(databaseKey))
            {
                savedKeys = savedKeys.Append(databaseKey).ToArray();
            }
        }
        glossaryDatabase.DatabaseKeys.value = savedKeys;
        gameDataManager.SaveDataToFile(glossaryDatabase);
    }
}
