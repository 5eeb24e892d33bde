/*
 * Stores categorized sound entries and resolves them by category and id. On the first lookup in a
 * category, its list is turned into a dictionary keyed by id, where the first entry wins for
 * duplicate ids. That dictionary is cached, and unknown ids fall back to the DEFAULT entry. GetSFX
 * dispatches on SFXType to the category getters. Two editor helpers add placeholder effect entries
 * derived from VFX ids and export the lists to CSV.
 */
using System.Collections.Generic;
using System.IO;
using FMODUnity;
using UnityEngine;
using UnityEngine.Audio;

[CreateAssetMenu(menuName = "Scriptable objects/SFX SO")]
public class SFXScriptableObject : ScriptableObject
{
    /// <summary>
    /// Each list that is looked up should contain an entry with this id; otherwise a miss throws
    /// KeyNotFoundException. CSV export skips these rows.
    /// </summary>
    public const string DEFAULT = "Default";
    public float generalVolumeMultiplier;
    public AudioMixerGroup sfxMixerGroup;
    public VFXScriptableObject vfxSo;

    public List<SoundData> music;
    /// <summary>
    /// Each cache is built once from its list. Entries added to or removed from the list after the
    /// first lookup are not seen until the cache is null again.
    /// </summary>
    private Dictionary<string, SoundData> _musicDict;

    public List<SoundData> ambient;
    private Dictionary<string, SoundData> _ambientDict;

    public List<SoundData> transpositionSoundEffects;
    private Dictionary<string, SoundData> _transpositionSoundEffectsDict;

    public List<SoundData> effectSoundEffects;
    private Dictionary<string, SoundData> _effectDict;

    public List<SoundData> effectTickSoundEffects;
    private Dictionary<string, SoundData> _effectTickDict;

    public List<SoundData> menuSoundEffects;
    private Dictionary<string, SoundData> _menuSoundEffectsDict;

    public List<SoundData> entityAnimSoundEffects;
    private Dictionary<string, SoundData> _entityAnimSoundEffectsDict;

    public List<SoundData> entitySoundEffects;
    private Dictionary<string, SoundData> _entitySoundEffectsDict;

    public List<SoundData> skillSoundEffects;
    private Dictionary<string, SoundData> _skillSoundEffectsDict;

    public List<SoundData> storytellingSoundEffects;
    private Dictionary<string, SoundData> _storytellingSoundEffectsDict;

    public List<AudioMixerSnapshotData> snapshotData;
    private Dictionary<string, AudioMixerSnapshotData> _snapshotDataDict;

    public float eirisFootstepsDelay = 0.1f;
    public float movementLoopFadeIn = 0.1f;
    public float movementLoopFadeOut = 0.1f;
    public Vector2 bossAmbientCooldownRange = new Vector2(40, 200);
    // Methods
    private SoundData GetMusicSFX(string methodName)
    {
        // The same pattern holds for every category getter below. Example: a missing id "x"
        // returns the entry with id DEFAULT, and a null id makes ContainsKey throw.
        if (_musicDict == null)
        {
            _musicDict = PopulateSFXDict(music);
        }

        if(!_musicDict.ContainsKey(methodName))
        {
            return _musicDict[DEFAULT];
        }

        return _musicDict[methodName];
    }

    private SoundData GetAmbientSFX(string methodName)
    {
        if (_ambientDict == null)
        {
            _ambientDict = PopulateSFXDict(ambient);
        }

        if(!_ambientDict.ContainsKey(methodName))
        {
            return _ambientDict[DEFAULT];
        }

        return _ambientDict[methodName];
    }

    private SoundData GetTranspositionSFX(string methodName)
    {
        if (_transpositionSoundEffectsDict == null)
        {
            _transpositionSoundEffectsDict = PopulateSFXDict(transpositionSoundEffects);
        }

        if(!_transpositionSoundEffectsDict.ContainsKey(methodName))
        {
            return _transpositionSoundEffectsDict[DEFAULT];
        }

        return _transpositionSoundEffectsDict[methodName];
    }

    private SoundData GetEffectSFX(string methodName)
    {
        if (_effectDict == null)
        {
            _effectDict = PopulateSFXDict(effectSoundEffects);
        }

        if(!_effectDict.ContainsKey(methodName))
        {
            return _effectDict[DEFAULT];
        }

        return _effectDict[methodName];
    }

    private SoundData GetEffectTickSFX(string methodName)
    {
        if (_effectTickDict == null)
        {
            _effectTickDict = PopulateSFXDict(effectTickSoundEffects);
        }

        if (!_effectTickDict.ContainsKey(methodName))
        {
            return _effectTickDict[DEFAULT];
        }

        return _effectTickDict[methodName];
    }

    private SoundData GetMenuSFX(string methodName)
    {
        if(_menuSoundEffectsDict == null)
        {
            _menuSoundEffectsDict = PopulateSFXDict(menuSoundEffects);
        }

        if(!_menuSoundEffectsDict.ContainsKey(methodName))
        {
            return _menuSoundEffectsDict[DEFAULT];
        }

        return _menuSoundEffectsDict[methodName];
    }

