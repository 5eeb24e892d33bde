/*
 * Asset holding six lists of VFXData, one for each ParticleManager.VFXType category, and looking
 * entries up by id. GetVFX passes the request to a per-category getter. That getter builds a
 * dictionary from its list on first use and answers from the cached dictionary afterwards. An id
 * with no entry falls back to the entry whose id is "Default". GetAllVFX returns the lists
 * themselves. The Debug methods edit entries in place in four of the lists.
 */
using System.Collections.Generic;
using UnityEngine;

/// Storing VFX to be displayed when a specific action happens.
/// Prefab slots may be empty in case it doesn't have any VFX linked to it yet or it is not needed for its visuals.
[CreateAssetMenu(menuName = "Scriptable objects/VFX SO")]
public class VFXScriptableObject : ScriptableObject {
    // Parameters ID
    public const string VFX_OVERRIDE_NONE = "NONE";
    /// <summary>
    /// Neither override id is checked by the lookups here; an id of "NONE" is looked up like any
    /// other and falls back to Default if no entry has it.
    /// </summary>
    public const string VFX_OVERRIDE_HIDDEN = "HIDDEN";

    /// <summary>
    /// Every list reached through GetVFX needs an entry with this id, because any missing id
    /// resolves to it; without one, the dictionary indexer throws KeyNotFoundException.
    /// </summary>
    public const string DEFAULT = "Default";


    /// Effects
    // ID -> VFX
    public List<VFXData> effectVisualEffects;
    /// <summary>
    /// Built from the list on first lookup and never rebuilt. Entries added, removed or renamed
    /// later are not seen by lookups, but field edits to existing entries are, since the dictionary
    /// holds the same objects.
    /// </summary>
    private Dictionary<string, VFXData> _effectVisualEffectsDict;

    /// Effect ticks
    // ID -> VFX
    public List<VFXData> effectTickVisualEffects;
    private Dictionary<string, VFXData> _effectTickVisualEffectsDict;


    /// Lasting effects
    // ID -> VFX
    public List<VFXData> lastingEffectVisualEffects;
    private Dictionary<string, VFXData> _lastingEffectVisualEffectsDict;


    /// Tiles
    // ID -> VFX
    public List<VFXData> tileEffectVisualEffects;
    private Dictionary<string, VFXData> _tileEffectVisualEffectsDict;


    /// Misc
    public List<VFXData> miscVisualEffects;
    private Dictionary<string, VFXData> _miscVisualEffectsDict;


    /// Entity animation (permanent visual effects such as aura, monster shooting point anim, etc.)
    // ID -> VFX
    public List<VFXData> entityAnimVisualEffects;
    private Dictionary<string, VFXData> _entityAnimVisualEffectsDict;


    /// <summary>
    /// Example: if effectVisualEffects has only "Default" and "Burn", then GetEffectVFX("Poison")
    /// returns the "Default" entry and GetEffectVFX("Burn") returns its own entry.
    /// </summary>
    private VFXData GetEffectVFX(string methodName) {
        if (_effectVisualEffectsDict == null)
            _effectVisualEffectsDict = PopulateVFXDict(effectVisualEffects);

        if (!_effectVisualEffectsDict.ContainsKey(methodName)) {
            return _effectVisualEffectsDict[DEFAULT];
        }

        return _effectVisualEffectsDict[methodName];
    }


    private VFXData GetEffectTickVFX(string methodName) {
        if (_effectTickVisualEffectsDict == null) _effectTickVisualEffectsDict = PopulateVFXDict(effectTickVisualEffects);

        if (!_effectTickVisualEffectsDict.ContainsKey(methodName)) return _effectTickVisualEffectsDict[DEFAULT];

        return _effectTickVisualEffectsDict[methodName];
    }


    private VFXData GetLastingEffectVFX(string methodName) {
        if (_lastingEffectVisualEffectsDict == null)
            _lastingEffectVisualEffectsDict = PopulateVFXDict(lastingEffectVisualEffects);

        if (!_lastingEffectVisualEffectsDict.ContainsKey(methodName)) {
            return _lastingEffectVisualEffectsDict[DEFAULT];
        }

        return _lastingEffectVisualEffectsDict[methodName];
    }


    private VFXData GetTileEffectVFX(string methodName) {
        if (_tileEffectVisualEffectsDict == null) _tileEffectVisualEffectsDict = PopulateVFXDict(tileEffectVisualEffects);

        if (!_tileEffectVisualEffectsDict.ContainsKey(methodName)) return _tileEffectVisualEffectsDict[DEFAULT];

        return _tileEffectVisualEffectsDict[methodName];
    }


    private VFXData GetMiscVFX(string methodName) {
        if (_miscVisualEffectsDict == null) _miscVisualEffectsDict = PopulateVFXDict(miscVisualEffects);

        if (!_miscVisualEffectsDict.ContainsKey(methodName)) return _miscVisualEffectsDict[DEFAULT];

        return _miscVisualEffectsDict[methodName];
    }


