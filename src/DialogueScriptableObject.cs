/*
 * Keeps dialogue speaker portraits and sprite fade timings, and adds an editor context-menu
 * command that writes the dialogue database to a CSV file. GetSpeakerSprite looks a speaker up by
 * id and returns one of its poses. When the speaker or pose is missing, it logs a warning and
 * returns null. The export loads the database from JSON, builds one row per dialogue line and one
 * per speaker, then writes the whole text at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Mitevel.Transposition;

[CreateAssetMenu(menuName = "Scriptable objects/Dialogue SO")]
public class DialogueScriptableObject : ScriptableObject
{
	public List<DialogueSpeakerData> speakerData;

	public float spriteFadeInDur;
	public float spriteFadeInXOffset;
	public float spriteFadeOutDur;

	public Sprite GetSpeakerSprite(string id, int index = 0)
	{
		DialogueSpeakerData data = speakerData.Find(x => x.id == id);
		if (data == null)
		{
			WLog.LogWarning("Couldn't find speaker data for id " + id, WLog.LogLevel.fundamental);
			return null;
		}
		if (data.poses == null || data.poses.Count <= index)
		{
			WLog.LogWarning("Couldn't find pose " + index + " for speaker " + id, WLog.LogLevel.fundamental);
			return null;
		}
		return data.poses[index];
	}

	[ContextMenu("Export to CSV")]
	public void ExportDialoguesToCsv()
	{
		JsonSerializer serializer = new JsonSerializer();
		Database<Dialogue> database = serializer.DeserializeFromJson<Database<Dialogue>>("Dialogue_database.json", false);

		Debug.Log("ExportSkillsToCsv");
		string csvString = "Key,Id,English(en)\n";

		List<string> allSpeakers = new List<string>();
		foreach (string key in database.DatabaseKeys.value)
		{
			Dialogue tempData = (Dialogue)database.GetData(key).Clone();

			for (int i = 0; i < tempData.dialogueLines.Count; i++)
			{
				// Keys are dialogue_<key>_<line index>; newlines become a literal \n so each entry
				// stays on one CSV row. Quotes inside text are doubled.
				csvString += "dialogue_" + key + "_" + i + ",0,\"" + tempData.dialogueLines[i].enhancedText.text.Replace("\n", "\\n").Replace("\"", "\"\"") + "\"\n";

				// A speaker gets its row on the first named line it appears in. Lines flagged
				// unknownSpeaker never add one, and the speaker's id serves as its text.
				if (tempData.dialogueLines[i].unknownSpeaker == false && !allSpeakers.Contains(tempData.dialogueLines[i].speaker.Id))
				{
					csvString += "dialogueSpeaker_" + tempData.dialogueLines[i].speaker.Id + ",0,\"" + tempData.dialogueLines[i].speaker.Id.Replace("\n", "\\n") + "\"\n";
					allSpeakers.Add(tempData.dialogueLines[i].speaker.Id);
				}
			}
		}

		// FileMode.Create replaces any existing export file.
		StreamWriter writer = new StreamWriter(new FileStream("Assets/Resources/Data/DialogueExport.csv", FileMode.Create, FileAccess.Write));
		writer.Write(csvString);
		writer.Close();

		Debug.Log("ExportSfxToCsv finished");
	}
}

[Serializable]
public class DialogueSpeakerData
{
	public string id;
	public string name;
	public List<Sprite> poses;
	public Vector2 position;
	public float scaleMult;
}
