/*
 * Exposes the entity, skill and music sound lists of the assigned sound asset. It returns the
 * asset's own list objects, not copies.
 */
using System.Collections.Generic;
using Mitevel.Patterns;

public class SFXSoSingleton : Singleton<SFXSoSingleton>
{
    public SFXScriptableObject sfxSo;

    public List<SoundData> GetAllEntitySfx()
    {
        return sfxSo.entitySoundEffects;
    }

    public List<SoundData> GetAllSkillSfx()
    {
        return sfxSo.skillSoundEffects;
    }

    public List<SoundData> GetAllMusic() { return sfxSo.music; }
}