    private SoundData GetEntityAnimSFX(string id)
    {
        if(_entityAnimSoundEffectsDict == null)
        {
            _entityAnimSoundEffectsDict = PopulateSFXDict(entityAnimSoundEffects);
        }

        if(!_entityAnimSoundEffectsDict.ContainsKey(id))
        {
            return _entityAnimSoundEffectsDict[DEFAULT];
        }

        return _entityAnimSoundEffectsDict[id];
    }

    private SoundData GetEntitySFX(string methodName)
    {
        if (_entitySoundEffectsDict == null)
        {
            _entitySoundEffectsDict = PopulateSFXDict(entitySoundEffects);
        }

        if (!_entitySoundEffectsDict.ContainsKey(methodName))
        {
            return _entitySoundEffectsDict[DEFAULT];
        }

        return _entitySoundEffectsDict[methodName];
    }

    private SoundData GetSkillSFX(string methodName)
    {
        if(_skillSoundEffectsDict == null)
        {
            _skillSoundEffectsDict = PopulateSFXDict(skillSoundEffects);
        }

        if(!_skillSoundEffectsDict.ContainsKey(methodName))
        {
            return _skillSoundEffectsDict[DEFAULT];
        }

        return _skillSoundEffectsDict[methodName];
    }

    private SoundData GetStorytellingSfx(string methodName)
    {
        if (_storytellingSoundEffectsDict == null)
        {
            _storytellingSoundEffectsDict = PopulateSFXDict(storytellingSoundEffects);
        }

        if (!_storytellingSoundEffectsDict.ContainsKey(methodName))
        {
            return _storytellingSoundEffectsDict[DEFAULT];
        }

        return _storytellingSoundEffectsDict[methodName];
    }

    /// <summary>
    /// Builds its cache inline with the same first-wins rule as PopulateSFXDict and the same
    /// DEFAULT fallback.
    /// </summary>
    public AudioMixerSnapshotData GetSnapshotData(string id)
    {
        if(_snapshotDataDict == null)
        {
            _snapshotDataDict = new Dictionary<string, AudioMixerSnapshotData>();

            foreach(var data in snapshotData)
            {
                if(!_snapshotDataDict.ContainsKey(data.id))
                {
                    _snapshotDataDict.Add(data.id, data);
                }
            }
        }

         if(!_snapshotDataDict.ContainsKey(id))
        {
            return _snapshotDataDict[DEFAULT];
        }

        return _snapshotDataDict[id];
    }

    /// <summary>
    /// Returns the asset's own list objects, so caller edits change the asset but not the caches.
    /// storytellingSfx has no case here, so it returns null, as does any unmatched type.
    /// </summary>
    public List<SoundData> GetAllSFX(AudioManager.SFXType type)
    {
        switch(type)
        {
            case AudioManager.SFXType.music:
                return music;
            case AudioManager.SFXType.ambient:
                return ambient;
            case AudioManager.SFXType.transpoSFX:
                return transpositionSoundEffects;
            case AudioManager.SFXType.menuSFX:
                return menuSoundEffects;
            case AudioManager.SFXType.entityAnim:
                return entityAnimSoundEffects;
            case AudioManager.SFXType.effectSFX:
                return effectSoundEffects;
            case AudioManager.SFXType.effectTickSFX:
                return effectTickSoundEffects;
            case AudioManager.SFXType.entitySFX:
                return entitySoundEffects;
            case AudioManager.SFXType.skillSFX:
                return skillSoundEffects;
        }

        return null;
    }

    /// <summary>
    /// Keeps the first entry per id. Example: two entries with id "hit" leave only the first. A
    /// null list or a null id throws.
    /// </summary>
    private Dictionary<string, SoundData> PopulateSFXDict(List<SoundData> list)
    {
        Dictionary<string, SoundData> dict = new Dictionary<string, SoundData>();

        foreach(var data in list)
        {
            if(!dict.ContainsKey(data.id))
            {
                dict.Add(data.id, data);
            }
        }

        return dict;
    }

    // Public methods
    public SoundData GetSFX(AudioManager.SFXType type, string id)
    {
        // Types without a case, including the snapshot data, return null.
        switch(type)
            {
                case AudioManager.SFXType.music:
                    return GetMusicSFX(id);
                case AudioManager.SFXType.ambient:
                    return GetAmbientSFX(id);
                case AudioManager.SFXType.transpoSFX:
                    return GetTranspositionSFX(id);
                case AudioManager.SFXType.menuSFX:
                    return GetMenuSFX(id);
                case AudioManager.SFXType.entityAnim:
                    return GetEntityAnimSFX(id);
                case AudioManager.SFXType.effectSFX:
                    return GetEffectSFX(id);
                case AudioManager.SFXType.effectTickSFX:
                    return GetEffectTickSFX(id);
                case AudioManager.SFXType.entitySFX:
                    return GetEntitySFX(id);
                case AudioManager.SFXType.skillSFX:
                    return GetSkillSFX(id);
                case AudioManager.SFXType.storytellingSfx:
                    return GetStorytellingSfx(id);
        }

        return null;
    }

