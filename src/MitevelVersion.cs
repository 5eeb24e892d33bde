using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public class MitevelVersion
{
  /// <summary>
  /// Static and not serialized, so it is not part of the saved or loaded version data.
  /// </summary>
  public static int RELEASE_VERSION = 874;
  public string dataVersion = "";
  /// <summary>
  ///  version below which resetsave is forced.
  /// </summary>
  public int forceResetSaveUnder = 0;
  /// <summary>
  ///  specific build number
  /// </summary>
  public int buildNumber = 0;
  /// <summary>
  /// in case we wish to mark a game compatible from a certain version onwards
  /// </summary>
  public int minimumCompatibleVersion = 0;
  /// <summary>
  /// in case we wish to force a reset of patients because their configuration changed
  /// </summary>
  public int forceResetPatientsUnder = 0;
  /// <summary>
  /// in case we wish to force a reset of the area because its configuration changed
  /// </summary>
  public int forceResetAreaUnder = 0;
  /// <summary>
  /// in case we wish to force all skills to be shuffled/reforged to avoid synapse invalidity
  /// </summary>
  public int forceSkillReforgeUnder = 0;
  /// <summary>
  /// in case we wish to force a reset of the settings because they are no longer valid
  /// </summary>
  public int forceResetSettingsUnder = 0;
  /// <summary>
  /// Builds for which the game is not compatible
  /// </summary>
  public List<int> excludedVersions = new List<int>();

  /// <summary>
  /// Newtonsoft matches constructor parameters to JSON properties by name, so renaming a parameter
  /// drops that value on load.
  /// </summary>
  [JsonConstructor()]
  public MitevelVersion(string dataVersion, int forceResetSaveUnder, int buildNumber, int minimumCompatibleVersion,
      int forceResetPatientsUnder, int forceResetAreaUnder, int forceSkillReforgeUnder, int forceResetSettingsUnder,
      List<int> excludedVersions)
  {
    this.dataVersion = dataVersion;
    this.forceResetSaveUnder = forceResetSaveUnder;
    this.buildNumber = buildNumber;
    this.minimumCompatibleVersion = minimumCompatibleVersion;
    this.forceResetPatientsUnder = forceResetPatientsUnder;
    this.forceResetAreaUnder = forceResetAreaUnder;
    this.forceSkillReforgeUnder = forceSkillReforgeUnder;
    this.forceResetSettingsUnder = forceResetSettingsUnder;
    this.excludedVersions = excludedVersions;
  }

  /// <summary>
  /// Defaults used when no version file exists: every threshold is 0, so nothing is forced or
  /// excluded.
  /// </summary>
  public MitevelVersion()
  {
    dataVersion = "0";
    forceResetSaveUnder = 0;
    buildNumber = 0;
    minimumCompatibleVersion = 0;
    forceResetPatientsUnder = 0;
    forceResetAreaUnder = 0;
    forceSkillReforgeUnder = 0;
    forceResetSettingsUnder = 0;
    excludedVersions = new List<int>();
  }

  public void OverrideVersionNumber(JsonSerializer serializer)
  {
  }

  /// <summary>
  /// In the editor this always reports a match, so data-hash mismatches only show up in builds.
  /// </summary>
  public bool CheckVersionIdentity(MitevelVersion newVersion)
  {
    if (Application.isEditor)
      return true;

    return newVersion.dataVersion == this.dataVersion;
  }

  /// <summary>
  /// The build number comes from the previous Version.json plus one; if that file is absent or
  /// unreadable, the build number keeps its current value, and the failure is only logged.
  /// </summary>
  public void GenerateVersionNumber(JsonSerializer serializer)
  {
    // The hash is set before the build number is read, so a read failure still leaves a fresh
    // dataVersion.
    this.dataVersion = serializer.GenerateFullDataHash();

    // get buildnumber
    try
    {
      MitevelVersion oldVersion = serializer.DeserializeFromJson<MitevelVersion>("Version.json", false);

      if (oldVersion != null)
        this.buildNumber = oldVersion.buildNumber + 1;
    }
    catch (System.Exception e)
    {
      WLog.LogWarning(e.ToString(), WLog.LogLevel.fundamental);
    }
  }
}