    private VFXData GetEntityAnimVFX(string id) {
        if (_entityAnimVisualEffectsDict == null) _entityAnimVisualEffectsDict = PopulateVFXDict(entityAnimVisualEffects);

        if (!_entityAnimVisualEffectsDict.ContainsKey(id)) return _entityAnimVisualEffectsDict[DEFAULT];

        return _entityAnimVisualEffectsDict[id];
    }


    /// <summary>
    /// Returns the stored list itself, not a copy, so changes made by a caller alter the asset's
    /// data; an unlisted category gives null.
    /// </summary>
    public List<VFXData> GetAllVFX(ParticleManager.VFXType type) {
        switch (type) {
            case ParticleManager.VFXType.effectApplication: return effectVisualEffects;
            case ParticleManager.VFXType.effectLasting: return lastingEffectVisualEffects;
            case ParticleManager.VFXType.tileEffect: return tileEffectVisualEffects;
            case ParticleManager.VFXType.misc: return miscVisualEffects;
            case ParticleManager.VFXType.entityAnim: return entityAnimVisualEffects;
            case ParticleManager.VFXType.effectTick: return effectTickVisualEffects;
            default: return null;
        }
    }


    /// <summary>
    /// When ids repeat, the first entry wins and later ones are skipped: for [A, Default, A'] the
    /// key A maps to A. A null id makes ContainsKey throw ArgumentNullException.
    /// </summary>
    private Dictionary<string, VFXData> PopulateVFXDict(List<VFXData> list) {
        Dictionary<string, VFXData> dict = new Dictionary<string, VFXData>();
        foreach (VFXData vfxData in list) {
            if (!dict.ContainsKey(vfxData.id))
                dict.Add(vfxData.id, vfxData);
        }

        return dict;
    }


    /// <summary>
    /// Each category goes to its own cached dictionary; a category not listed here returns null
    /// rather than a default entry.
    /// </summary>
    public VFXData GetVFX(ParticleManager.VFXType type, string id) {
        switch (type) {
            case ParticleManager.VFXType.effectApplication: return GetEffectVFX(id);
            case ParticleManager.VFXType.effectLasting: return GetLastingEffectVFX(id);
            case ParticleManager.VFXType.tileEffect: return GetTileEffectVFX(id);
            case ParticleManager.VFXType.misc: return GetMiscVFX(id);
            case ParticleManager.VFXType.entityAnim: return GetEntityAnimVFX(id);
            case ParticleManager.VFXType.effectTick: return GetEffectTickVFX(id);
            default: return null;
        }
    }


    /// <summary>
    /// Copies each list's Default prefab into entries whose prefab is null, for the effect,
    /// lasting, tile and misc lists only. If one of these lists has no Default entry, Find returns
    /// null and reading its prefab throws.
    /// </summary>
    public void DebugFillBlanksWithDefault() {
        GameObject defaultPrefab =
            effectVisualEffects.Find(
                x => { return x.id == DEFAULT; }).prefab;
        foreach (VFXData vfxData in effectVisualEffects) {
            if (vfxData.prefab == null) vfxData.prefab = defaultPrefab;
        }

        GameObject defaultLastingPrefab =
            lastingEffectVisualEffects.Find(
                x => { return x.id == DEFAULT; }).prefab;
        foreach (VFXData vfxData in lastingEffectVisualEffects) {
            if (vfxData.prefab == null) vfxData.prefab = defaultLastingPrefab;
        }

        GameObject defaultTilePrefab =
            tileEffectVisualEffects.Find(
                x => { return x.id == DEFAULT; }).prefab;
        foreach (VFXData vfxData in tileEffectVisualEffects) {
            if (vfxData.prefab == null) vfxData.prefab = defaultTilePrefab;
        }

        GameObject defaultMiscPrefab =
            miscVisualEffects.Find(
                x => { return x.id == DEFAULT; }).prefab;
        foreach (VFXData vfxData in miscVisualEffects) {
            if (vfxData.prefab == null) vfxData.prefab = defaultMiscPrefab;
        }
    }

    /// <summary>
    /// Resets scaleMultiplier to (1, 1) in the same four lists, leaving the tick and
    /// entity-animation lists unchanged.
    /// </summary>
    public void DebugBulkSetScaleMult() {
        foreach (VFXData vfxData in effectVisualEffects)
            vfxData.scaleMultiplier = Vector2.one;
        foreach (VFXData vfxData in lastingEffectVisualEffects)
            vfxData.scaleMultiplier = Vector2.one;
        foreach (VFXData vfxData in tileEffectVisualEffects)
            vfxData.scaleMultiplier = Vector2.one;
        foreach (VFXData vfxData in miscVisualEffects)
            vfxData.scaleMultiplier = Vector2.one;
    }

	/// <summary>
	/// Timing and offset tuning values stored on the asset; nothing in this class reads them.
	/// </summary>
	public float baseDelayBetweenVfxWaves = 0.1f;
	public float delayBetweenEffectVfxDisplay = 0.1f;
	[Tooltip("Delay after an effect VFX has been started before the gameplay effect triggers too")]
	public float delayBeforeGameplayEffectTrigger = 0.1f;
	public float baseVfxOffset = -0.0001f;
	public float delayBeforeMovementParticlesDisappear = 1f;
}