    // For asset polishing
    public void DebugFillEffects()
    {
        // Adds silent placeholders (empty event, volume 0.3, no loop) for VFX ids that have no
        // sound entry yet. The covered ids are effect applications, tile effects whose id contains
        // "spawn" (case-sensitive), and effect ticks. It logs the count and ids. Caches that are
        // already built do not see the new entries.
        string s = "";
        int count = 0;

        var list = vfxSo.GetAllVFX(ParticleManager.VFXType.effectApplication);
        if (effectSoundEffects == null)
        {
            effectSoundEffects = new List<SoundData>();
        }
        foreach (var vfx in list)
        {
            // Entries added earlier in this run are searched too, so a VFX id listed twice yields
            // one entry.
            if (effectSoundEffects.Find(x => x.id == vfx.id) == null)
            {
                s += "\n" + vfx.id;
                effectSoundEffects.Add(new SoundData(vfx.id, new EventReference(), 0.3f, false));
                count++;
            }
        }

        foreach (var vfx in vfxSo.GetAllVFX(ParticleManager.VFXType.tileEffect))
        {
            if (vfx.id.Contains("spawn"))
            {
                if (effectSoundEffects.Find(x => x.id == vfx.id) == null)
                {
                    s += "\n" + vfx.id;
                    effectSoundEffects.Add(new SoundData(vfx.id, new EventReference(), 0.3f, false));
                    count++;
                }
            }
        }


        if (effectTickSoundEffects == null)
        {
            effectTickSoundEffects = new List<SoundData>();
        }
        foreach (var vfx in vfxSo.GetAllVFX(ParticleManager.VFXType.effectTick))
        {
            if (effectTickSoundEffects.Find(x => x.id == vfx.id) == null)
            {
                s += "\n" + vfx.id;
                effectTickSoundEffects.Add(new SoundData(vfx.id, new EventReference(), 0.3f, false));
                count++;
            }
        }

        WLog.LogWarning("Added " + count + " sfx entries" + ":" + s);
    }

    // Function to export all SFX entries to CSV
    public void ExportSfxToCsv()
    {
        // Writes one row per non-default entry in nine categories. The music and snapshot lists
        // are not exported.
        Debug.Log("ExportSfxToCsv");
        string destination = "Assets/Resources/Data/SFXSOExport.csv";
        string content = "";

        content += AddSfxSoListEntriesToCsv(ambient, "Ambient");
        content += AddSfxSoListEntriesToCsv(transpositionSoundEffects, "Transpo sfx");
        content += AddSfxSoListEntriesToCsv(effectSoundEffects, "Effects");
        content += AddSfxSoListEntriesToCsv(effectTickSoundEffects, "Effect ticks");
        content += AddSfxSoListEntriesToCsv(entityAnimSoundEffects, "Entity anim");
        content += AddSfxSoListEntriesToCsv(entitySoundEffects, "Entity sfx");
        content += AddSfxSoListEntriesToCsv(skillSoundEffects, "Entity skill");
        content += AddSfxSoListEntriesToCsv(menuSoundEffects, "Menus");
        content += AddSfxSoListEntriesToCsv(storytellingSoundEffects, "Storytelling");

        // FileMode.Create overwrites any existing export at this path, which is relative to the
        // working directory.
        StreamWriter writer = new StreamWriter(new FileStream(destination, FileMode.Create, FileAccess.Write));
        writer.Write(content);
        writer.Close();
        Debug.Log("ExportSfxToCsv finished");
    }

    /// <summary>
    /// Rows are category, id and loops, with the bool printed as True or False. Values are
    /// unquoted, so an id containing a comma shifts the columns. A null list yields an empty
    /// string.
    /// </summary>
    private string AddSfxSoListEntriesToCsv(List<SoundData> soundData, string category)
    {
        string s = "";
        if (soundData == null)
        {
            return s;
        }

        foreach (var sfxData in soundData)
        {
            if (sfxData.id == DEFAULT)
            {
                continue;
            }
            s += category + "," + sfxData.id + "," + sfxData.loops + "\n";
        }

        return s;
    }
}

[System.Serializable]
public class SoundData
{
    public string id;
    public EventReference fmodEvent;
    public float volume;
    public bool loops;

    public SoundData(string id, EventReference fmodEvent, float volume, bool loops)
    {
        this.id = id;
        this.fmodEvent = fmodEvent;
        this.volume = volume;
        this.loops = loops;
    }
}

[System.Serializable]
public class AudioMixerSnapshotData
{
    public string id;
    public EventReference fmodEvent;
    public float[] weights;

    public AudioMixerSnapshotData(string id, EventReference fmodEvent, float[] weights)
    {
        this.id = id;
        this.fmodEvent = fmodEvent;
        this.weights = weights;
    }
}
