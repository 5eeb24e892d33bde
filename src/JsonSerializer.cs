/*
 * Reads and writes game data as indented JSON with Newtonsoft.Json, and copies, backs up, rotates
 * and deletes those files. In the editor, writes and existence checks use
 * Assets/Resources/Data/Json/, while reads go through Resources.Load on Data/Json/, which is the
 * same folder. In a build, files live under Application.persistentDataPath. Every method except
 * GetBuildDataPath, and ReplaceFile when given a null name, first calls CheckDataPath to fill the
 * path fields.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using Newtonsoft.Json;

public class JsonSerializer
{
    private const string    editorfilePathPrefix    = "Assets/Resources/Data/Json/";
    private const string    editorResourcePathPrefix = "Data/Json/";
    private const string    DEVELOPMENT_DATA_FOLDER = "Development_data/";
    private const string    DEMO_DATA_FOLDER = "Demo_data/";
    /// <summary>
    /// Stays empty in the editor, since CheckDataPath only sets it in a build, so paths built from
    /// it are then bare file names.
    /// </summary>
    private string          buildDataPath           = "";
    private string          dataFolder              = "";

    public enum eConverterType
    {
        NONE,
        INT32,
        GENERIC_ITEM,
    }

    public void SerializeToJson(object obj, string fileName, bool doesAppend = false, bool useSpecificDataPath = false)
    {
        CheckDataPath();

        string json = JsonConvert.SerializeObject(obj
                                , Formatting.Indented
                                , new JsonSerializerSettings
                                {
                                    DefaultValueHandling = DefaultValueHandling.Include,
                                });
        // Append writes the JSON after any existing content, while Create starts a new or emptied
        // file.
        FileMode fileMode = (doesAppend == true) ? FileMode.Append : FileMode.Create;
        string pathToRead = "";

        if (Application.isEditor)
        {
            pathToRead = (useSpecificDataPath == true) ? Path.Combine(editorfilePathPrefix, dataFolder, fileName) : Path.Combine(editorfilePathPrefix, fileName);
        }
        else
        {
            pathToRead = (useSpecificDataPath == true) ? Path.Combine(buildDataPath, dataFolder, fileName) : Path.Combine(buildDataPath, fileName);
        }

        Stream stream = new FileStream(pathToRead, fileMode, FileAccess.Write);
        StreamWriter writer = new StreamWriter(stream);
        writer.Write(json);
        writer.Flush();

        // Cuts the file off at the end of what was just written, so no older bytes remain past it.
        stream.SetLength(stream.Position);
        writer.Close();
    }

    public T DeserializeFromJson<T>(string fileName, bool isRuntimeData = true)
    {
        CheckDataPath();

        try
        {
            string json = "";
            // Non-runtime data always comes from Resources, even in a build. Runtime data is read
            // from disk only outside the editor.
            if (isRuntimeData == false || Application.isEditor)
            {
                string resourcePrefix = (isRuntimeData == true) ? editorResourcePathPrefix : editorResourcePathPrefix + dataFolder;
                // Resources.Load takes paths without an extension, so the last five characters are
                // dropped: "Config.json" becomes "Config". A name shorter than five characters
                // throws and lands in the catch.
                fileName = fileName.Remove(fileName.Length - 5, 5);
                Debug.Log("Path for " + fileName + " = " + resourcePrefix  + fileName);
                // A missing asset makes Resources.Load return null, and the ToString call then
                // throws into the catch.
                json = Resources.Load(resourcePrefix + fileName).ToString();
            }
            else
            {
                string pathPrefix = (isRuntimeData == true) ? buildDataPath : buildDataPath + dataFolder;
                Stream stream = new FileStream(pathPrefix + fileName, FileMode.Open, FileAccess.Read);
                Debug.Log("Path for " + fileName + " = " + pathPrefix + fileName);
                StreamReader reader = new StreamReader(stream);
                json = reader.ReadToEnd();
                reader.Close();
            }

            return JsonConvert.DeserializeObject<T>(json, new JsonInt64Converter());
        }
        catch (System.Exception e)
        {
            if (Application.isEditor)
            {
                Debug.LogError("DESERIALIZATION ERROR - Deserialize failed at path " + 
                    ((isRuntimeData == true) ? editorResourcePathPrefix : editorResourcePathPrefix + dataFolder) 
                    + fileName + ". ERROR: " + e);
            }
            else
            {
                Debug.LogError("DESERIALIZATION ERROR FOR FILE " + fileName + " - ERROR: " + e);
            }
        }
        return default(T);
    }

    public string GenerateFullDataHash()
    {
        CheckDataPath();

        // The ToString text of every asset in the data folder and in its Initial subfolder is
        // concatenated in load order and hashed, so editing those assets normally changes the
        // returned string.
        var   allConfigs = Resources.LoadAll(editorResourcePathPrefix + dataFolder);
        object[] allIniConfigs = Resources.LoadAll(editorResourcePathPrefix + dataFolder + "Initial/");

        string hashStr = "";
        foreach (object o in allConfigs)
            hashStr += o.ToString();
        foreach (object o in allIniConfigs)
            hashStr += o.ToString();

        Hash128 hash = Hash128.Compute(hashStr);
        return hash.ToString();
    }
    
    public void CopyFileToPersistentDataPath(string[] fileNames)
    {
        CheckDataPath();

        foreach (string s in fileNames)
        {
            // Sources come from Data/Json/ without dataFolder, and each copy keeps its full name,
            // .json included, under buildDataPath.
            string fileName = s.Remove(s.Length - 5, 5);
            string json = Resources.Load(editorResourcePathPrefix + fileName).ToString();

            Stream stream = new FileStream(buildDataPath + s, FileMode.Create, FileAccess.Write);
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(json);
            writer.Flush();

            stream.SetLength(stream.Position);
            writer.Close();
        }
    }

    public bool DoesFileExist(string fileName, bool isRuntimeData = true)
    {
        CheckDataPath();

        if (Application.isEditor)
            return File.Exists((isRuntimeData == true) ? editorfilePathPrefix + fileName : editorfilePathPrefix + dataFolder + fileName);
        else
            return File.Exists(buildDataPath + fileName);
    }
    
    public void ReplaceFile(string sourceFileName, string destinationFileName)
    {
        if (sourceFileName == null || destinationFileName == null) return;

        CheckDataPath();

        string pathToRead = (Application.isEditor) ? editorfilePathPrefix : buildDataPath;
        // With a null backup name, File.Replace puts the source's content in place of the
        // destination and removes the source. The destination must already exist.
        File.Replace(pathToRead + sourceFileName, pathToRead + destinationFileName, null);
    }

    public void BackupFiles(string[] fileNames)
    {
        CheckDataPath();

        string pathToRead = (Application.isEditor) ? editorfilePathPrefix : buildDataPath;
        foreach (string fileName in fileNames)
        {
            Debug.Log("Creating a backup for file " + pathToRead + fileName);
            // Backups go to name_backup.json. An old backup is deleted first because File.Copy
            // without overwrite throws when the target exists.
            if (File.Exists(pathToRead + fileName.Replace(".json", "_backup.json")))
            {
                File.Delete(pathToRead + fileName.Replace(".json", "_backup.json"));
            }
            File.Copy(pathToRead + fileName, pathToRead + fileName.Replace(".json", "_backup.json"));
        }
    }

    public void QuickSaveFiles(string[] fileNames)
    {
        CheckDataPath();

        string pathToRead = (Application.isEditor) ? editorfilePathPrefix : buildDataPath;
        foreach (string fileName in fileNames)
        {
            Debug.Log("Creating a quicksave for file " + pathToRead + fileName);

            // Shifts quicksaves up one slot from the top. At i=3 it deletes _3 and moves _2 to _3,
            // at i=2 it moves _1 to _2, and at i=1 it moves _0 to _1. The current file then
            // becomes _0, which keeps at most four and drops the oldest. Each delete comes before
            // the move because File.Move throws on an existing target.
            for (int i = 3; i > 0; --i)
            {
                if (File.Exists(pathToRead + fileName.Replace(".json", "_quicksave_" + i + ".json")))
                {
                    File.Delete(pathToRead + fileName.Replace(".json", "_quicksave_" + i + ".json"));
                }
                if (File.Exists(pathToRead + fileName.Replace(".json", "_quicksave_" + (i-1) + ".json")))
                {
                    File.Move(pathToRead + fileName.Replace(".json", "_quicksave_" + (i - 1) + ".json")
                        , pathToRead + fileName.Replace(".json", "_quicksave_" + i + ".json"));
                }
            }
            File.Copy(pathToRead + fileName, pathToRead + fileName.Replace(".json", "_quicksave_0.json"));
        }
    }

    public void DeleteFiles(string[] fileNames)
    {
        CheckDataPath();

        string pathToRead = (Application.isEditor) ? editorfilePathPrefix : buildDataPath;
        foreach (string fileName in fileNames)
        {
            WLog.Log("Deleting file " + pathToRead + fileName, WLog.LogLevel.fundamental);
            // Missing files are still logged but skipped without error.
            if (File.Exists(pathToRead + fileName))
            {
                File.Delete(pathToRead + fileName);
            }
        }
    }

    /// <summary>
    /// Returns an empty string until another method has run CheckDataPath in a build.
    /// </summary>
    public string GetBuildDataPath()
    {
        return buildDataPath;
    }

    private void CheckDataPath()
    {
        // When empty, dataFolder ends up holding the demo folder name.
        if (string.IsNullOrEmpty(dataFolder))
        {
            //Only other option is demo data
            dataFolder = DEVELOPMENT_DATA_FOLDER;
            dataFolder = DEMO_DATA_FOLDER;
        }
        // Runs once per instance in a build, because buildDataPath is no longer empty afterwards.
        // It creates Save_0 through Save_4 and Initial; CreateDirectory does nothing for folders
        // that already exist.
        if (!Application.isEditor && string.IsNullOrEmpty(buildDataPath))
        {
            WLog.LogWarning("Checking data path", WLog.LogLevel.fundamental);
            buildDataPath = Application.persistentDataPath + "/";
            for (int i = 0; i < 5; ++i)
            {
                WLog.Log("Creating directory " + buildDataPath + "Save_" + i + "/", WLog.LogLevel.fundamental);
                Directory.CreateDirectory(buildDataPath + "Save_" + i + "/");
            }
            Directory.CreateDirectory(buildDataPath + "Initial/");
        }
    }
}
