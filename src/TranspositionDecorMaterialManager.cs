/*
 * Changes shader float parameters, such as wetness, saturation or alpha, on the environment's tile
 * and prop materials, either at once or tweened over time. Awake indexes the serialized materials
 * by name and builds a cloned copy of each tile and prop material, so single tiles or props can be
 * moved onto a clone and changed apart from the rest. Collection setters edit the shared assets
 * themselves, while per-position setters first swap a renderer's material to the matching original
 * or clone. All writes go through one tween map keyed by material, and ResetToDefault restores the
 * parameters on Awake and OnDestroy.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Utility;

public class TranspositionDecorMaterialManager : MonoBehaviour
{
    public const string PARAM_WETNESS = "_Wetness";
    public const string PARAM_SATURATION = "_Saturation";
    public const string PARAM_ALPHA = "_AlphaMultiplier";
    public const string PARAM_COLOR = "_Color";
    public const string PARAM_COLOR_MULT = "_ColorMultiplier";

    [SerializeField]
    private Material[] _tileMaterials;
    private Dictionary<string, Material> _sortedTileMaterials;
    private Dictionary<string, Material> _sortedTileOverrideMaterials;
    [SerializeField]
    private Material[] _emissiveTileMaterials;
    [SerializeField]
    private Material[] _propMaterials;
    private Dictionary<string, Material> _sortedPropMaterials;
    private Dictionary<string, Material> _sortedPropOverrideMaterials;
    [SerializeField]
    private float _defaultEnvSaturation;
    [SerializeField]
    private float _defaultEmissiveEnvSaturation;

    /// <summary>
    /// Holds at most one running tween per material, whatever property it drives, so any new change
    /// to a material stops that material's earlier tween first.
    /// </summary>
    private Dictionary<Material, Tween> _tweensPerMat = new();

    private void Awake()
    {
        _sortedTileMaterials = new();

        foreach (var mat in _tileMaterials)
        {
            // Dictionary.Add throws on a duplicate name, so each serialized material in an array
            // must have a distinct name.
            _sortedTileMaterials.Add(mat.name, mat);
        }

        _sortedPropMaterials = new();

        foreach (var mat in _propMaterials)
        {
            _sortedPropMaterials.Add(mat.name, mat);
        }

        _sortedTileOverrideMaterials = new();

        foreach (var mat in _tileMaterials)
        {
            var createdMat = Instantiate(mat);
            // Instantiate names the copy with a clone suffix; restoring the source name lets a
            // renderer holding either the original or the copy be found under the same key in both
            // dictionaries.
            createdMat.name = mat.name;
            _sortedTileOverrideMaterials.Add(mat.name, createdMat);
        }

        _sortedPropOverrideMaterials = new();

        foreach (var mat in _propMaterials)
        {
            var createdMat = Instantiate(mat);
            createdMat.name = mat.name;
            _sortedPropOverrideMaterials.Add(mat.name, createdMat);
        }

        // The serialized materials are edited in place, so they are brought to known defaults
        // before any use.
        ResetToDefault();
    }

    private void OnDestroy()
    {
        // Resetting again on destroy leaves the shared material assets at their defaults instead
        // of the last applied values.
        ResetToDefault();
    }

    public void SetNonEmissiveTileFloat(string id, float value, float duration = 0)
    {
        // A negative value means "use the default", and the default is the saturation setting
        // whatever property id is given; for example, -1 on the wetness id sets wetness to the
        // default environment saturation.
        if (value < 0)
        {
            value = _defaultEnvSaturation;
        }

        SetCollectionFloat(_tileMaterials, id, value, duration);
    }

    public void SetEmissiveTileFloat(string id, float value, float duration = 0)
    {
        // Emissive tiles have their own default for negative values.
        if (value < 0)
        {
            value = _defaultEmissiveEnvSaturation;
        }

        SetCollectionFloat(_emissiveTileMaterials, id, value, duration);
    }

    public void SetAllTileFloat(string id, float value, float duration = 0)
    {
        if (value < 0)
        {
            value = _defaultEnvSaturation;
        }

        // A negative value has already been replaced with the non-emissive default here, so
        // emissive tiles get that default rather than their own.
        SetEmissiveTileFloat(id, value, duration);
        SetNonEmissiveTileFloat(id, value, duration);
    }

    public void SetPropsFloat(List<Position2D> propsPosition, string id, float value, float duration = 0, bool useOverrideMat = false)
    {
        if(propsPosition == null)
        {
            return;
        }

        foreach (var propPos in propsPosition)
        {
            SetPropFloat(propPos, id, value, duration, useOverrideMat);
        }
    }

    public void SetPropFloat(Position2D propPosition, string id, float value, float duration = 0, bool useOverrideMat = false)
    {

        // A position can hold several prop renderers, and each is handled on its own.
        var propSrs = Singleton<IsometricWorldManager>.Instance.GetPropsSpriteRenderer(propPosition);

        if (propSrs == null)
        {
            return;        
        }

        if (value < 0)
        {
            value = _defaultEnvSaturation;
        }

        foreach (var propSr in propSrs)
        {
            Material mat;
            if (!useOverrideMat)
            {
                // A renderer whose material name is not among the known materials keeps its
                // material and is skipped.
                mat = _sortedPropMaterials.ContainsKey(propSr.sharedMaterial.name) ?
                           _sortedPropMaterials[propSr.sharedMaterial.name] :
                           null;
            }
            else
            {
                // The clone lookup works on a renderer still holding the original, since clones
                // keep the source name. Moving to the clone means later changes to the shared
                // original no longer reach this prop, and a call with useOverrideMat false moves
                // it back.
                mat = _sortedPropOverrideMaterials.ContainsKey(propSr.sharedMaterial.name) ?
                            _sortedPropOverrideMaterials[propSr.sharedMaterial.name] :
                            null;
            }
            if (mat == null)
            {
                continue;
            }
            // The renderer is moved onto the looked-up material before the value is set, so the
            // change lands on whichever material it now shares with other renderers.
            propSr.sharedMaterial = mat;
            SetMaterialFloat(propSr.sharedMaterial, id, value, duration);
        }
    }

    public void SetTilesFloat(List<Position2D> tilesPosition, string id, float value, float duration = 0, bool useOverrideMat = false)
    {
        if (tilesPosition == null)
        {
            return;
        }

        foreach (var tilePos in tilesPosition)
        {
            SetTileFloat(tilePos, id, value, duration, useOverrideMat);
        }
    }

    public void SetTileFloat(Position2D tilePosition, string id, float value, float duration = 0, bool useOverrideMat = false)
    {
        var tileSr = Singleton<IsometricWorldManager>.Instance.GetTileSpriteRenderer(tilePosition);

        if (value < 0)
        {
            value = _defaultEnvSaturation;
        }

        Material mat;
        if (!useOverrideMat)
        {
            // Same lookup rules as for props: an unknown material name leaves the tile untouched.
            mat = _sortedTileMaterials.ContainsKey(tileSr.sharedMaterial.name) ?
                               _sortedTileMaterials[tileSr.sharedMaterial.name] :
                               null;
        }
        else
        {
            mat = _sortedTileOverrideMaterials.ContainsKey(tileSr.sharedMaterial.name) ?
                            _sortedTileOverrideMaterials[tileSr.sharedMaterial.name] :
                            null;
        }
        if (mat == null)
        {
            return;
        }
        tileSr.sharedMaterial = mat;

        SetMaterialFloat(tileSr.sharedMaterial, id, value, duration);
    }

    public void SetObstacleFloat(string id, float value, float duration = 0)
    {
        if (value < 0)
        {
            value = _defaultEnvSaturation;
        }

        // Acts on every original prop material, not on the clones, so props moved onto a clone
        // keep their own values.
        SetCollectionFloat(_propMaterials, id, value, duration);
    }

    private void SetMaterialFloat(Material mat, string id, float value, float duration)
    {
        if (mat == null)
        {
            return;
        }

        if (duration > 0)
        {
            // A material without the property is left as is, and any tween already on it keeps
            // running.
            if (mat.HasProperty(id))
            {
                // The tween starts from the material's current value and writes each step back
                // through OnUpdate, with the local param holding the value between steps; from 0
                // to 1 over 2 s, the property moves from 0 to 1 across those 2 s.
                float param = mat.GetFloat(id);

                if (_tweensPerMat.ContainsKey(mat))
                {
                    // Stopping the previous tween first keeps two tweens from writing the same
                    // material in turn.
                    _tweensPerMat[mat].TryKillTween();
                    _tweensPerMat.Remove(mat);
                }

                var tw = DOTween.To(() => param, x => param = x, value, duration)
                .OnUpdate(delegate
                {
                    mat.SetFloat(id, param);
                });

                _tweensPerMat.Add(mat, tw);
            }
        }
        else
        {
            if (mat.HasProperty(id))
            {
                if (_tweensPerMat.ContainsKey(mat))
                {
                    // An immediate set also stops a running tween, which would otherwise overwrite
                    // the value on its next step.
                    _tweensPerMat[mat].TryKillTween();
                    _tweensPerMat.Remove(mat);
                }

                mat.SetFloat(id, value);
            }
        }
    }

    /// <summary>
    /// Follows the same rules as SetMaterialFloat, applied to each material of the array; a null
    /// array does nothing.
    /// </summary>
    private void SetCollectionFloat(Material[] collection, string id, float value, float duration)
    {
        if (collection == null)
        {
            return;
        }

        if (duration > 0)
        {
            foreach (Material mat in collection)
            {
                if (mat.HasProperty(id))
                {
                    float param = mat.GetFloat(id);

                    if (_tweensPerMat.ContainsKey(mat))
                    {
                        _tweensPerMat[mat].TryKillTween();
                        _tweensPerMat.Remove(mat);
                    }

                    var tw = DOTween.To(() => param, x => param = x, value, duration)
                    .OnUpdate(delegate
                    {
                        mat.SetFloat(id, param);
                    });

                    _tweensPerMat.Add(mat, tw);
                }
            }
        }
        else
        {
            foreach (Material mat in collection)
            {
                if (mat.HasProperty(id))
                {
                    if (_tweensPerMat.ContainsKey(mat))
                    {
                        _tweensPerMat[mat].TryKillTween();
                        _tweensPerMat.Remove(mat);
                    }

                    mat.SetFloat(id, value);
                }
            }
        }
    }

    private void ResetToDefault()
    {
        // Tweens are stopped before the resets so none writes an old value back afterwards.
        foreach (var tw in _tweensPerMat)
        {
            tw.Value.TryKillTween();
        }

        if (_tileMaterials != null)
        {
            foreach (Material mat in _tileMaterials)
            {
                if (mat.HasProperty(PARAM_WETNESS))
                {
                    mat.SetFloat(PARAM_WETNESS, 0);
                }

                if (mat.HasProperty(PARAM_SATURATION))
                {
                    mat.SetFloat(PARAM_SATURATION, _defaultEnvSaturation);
                }

                if (mat.HasProperty(PARAM_COLOR_MULT))
                {
                    mat.SetFloat(PARAM_COLOR_MULT, 1);
                }
            }
        }

        if (_emissiveTileMaterials != null)
        {
            foreach (Material mat in _emissiveTileMaterials)
            {
                if (mat.HasProperty(PARAM_WETNESS))
                {
                    mat.SetFloat(PARAM_WETNESS, 0);
                }

                if (mat.HasProperty(PARAM_SATURATION))
                {
                    mat.SetFloat(PARAM_SATURATION, _defaultEmissiveEnvSaturation);
                }
            }
        }

        if (_propMaterials != null)
        {
            foreach (Material mat in _propMaterials)
            {
                if (mat.HasProperty(PARAM_WETNESS))
                {
                    mat.SetFloat(PARAM_WETNESS, 0);
                }

                if (mat.HasProperty(PARAM_SATURATION))
                {
                    mat.SetFloat(PARAM_SATURATION, _defaultEnvSaturation);
                }

                if (mat.HasProperty(PARAM_ALPHA))
                {
                    mat.SetFloat(PARAM_ALPHA, 1);
                }
            }
        }

        // Clones are reset for wetness and saturation, and prop clones also for alpha; a tile
        // clone keeps its color multiplier.
        if (_sortedTileOverrideMaterials != null)
        {
            foreach (Material mat in _sortedTileOverrideMaterials.Values)
            {
                if (mat.HasProperty(PARAM_WETNESS))
                {
                    mat.SetFloat(PARAM_WETNESS, 0);
                }

                if (mat.HasProperty(PARAM_SATURATION))
                {
                    mat.SetFloat(PARAM_SATURATION, _defaultEnvSaturation);
                }
            }
        }

        if (_sortedPropOverrideMaterials != null)
        {
            foreach (Material mat in _sortedPropOverrideMaterials.Values)
            {
                if (mat.HasProperty(PARAM_WETNESS))
                {
                    mat.SetFloat(PARAM_WETNESS, 0);
                }

                if (mat.HasProperty(PARAM_SATURATION))
                {
                    mat.SetFloat(PARAM_SATURATION, _defaultEnvSaturation);
                }

                if (mat.HasProperty(PARAM_ALPHA))
                {
                    mat.SetFloat(PARAM_ALPHA, 1);
                }
            }
        }
    }
}
