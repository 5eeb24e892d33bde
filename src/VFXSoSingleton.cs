/*
 * Narrows the VFX asset to two fixed categories. Effect VFX can be looked up by id or listed, and
 * misc VFX can be listed.
 */
using System.Collections.Generic;

public class VFXSoSingleton : Mitevel.Patterns.Singleton<VFXSoSingleton>
{
    public VFXScriptableObject vfxSo;

    public VFXData GetEffectVfx(string id)
    {
        return vfxSo.GetVFX(ParticleManager.VFXType.effectApplication, id);
    }

    public List<VFXData> GetAllEffectVFX() { return vfxSo.GetAllVFX(ParticleManager.VFXType.effectApplication); }

    public List<VFXData> GetAllMiscVFX() { return vfxSo.GetAllVFX(ParticleManager.VFXType.misc); }
}
