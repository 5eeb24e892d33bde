/*
 * Applies a biome's environment look, which covers background color, fog color, global light color
 * and intensity, and an ambient particle object parented to the main camera.
 * InitializeBiomeGraphics sets these and resets the override caches. ChangeCorruptionLevel
 * reapplies them, either at once or tweened over a duration, and replaces the particle object. The
 * Override and Restore pairs share cached originals with sentinel values (Color.clear, or -1 for
 * intensity): the first override stores the current value and restore writes it back.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Tween = DG.Tweening.Tween;

public class BiomeGraphicsManager : MonoBehaviour {
    [SerializeField] private BiomeScriptableObject   _biomeSo;
    [SerializeField] private SpriteRenderer          _backgroundSprite;
    [SerializeField] private Image                   _fogImage;
    [SerializeField] private Light2D                 _globalLight;
    [SerializeField] private Camera                  _mainCamera;
    [SerializeField] private List<GameObject>        _ambientPrefabs;
    /// <summary>
    /// The particle object currently parented under the camera, kept so ChangeCorruptionLevel can
    /// destroy it before spawning a new one.
    /// </summary>
    private                  GameObject              _particlesObject;
    /// <summary>
    /// These caches hold the value from before the first override; Color.clear and -1 mean nothing
    /// is cached.
    /// </summary>
    private                  Color                   _cachedBackgroundColor;
    private                  Color                   _cachedFogColor;
    private                  Color                   _cachedLightColor;
    private                  float                   _cachedLightIntensity;
    public void InitializeBiomeGraphics(Biome biome, SubBiome subbiome, int corruptionLevel, MapGraphicParametersOverride graphicParametersOverride, bool simulation) {
        var data = _biomeSo.GetBiomeData(biome).GetSubBiomeOrDefaultEnvironmentData(subbiome);
        
        // Simulation takes precedence over corruption; corruption data is used only when not
        // simulating and the level is above zero.
        if (simulation) {
            data = _biomeSo.simulationEnvironmentData;
        } else if (corruptionLevel > 0) {
            data = _biomeSo.corruptionEnvironmentData;
        }
        
        // Each override field, when present, replaces the environment data value; a null override
        // object falls back to the data everywhere.
        _backgroundSprite.color = graphicParametersOverride?.backgroundColorOveride != null ? graphicParametersOverride.backgroundColorOveride.GetColor() : data.backgroundColor;
        _fogImage.color         = graphicParametersOverride?.fogColorOverride        != null ? graphicParametersOverride.fogColorOverride.GetColor()        : data.fogColor;
        _globalLight.color      = graphicParametersOverride?.lightColorOverride      != null ? graphicParametersOverride.lightColorOverride.GetColor()      : data.ambientLightColor;
        // A light intensity override of zero or less is ignored, so an override cannot turn the
        // light fully off.
        _globalLight.intensity  = graphicParametersOverride?.lightIntensityOverride != null && graphicParametersOverride.lightIntensityOverride > 0 ? graphicParametersOverride.lightIntensityOverride : data.ambientLightIntensity;
        
        GameObject particlesPrefab = data.environmentParticles;
        // Only positive values are cast to an index into _ambientPrefabs, so entry 0 can never be
        // picked through the override.
        if (graphicParametersOverride != null && graphicParametersOverride.particlesOverride > 0) {
            particlesPrefab = _ambientPrefabs[(int)graphicParametersOverride.particlesOverride];
        }
        _particlesObject                  = Instantiate(particlesPrefab, _mainCamera.transform);
        _particlesObject.transform.localPosition = new Vector3(-7.5f, 0, 1000);
        // Moves the particle object to the front of the camera's child list.
        _particlesObject.transform.SetAsFirstSibling();

        // Resetting the sentinels means the next Override call captures the freshly applied value
        // instead of an earlier one.
        _cachedBackgroundColor = Color.clear;
        _cachedFogColor        = Color.clear;
        _cachedLightColor      = Color.clear;
        _cachedLightIntensity  = -1;
    }
    
    public void ChangeCorruptionLevel(Biome biome, SubBiome subbiome, int corruptionLevel, MapGraphicParametersOverride graphicParametersOverride, float duration) {
        var biomeData = _biomeSo.GetBiomeData(biome);
        // Unlike initialization, there is no simulation case here: any level above zero selects
        // the corruption data.
        var data      = corruptionLevel > 0 ? _biomeSo.corruptionEnvironmentData : biomeData.GetSubBiomeOrDefaultEnvironmentData(subbiome);
        // A duration of zero or less sets every value at once; otherwise DOTween interpolates from
        // the current values.
        if (duration <= 0) {
            _backgroundSprite.color = graphicParametersOverride?.backgroundColorOveride != null ? graphicParametersOverride.backgroundColorOveride.GetColor() : data.backgroundColor;
            _fogImage.color         = graphicParametersOverride?.fogColorOverride        != null ? graphicParametersOverride.fogColorOverride.GetColor()        : data.fogColor;
            _globalLight.color      = graphicParametersOverride?.lightColorOverride      != null ? graphicParametersOverride.lightColorOverride.GetColor()      : data.ambientLightColor;
            _globalLight.intensity  = graphicParametersOverride?.lightIntensityOverride != null && graphicParametersOverride.lightIntensityOverride > 0 ? graphicParametersOverride.lightIntensityOverride  : data.ambientLightIntensity;
        } else {
            var backgroundColor = graphicParametersOverride?.backgroundColorOveride != null ? graphicParametersOverride.backgroundColorOveride.GetColor() : data.backgroundColor;
            var fogColor        = graphicParametersOverride?.fogColorOverride        != null ? graphicParametersOverride.fogColorOverride.GetColor()        : data.fogColor;
            var lightColor      = graphicParametersOverride?.lightColorOverride      != null ? graphicParametersOverride.lightColorOverride.GetColor()      : data.ambientLightColor;
            var lightIntensity  = graphicParametersOverride?.lightIntensityOverride != null && graphicParametersOverride.lightIntensityOverride > 0 ? graphicParametersOverride.lightIntensityOverride : data.ambientLightIntensity;
            _backgroundSprite.DOColor(backgroundColor, duration);
            _fogImage.DOColor(fogColor, duration);
            // The light is tweened through a local copy, and each update writes that copy back to
            // _globalLight.
            Color lightTweenColor = _globalLight.color;
            DOTween.To(() => lightTweenColor, x => lightTweenColor = x, lightColor, duration).OnUpdate(() => {
                _globalLight.color = lightTweenColor;
            });
            float lightTweenIntensity = _globalLight.intensity;
            DOTween.To(() => lightTweenIntensity, x => lightTweenIntensity = x, lightIntensity, duration).OnUpdate(() => {
                _globalLight.intensity = lightTweenIntensity;
            });
        }

        if (_particlesObject != null) {
            Destroy(_particlesObject);
        }
        // The new particles always come from data.environmentParticles; particlesOverride is not
        // consulted here.
        _particlesObject                  = Instantiate(data.environmentParticles, _mainCamera.transform);
        _particlesObject.transform.localPosition = new Vector3(-7.5f, 0, 1000);
        _particlesObject.transform.SetAsFirstSibling();
    }
    
    /// <summary>
    /// The original is cached only on the first override, so overriding red and then blue and then
    /// restoring brings back the color from before red.
    /// </summary>
    public void OverrideBackgroundColor(Color color) {
        if (_cachedBackgroundColor == Color.clear) {
            _cachedBackgroundColor = _backgroundSprite.color;
        }

        _backgroundSprite.color = color;
    }
    
    /// <summary>
    /// Does nothing if no override has happened since initialization. The cache is not cleared, so
    /// later restores and overrides keep using the first cached color.
    /// </summary>
    public void RestoreBackgroundColor() {
        if (_cachedBackgroundColor == Color.clear) {
            return;
        }
        
        _backgroundSprite.color = _cachedBackgroundColor;
    }

    public void OverrideFogColor(Color color) {
        // A fog color that is itself Color.clear cannot be told apart from the empty sentinel, so
        // it is re-read on each override.
        if (_cachedFogColor == Color.clear) {
            _cachedFogColor = _fogImage.color;
        }

        _fogImage.color = color;
    }
    
    public void RestoreFogColor() {
        if (_cachedFogColor == Color.clear) {
            return;
        }
        
        _fogImage.color = _cachedFogColor;
    }

    public void OverrideLightColor(Color color) {
        // Same first-override caching as the background and fog colors.
        if (_cachedLightColor == Color.clear) {
            _cachedLightColor = _globalLight.color;
        }

        _globalLight.color = color;
    }
    
    public void RestoreLightColor() {
        if (_cachedLightColor == Color.clear) {
            return;
        }
        
        _globalLight.color = _cachedLightColor;
    }

    public void OverrideLightIntensity(float intensity) {
        // Uses -1 as the empty marker, so an intensity of exactly -1 would be re-cached on each
        // call.
        if (_cachedLightIntensity == -1) {
            _cachedLightIntensity = _globalLight.intensity;
        }

        _globalLight.intensity = intensity;
    }
    
    public void RestoreLightIntensity() {
        // Restores only after at least one override; otherwise the current intensity stays as it
        // is.
        if (_cachedLightIntensity == -1) {
            return;
        }
        
        _globalLight.intensity = _cachedLightIntensity;
    }
}
