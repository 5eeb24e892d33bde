/*
 * Player settings saved as JSON, each with a default in its field initializer. The JSON
 * constructor assigns every field from the saved values. The parameterless constructor sets the
 * same defaults again, so a fresh object and a default one agree.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using Mitevel.Basics;

[Serializable]
public class SettingsState
{
    /// <summary>
    /// Members take the implicit values 0, 1 and 2 in declaration order, with Nothing being 0 and
    /// the default for leftClickBehavior.
    /// </summary>
    public enum LeftClickBehavior
    {
        Nothing,
        Punch,
        Inspect
    }

    public int version = 0;
    public float masterVolume = 0.5f;
    public float ambientVolume = 0.8f;
    public float musicVolume = 0.8f;
    public float sfxVolume = 0.8f;
    /// <summary>
    /// resolution and resolutionIndex are stored separately, and neither is derived from the other
    /// here.
    /// </summary>
    public Position2D resolution = new Position2D(1920f, 1080f);
    public int resolutionIndex = 1;
    public float brightness = 0f;
    public int hudScaling = 0;
    public FullScreenMode fullscreenMode = FullScreenMode.FullScreenWindow;
    public int textureQuality = 0;
    public bool vSyncEnabled = true;
    public bool cameraGlitchEnabled = true;
    public bool cameraShakingEnabled = true;
    public float cameraSpeedMultiplier = 0.5f;
    public float uiCameraSpeedMultiplier = 0.5f;
    public bool cursorConstrainedToGameWindow = false;
    public bool cursorCameraMovementEnabled = true;
    public bool doubleClickToMove = true;
    public float inactiveEntityWidgetOpacity = 0.15f;
    public bool skillPreviewEnabled = true;
    public bool alwaysShowSynapseRoll = false;
    public bool displayEffectIconOnApplication = true;
    public LeftClickBehavior leftClickBehavior = LeftClickBehavior.Nothing;
    public bool disableNonEssentialTooltips = false;
    public bool altDetailsOnEntityTooltip = false;
    public float transpositionGameSpeed = 1f;
    public float currentCameraZoom = 4f;
    public bool dontEndTurnAutomatically = false;

    public string controlsBinding = "";

    /// <summary>
    /// Json.NET fills each parameter from the JSON property of the same name. A property absent
    /// from an older file gives the type default, not the initializer value, so a missing
    /// transpositionGameSpeed loads as 0 and a missing cameraGlitchEnabled as false.
    /// </summary>
    [JsonConstructor()]
    public SettingsState(float masterVolume, float ambientVolume, float musicVolume, float sfxVolume,
    Position2D resolution, int resolutionIndex, FullScreenMode fullscreenMode, float brightness,
    float cameraSpeedMultiplier, bool cursorConstrainedToGameWindow, bool cursorCameraMovementEnabled,
    int hudScaling, float inactiveEntityWidgetOpacity,
    bool skillPreviewEnabled, int textureQuality, bool vSyncEnabled, string controlsBinding, int version,
    bool alwaysShowSynapseRoll, bool displayEffectIconOnApplication, LeftClickBehavior leftClickBehavior,
    bool disableNonEssentialTooltips, bool altDetailsOnEntityTooltip, float transpositionGameSpeed,
    bool cameraGlitchEnabled, float currentCameraZoom, float uiCameraSpeedMultiplier, bool doubleClickToMove,
    bool dontEndTurnAutomatically, bool cameraShaking)
    {
        this.version = version;
        this.masterVolume = masterVolume;
        this.ambientVolume = ambientVolume;
        this.musicVolume = musicVolume;
        this.sfxVolume = sfxVolume;
        this.resolution = resolution;
        this.resolutionIndex = resolutionIndex;
        this.fullscreenMode = fullscreenMode;
        this.brightness = brightness;
        this.cameraSpeedMultiplier = cameraSpeedMultiplier;
        this.uiCameraSpeedMultiplier = uiCameraSpeedMultiplier;
        this.cursorConstrainedToGameWindow = cursorConstrainedToGameWindow;
        this.cursorCameraMovementEnabled = cursorCameraMovementEnabled;
        this.hudScaling = hudScaling;
        this.inactiveEntityWidgetOpacity = inactiveEntityWidgetOpacity;
        this.skillPreviewEnabled = skillPreviewEnabled;
        this.textureQuality = textureQuality;
        this.vSyncEnabled = vSyncEnabled;
        this.controlsBinding = controlsBinding;
        this.alwaysShowSynapseRoll = alwaysShowSynapseRoll;
        this.displayEffectIconOnApplication = displayEffectIconOnApplication;
        this.leftClickBehavior = leftClickBehavior;
        this.disableNonEssentialTooltips = disableNonEssentialTooltips;
        this.altDetailsOnEntityTooltip = altDetailsOnEntityTooltip;
        this.transpositionGameSpeed = transpositionGameSpeed;
        this.cameraGlitchEnabled = cameraGlitchEnabled;
        this.currentCameraZoom = currentCameraZoom;
        this.doubleClickToMove = doubleClickToMove;
        this.dontEndTurnAutomatically = dontEndTurnAutomatically;
        // The parameter name differs from the field, so it reads a JSON property named
        // cameraShaking. Json.NET then sets any public field whose JSON property no parameter
        // consumed, so a saved cameraShakingEnabled is applied after this constructor runs.
        this.cameraShakingEnabled = cameraShaking;
    }

    /// <summary>
    /// Repeats the field initializer values; when adding a setting, keep this body, the initializer
    /// and a matching constructor parameter in step.
    /// </summary>
    public SettingsState()
    {
        masterVolume = 0.5f;
        ambientVolume = 0.8f;
        musicVolume = 0.8f;
        sfxVolume = 0.8f;
        
        resolution = new Position2D(1920, 1080);
        resolutionIndex = 1;
        fullscreenMode = FullScreenMode.FullScreenWindow;
        brightness = 0f;
        cameraSpeedMultiplier = 0.5f;
        uiCameraSpeedMultiplier = 0.5f;
        cursorConstrainedToGameWindow = false;
        cursorCameraMovementEnabled = true;
        doubleClickToMove = true;
        hudScaling = 0;
        inactiveEntityWidgetOpacity = 0.15f;
        skillPreviewEnabled = true;
        textureQuality = 0;
        vSyncEnabled = true;
        controlsBinding = "";
        version = 0;
        doubleClickToMove = true;
        skillPreviewEnabled = true;
        alwaysShowSynapseRoll = false;
        displayEffectIconOnApplication = true;
        leftClickBehavior = LeftClickBehavior.Nothing;
        disableNonEssentialTooltips = false;
        altDetailsOnEntityTooltip = false;
        transpositionGameSpeed = 1;
        cameraGlitchEnabled = true;
        currentCameraZoom = 4f;
        dontEndTurnAutomatically = false;
        cameraShakingEnabled = true;
    }
}
