/*
 * Drives the in-game settings screen: it copies the values held in GameState.settingsState into
 * sliders, dropdowns and toggles, and Unity UI callbacks write changes back into that same state
 * object while applying them to the engine or to scene managers. InitializeValues (or Display,
 * which calls it lazily) must run before any callback, because every callback uses _gameState and
 * the cached managers. Sliders show percentages or remapped values, so each setting is converted
 * on the way in and converted back on the way out. Settings are persisted by
 * GameState.SaveSettings when the menu hides, on quit, and when control bindings are saved or
 * reset.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Utilities.Localization;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Patterns;
using static SettingsState;

public class SettingsMenu : MonoBehaviour
{
    /// <summary>
    /// Root object of the menu; showing and hiding the menu is only ever done by toggling this
    /// object.
    /// </summary>
    [SerializeField] private GameObject _menuObject;
    /// <summary>
    /// Each tab pairs a toggle with a content object and a label key; the list order is the index
    /// that TriggerTab receives.
    /// </summary>
    [SerializeField] private List<SettingsMenuTab> _tabs;

    [Header("Dependencies")]
    [SerializeField] private LocalizeStringEvent _tabTitleLs;

    [Header("Sound")]
    [SerializeField] private SettingsSlider _masterVolumeSlider;
    [SerializeField] private SettingsSlider _musicVolumeSlider;
    [SerializeField] private SettingsSlider _ambientVolumeSlider;
    [SerializeField] private SettingsSlider _sfxVolumeSlider;

    [Header("Graphics")]
    private List<Resolution> _screenResolutions;
    [SerializeField] private TMP_Dropdown _fullscreenDropdown;
    [SerializeField] private TMP_Dropdown _resolutionDropdown;
    [SerializeField] private SettingsSlider _brightnessSlider;
    [SerializeField] private TMP_Dropdown _hudScaleDropdown;
    [SerializeField] private TMP_Dropdown _textureQualityDropdown;

    [SerializeField] private Toggle _vSyncToggle;
    [SerializeField] private TextMeshProUGUI _vSyncTm;

    [SerializeField] private Toggle _cameraGlitchToggle;
    [SerializeField] private TextMeshProUGUI _cameraGlitchTm;

    [SerializeField] private Toggle _cameraShakingToggle;
    [SerializeField] private TextMeshProUGUI _cameraShakingTm;

    [Header("Gameplay")]
    [SerializeField] private SettingsSlider _cameraSpeedSlider;
    [SerializeField] private SettingsSlider _UiCameraSpeedSlider;
    [SerializeField] private SettingsSlider _gameSpeedSlider;
    [SerializeField] private SettingsSlider _entityWidgetOpacitySlider;

    [SerializeField] private Toggle _lockCursorToCameraScreenToggle;
    [SerializeField] private TextMeshProUGUI _lockCursorToCameraScreenTm;

    [SerializeField] private Toggle _cursorCameraMovementToggle;
    [SerializeField] private TextMeshProUGUI _cursorCameraMovementTm;

    [SerializeField] private Toggle _doubleClickToMove;
    [SerializeField] private TextMeshProUGUI _doubleClickToMoveTm;

    [SerializeField] private Toggle _skillPreviewToggle;
    [SerializeField] private TextMeshProUGUI _skillPreviewTm;

    [SerializeField] private Toggle _showSynapseRollToggle;
    [SerializeField] private TextMeshProUGUI _showSynapseRollTm;

    [SerializeField] private Toggle _displayEffectIconsOnApplicationToggle;
    [SerializeField] private TextMeshProUGUI _displayEffectIconsOnApplicationTm;

    [SerializeField] private TMP_Dropdown _lmbBehaviorDropdown;

    [SerializeField] private Toggle _disableNonEssentialTooltips;
    [SerializeField] private TextMeshProUGUI _disableNonEssentialTooltipsTm;

    [SerializeField] private Toggle _altDetailsOnEntityTooltipToggle;
    [SerializeField] private TextMeshProUGUI _altDetailsOnEntityTooltipTm;

    [SerializeField] private Toggle _dontEndTurnAutomaticallyToggle;
    [SerializeField] private TextMeshProUGUI _dontEndTurnAutomaticallyTm;

    [Header("Controls")]
    [SerializeField] private PlayerInput _playerInput;
    [SerializeField] private Button _saveInputSettingsButton;
    [SerializeField] private InputRebidingItem[] _inputRebidingItems;

    [Header("Exit")]
    [SerializeField] private Button _mainMenuButton;

    private AudioManager _audioManager;
    private CameraMovementManager _cameraMovementManager;
    private UICameraMovementManager _uiCameraMovementManager;
    private GameState _gameState;
    private PauseMenu _pauseMenu;
    private PostProcessManager _postProcessManager;
    /// <summary>
    /// Set when a rebinding changes; no code in this class reads it.
    /// </summary>
    private bool _controlsChanged;

    /// <summary>
    /// Uses activeInHierarchy, so this is false when _menuObject is active itself but a parent is
    /// inactive.
    /// </summary>
    public bool IsUp => _menuObject.activeInHierarchy;

    #region Initialization method
    /// <summary>
    /// Looks up the scene managers and pushes every stored setting into its UI control. Controls
    /// that store 0–1 fractions are shown on a 0–100 scale, so the stored value is multiplied by
    /// 100.
    /// </summary>
    public void InitializeValues()
    {
        _gameState = FindObjectOfType<GameState>();
        _audioManager = FindObjectOfType<AudioManager>();
        _postProcessManager = FindObjectOfType<PostProcessManager>();
        _cameraMovementManager = FindObjectOfType<CameraMovementManager>();
        // The true argument lets the search include inactive objects, so the UI camera manager is
        // found even while it is disabled.
        _uiCameraMovementManager = FindObjectOfType<UICameraMovementManager>(true);

        // Must run before the fullscreen dropdown is set below: when no 16:9-or-wider resolution
        // exists, GetResolutions removes an option from that dropdown, and DisplayModeToIndex
        // depends on the option count that results.
        GetResolutions(); //Fill resolution list.

        // A stored masterVolume of 0.75, for example, puts the slider at 75.
        _masterVolumeSlider.SetValueWithSliderModify(_gameState.settingsState.masterVolume * 100);
        _musicVolumeSlider.SetValueWithSliderModify(_gameState.settingsState.musicVolume * 100);
        _ambientVolumeSlider.SetValueWithSliderModify(_gameState.settingsState.ambientVolume * 100);
        _sfxVolumeSlider.SetValueWithSliderModify(_gameState.settingsState.sfxVolume * 100);

        _fullscreenDropdown.value = DisplayModeToIndex(_gameState.settingsState.fullscreenMode);
        // The LocalizeDropdown component is given the same index so its selection stays in step
        // with the dropdown value.
        _fullscreenDropdown.GetComponent<LocalizeDropdown>().selectedOptionIndex = DisplayModeToIndex(_gameState.settingsState.fullscreenMode);

        _resolutionDropdown.value = _gameState.settingsState.resolutionIndex;
        _brightnessSlider.SetValueWithSliderModify(_gameState.settingsState.brightness);
        _hudScaleDropdown.value = _gameState.settingsState.hudScaling;

        // These writes assume the dropdown already holds at least three options; texture quality
        // below needs four.
        _hudScaleDropdown.options[0].text = LocUtility.Instance.GetLocStringText("settingsGraphics_hudSize_normal");
        _hudScaleDropdown.options[1].text = LocUtility.Instance.GetLocStringText("settingsGraphics_hudSize_large");
        _hudScaleDropdown.options[2].text = LocUtility.Instance.GetLocStringText("settingsGraphics_hudSize_largest");

        _textureQualityDropdown.value = _gameState.settingsState.textureQuality;

        // Option order High, Medium, Low, VeryLow gives indices 0 to 3, which
        // GraphicsTab_ChangeTextureQuality passes unchanged to masterTextureLimit.
        _textureQualityDropdown.options[0].text = LocUtility.Instance.GetLocStringText("settingsGraphics_High");
        _textureQualityDropdown.options[1].text = LocUtility.Instance.GetLocStringText("settingsGraphics_Medium");
        _textureQualityDropdown.options[2].text = LocUtility.Instance.GetLocStringText("settingsGraphics_Low");
        _textureQualityDropdown.options[3].text = LocUtility.Instance.GetLocStringText("settingsGraphics_VeryLow");

        // Assigning isOn raises the toggle's onValueChanged when the value changes, unlike the
        // SetIsOnWithoutNotify calls further down; the label text is set explicitly in both cases.
        _vSyncToggle.isOn = _gameState.settingsState.vSyncEnabled;
        _vSyncTm.text = _gameState.settingsState.vSyncEnabled ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");

        _cameraGlitchToggle.isOn = _gameState.settingsState.cameraGlitchEnabled;
        _cameraGlitchTm.text = _gameState.settingsState.cameraGlitchEnabled ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");

        _cameraShakingToggle.isOn = _gameState.settingsState.cameraShakingEnabled;
        _cameraShakingTm.text = _gameState.settingsState.cameraShakingEnabled ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");

        _cameraSpeedSlider.SetValueWithSliderModify(_gameState.settingsState.cameraSpeedMultiplier * 100);
        _UiCameraSpeedSlider.SetValueWithSliderModify(_gameState.settingsState.uiCameraSpeedMultiplier * 100);
        // The slider holds 2 × speed − 1, and GameplayTab_SetGameSpeed inverts this as (value + 1)
        // / 2. A stored speed of 1.5 puts the slider at 2 and labels it "1.5".
        _gameSpeedSlider.SetValueWithSliderModify(2 * _gameState.settingsState.transpositionGameSpeed - 1, _gameState.settingsState.transpositionGameSpeed.ToString("0.0"));
        // Opacity stays a 0–1 fraction on the slider; only the label is a percentage, truncated by
        // the int cast, so 0.456 reads "45%".
        _entityWidgetOpacitySlider.SetValueWithSliderModify(_gameState.settingsState.inactiveEntityWidgetOpacity, ((int)(_gameState.settingsState.inactiveEntityWidgetOpacity * 100)).ToString() + "%");

        _lockCursorToCameraScreenToggle.isOn = _gameState.settingsState.cursorConstrainedToGameWindow;
        _lockCursorToCameraScreenTm.text = _gameState.settingsState.cursorConstrainedToGameWindow ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");

        _cursorCameraMovementToggle.isOn = _gameState.settingsState.cursorCameraMovementEnabled;
        _cursorCameraMovementTm.text = _gameState.settingsState.cursorCameraMovementEnabled ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");

        _doubleClickToMove.SetIsOnWithoutNotify(_gameState.settingsState.doubleClickToMove);
        _doubleClickToMoveTm.text = _gameState.settingsState.doubleClickToMove ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");

        _skillPreviewToggle.SetIsOnWithoutNotify(_gameState.settingsState.skillPreviewEnabled);
        _skillPreviewTm.text = _gameState.settingsState.skillPreviewEnabled ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");

        _showSynapseRollToggle.SetIsOnWithoutNotify(_gameState.settingsState.alwaysShowSynapseRoll);
        _showSynapseRollTm.text = _gameState.settingsState.alwaysShowSynapseRoll ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");

        _displayEffectIconsOnApplicationToggle.SetIsOnWithoutNotify(_gameState.settingsState.displayEffectIconOnApplication);
        _displayEffectIconsOnApplicationTm.text = _gameState.settingsState.displayEffectIconOnApplication ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");

        _disableNonEssentialTooltips.isOn = _gameState.settingsState.disableNonEssentialTooltips;
        _disableNonEssentialTooltipsTm.text = _gameState.settingsState.disableNonEssentialTooltips ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");

        _altDetailsOnEntityTooltipToggle.isOn = _gameState.settingsState.altDetailsOnEntityTooltip;
        _altDetailsOnEntityTooltipTm.text = _gameState.settingsState.altDetailsOnEntityTooltip ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");

        _dontEndTurnAutomaticallyToggle.isOn = _gameState.settingsState.dontEndTurnAutomatically;
        _dontEndTurnAutomaticallyTm.text = _gameState.settingsState.dontEndTurnAutomatically ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");

        _lmbBehaviorDropdown.value = (int)_gameState.settingsState.leftClickBehavior;
        _lmbBehaviorDropdown.GetComponent<LocalizeDropdown>().selectedOptionIndex = (int)_gameState.settingsState.leftClickBehavior;

        // The parser's static flag is not part of settingsState, so it is copied from the stored
        // value at startup as well as on toggle.
        DescriptionParser.AlwaysShowItemRolls = _gameState.settingsState.alwaysShowSynapseRoll;
    }
    #endregion

    #region Main methods
    /// <summary>
    /// Opens the menu. Managers are looked up again when their references compare equal to null,
    /// which is the case for destroyed Unity objects. A full initialization runs only the first
    /// time; later calls refresh only game speed and camera shaking from the stored state.
    /// </summary>
    public void Display()
    {
        if (_audioManager == null)
        {
            _audioManager = FindObjectOfType<AudioManager>();
        }

        if (_postProcessManager == null)
        {
            _postProcessManager = FindObjectOfType<PostProcessManager>();
        }

        if (_cameraMovementManager == null)
        {
            _cameraMovementManager = FindObjectOfType<CameraMovementManager>();
        }

        if (_uiCameraMovementManager == null)
        {
            _uiCameraMovementManager = FindObjectOfType<UICameraMovementManager>(true);
        }

        if (_gameState == null)
        {
            InitializeValues();
        }
        else
        {
            // Only these two controls are re-read here; every other control keeps whatever value
            // it had when the menu was last open.
            _gameSpeedSlider.SetValueWithSliderModify(2 * _gameState.settingsState.transpositionGameSpeed - 1, _gameState.settingsState.transpositionGameSpeed.ToString("0.0"));

            _cameraShakingToggle.isOn = _gameState.settingsState.cameraShakingEnabled;
            _cameraShakingTm.text = _gameState.settingsState.cameraShakingEnabled ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");
        }

        // Opens the content of the first tab whose toggle is on. The remaining tabs are left as
        // they are.
        for (var i = 0; i < _tabs.Count; i++)
        {
            if (_tabs[i].toggle.isOn)
            {
                TriggerTab(i);
                break;
            }
        }

        // Returning to the main menu makes no sense when the active scene is already named
        // "MainMenu", so the button is disabled there.
        _mainMenuButton.interactable = SceneManager.GetActiveScene().name != "MainMenu";
        _menuObject.SetActive(true);
    }

    /// <summary>
    /// Closing the menu is the point where the changes made through the callbacks are written out,
    /// through SaveSettings.
    /// </summary>
    public void Hide()
    {
        _menuObject.SetActive(false);
        _gameState.SaveSettings(-1);
    }
    #endregion

    #region Button methods
    /// <summary>
    /// Expects an index into _tabs. An off toggle only hides its content. An on toggle also
    /// switches the shared title to the tab's label key before showing its content.
    /// </summary>
    public void TriggerTab(int index)
    {
        var tab = _tabs[index];

        if (!tab.toggle.isOn)
        {
            tab.go?.SetActive(false);
            return;
        }

        LocUtility.Instance.UpdateLocKey(_tabTitleLs, tab.labelKey, false);

        tab.go?.SetActive(true);
    }
    /// <summary>
    /// Slider values are 0–100 and are stored as 0–1 fractions. A slider at 80 sets the master
    /// multiplier and masterVolume to 0.8 and shows "80".
    /// </summary>
    public void SoundTab_SetMasterVolume(float value)
    {
        SoundTab_SetSoundSlider("master MG", value * 0.01f);
        _masterVolumeSlider.valueTm.text = Mathf.Round(value).ToString();
    }
    public void SoundTab_SetMusicVolume(float value)
    {
        SoundTab_SetSoundSlider("music MG", value * 0.01f);
        _musicVolumeSlider.valueTm.text = Mathf.Round(value).ToString();
    }
    public void SoundTab_SetAmbientVolume(float value)
    {
        SoundTab_SetSoundSlider("ambient MG", value * 0.01f);
        _ambientVolumeSlider.valueTm.text = Mathf.Round(value).ToString();
    }
    public void SoundTab_SetSFXVolume(float value)
    {
        SoundTab_SetSoundSlider("gameplay SFX MG", value * 0.01f);
        _sfxVolumeSlider.valueTm.text = Mathf.Round(value).ToString();
    }
    /// <summary>
    /// The same id string selects both the audio manager's volume group and the settingsState
    /// field. An id not matched below still changes the audio volume but stores nothing.
    /// </summary>
    private void SoundTab_SetSoundSlider(string id, float value)
    {
        _audioManager.ChangeVolumeMultiplier(id, value);

        switch (id)
        {
            case "master MG":
                _gameState.settingsState.masterVolume = value;
                break;
            case "music MG":
                _gameState.settingsState.musicVolume = value;
                break;
            case "ambient MG":
                _gameState.settingsState.ambientVolume = value;
                break;
            case "gameplay SFX MG":
                _gameState.settingsState.sfxVolume = value;
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Maps a dropdown index to a mode by option count. Three options give Exclusive, Borderless
    /// and Windowed. Two options, left after GetResolutions drops the first option, give Borderless
    /// and Windowed. Any other count or index falls back to ExclusiveFullScreen.
    /// </summary>
    public void GraphicsTab_ChangeDisplayMode(int value)
    {
        var setFullscreenMode = FullScreenMode.ExclusiveFullScreen;

        if (_fullscreenDropdown.options.Count == 3)
        {
            switch (value)
            {
                case 0:
                    setFullscreenMode = FullScreenMode.ExclusiveFullScreen;
                    break;
                case 1:
                    setFullscreenMode = FullScreenMode.FullScreenWindow;
                    break;
                case 2:
                    setFullscreenMode = FullScreenMode.Windowed;
                    break;
                default:
                    break;
            }
        }
        else if (_fullscreenDropdown.options.Count == 2)
        {
            switch (value)
            {
                case 0:
                    setFullscreenMode = FullScreenMode.FullScreenWindow;
                    break;
                case 1:
                    setFullscreenMode = FullScreenMode.Windowed;
                    break;
                default:
                    break;
            }
        }

        Screen.fullScreenMode = setFullscreenMode;
        _gameState.settingsState.fullscreenMode = setFullscreenMode;
    }
    public void GraphicsTab_ChangeResolution(int value)
    {
        // The index is valid because the dropdown options and the cached list were built together
        // in GetResolutions.
        var newRes = GetResolutions()[value];

        // When size and stored mode already match the screen, nothing is applied or stored, and
        // the stored index is left unchanged.
        if (Screen.width == newRes.width && Screen.height == newRes.height && Screen.fullScreenMode == _gameState.settingsState.fullscreenMode)
        {
            return;
        }

        // Uses the stored fullscreen mode rather than reading the current one, so a mode change
        // made just before is carried over.
        Screen.SetResolution(newRes.width, newRes.height, _gameState.settingsState.fullscreenMode);

        _gameState.settingsState.resolution = new Position2D(newRes.width, newRes.height);
        _gameState.settingsState.resolutionIndex = value;

        // The search includes inactive objects; when one is found its boundary collider is
        // refreshed for the new screen size.
        FindObjectOfType<OutOfFocusMarksManager>(true)?.UpdateBoundaryCollider();
    }
    /// <summary>
    /// Stores the scale index, then re-initializes every CanvasScalerSettings, inactive ones
    /// included, from the updated state.
    /// </summary>
    public void GraphicsTab_ChangeHUDScale(int value)
    {
        _gameState.settingsState.hudScaling = value;

        foreach (var csc in FindObjectsOfType<CanvasScalerSettings>(true))
        {
            csc.Initialize(_gameState);
        }
    }
    /// <summary>
    /// Brightness is stored in slider units, and the post-process manager receives a hundredth of
    /// it: 50 becomes 0.5.
    /// </summary>
    public void GraphicsTab_SetBrightness(float value)
    {
        _postProcessManager.SetBrightnessValue(value * 0.01f);
        _gameState.settingsState.brightness = value;
        _brightnessSlider.valueTm.text = Mathf.Round(value).ToString();
    }
    public void GraphicsTab_ChangeTextureQuality(int value)
    {
        // In Unity, masterTextureLimit 0 keeps full-size textures and each further step drops one
        // mipmap level, halving resolution.
        QualitySettings.masterTextureLimit = value;
        _gameState.settingsState.textureQuality = value;
    }
    public void GraphicsTab_ToggleVSync(bool isOn)
    {
        // A vSyncCount of 1 waits for every vertical blank, and 0 turns syncing off.
        QualitySettings.vSyncCount = isOn ? 1 : 0;
        _gameState.settingsState.vSyncEnabled = isOn;

        _vSyncTm.text = isOn ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");
    }
    public void GraphicsTab_ToggleCameraGlitch(bool isOn)
    {
        // The preference is stored even when no GlitchManager exists, so it remains set for later
        // scenes.
        _gameState.settingsState.cameraGlitchEnabled = isOn;

        var gm = FindObjectOfType<GlitchManager>(true);

        if (gm != null)
        {
            gm.PlayerEnabledGlitching = isOn;
        }

        _cameraGlitchTm.text = isOn ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");
    }
    public void GraphicsTab_ToggleCameraShaking(bool isOn)
    {
        _gameState.settingsState.cameraShakingEnabled = isOn;
        _cameraShakingTm.text = isOn ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");
    }
    /// <summary>
    /// Builds the cache and the resolution dropdown once. Entries are removed when narrower than
    /// 16:9, wider than 3840 pixels, or repeating a width×height already kept, which happens when
    /// one size is listed at several refresh rates.
    /// </summary>
    public List<Resolution> GetResolutions()
    {
        if (_screenResolutions == null)
        {
            _resolutionDropdown.ClearOptions();
            var options = new List<string>();
            _screenResolutions = Screen.resolutions.ToList();

            for (var i = 0; i < _screenResolutions.Count; i++)
            {
                var res = _screenResolutions[i];
                var option = ResolutionToString(res);
                var resAspectRatio = (float)res.width / res.height;
                var nativeAspectRatio = 16.0f / 9.0f;

                // For example, 1280×1024 (ratio 1.25) is dropped, and 2560×1080 (about 2.37) is
                // kept. Approximately keeps sizes such as 1366×768, whose ratio is only close to
                // 16/9.
                if (!(Mathf.Approximately(resAspectRatio, nativeAspectRatio) || resAspectRatio > nativeAspectRatio)
                    || options.Contains(option)
                    || res.width > 3840)
                {
                    _screenResolutions.RemoveAt(i);
                    // Stepping back after RemoveAt keeps the element that moved into slot i from
                    // being skipped.
                    i--;
                }
                else
                {
                    options.Add(ResolutionToString(res));
                }
            }
            // list is empty if no aspect ratio of 16:9 or wider found
            if (CollectionsUtility.NullOrEmpty(options))
            {
                // Both the dropdown and its LocalizeDropdown lose their first option, the
                // exclusive mode, which leaves the two-option layout that
                // GraphicsTab_ChangeDisplayMode and DisplayModeToIndex handle.
                if (_fullscreenDropdown.options.Count == 3)
                {
                    _fullscreenDropdown.options.RemoveAt(0);
                    _fullscreenDropdown.GetComponent<LocalizeDropdown>().options.RemoveAt(0);
                }
                // Fallback list of fixed 16:9 sizes, largest first; its order becomes the dropdown
                // order.
                _screenResolutions = new List<Resolution>
                {
                    new Resolution { width = 1920, height = 1080 },
                    new Resolution { width = 1600, height = 900 },
                    new Resolution { width = 1366, height = 768 },
                    new Resolution { width = 1280, height = 720 },
                    new Resolution { width = 1024, height = 576 },
                    new Resolution { width = 960, height = 540 },
                    new Resolution { width = 640, height = 360 },
                };

                for (var i = 0; i < _screenResolutions.Count; i++)
                {
                    options.Add(ResolutionToString(_screenResolutions[i]));
                }
            }
            _resolutionDropdown.AddOptions(options);
        }

        return _screenResolutions;
    }
    /// <summary>
    /// Chooses a resolution index without applying it to the screen. The search tries the monitor's
    /// current size first, then 1280×720, then index 0.
    /// </summary>
    public void SetDefaultResolution()
    {
        var screenRes = Screen.currentResolution;
        var index = GetResolutions().FindIndex(x => screenRes.width == x.width && screenRes.height == x.height);

        if (index == -1)
        {
            // FindIndex returns −1 when 1280×720 is missing, and Max turns that into 0, the first
            // entry.
            index = Mathf.Max(GetResolutions().FindIndex(x => Mathf.Approximately(x.width, 1280) && Mathf.Approximately(x.height, 720)), 0);
        }

        var newRes = GetResolutions()[index];
        _gameState.settingsState.resolution = new Position2D(newRes.width, newRes.height);
        _gameState.settingsState.resolutionIndex = index;
    }
    /// <summary>
    /// Windowed maps to 2, Borderless to 1 and anything else to 0. With two options every index
    /// moves down one and is clamped at 0, so Windowed becomes 1 and Exclusive becomes 0
    /// (Borderless).
    /// </summary>
    private int DisplayModeToIndex(FullScreenMode mode)
    {
        var index = mode == FullScreenMode.Windowed ? 2 : mode == FullScreenMode.FullScreenWindow ? 1 : 0;
        return _fullscreenDropdown.options.Count == 2 ? Mathf.Max(index - 1, 0) : index;
    }
    /// <summary>
    /// The resulting "1920x1080" text is both the dropdown label and the key GetResolutions uses to
    /// spot duplicates.
    /// </summary>
    private string ResolutionToString(Resolution res)
    {
        return res.width.ToString() + "x" + res.height.ToString();
    }
    /// <summary>
    /// A slider value of 100 stores a multiplier of 1.0; the camera manager is told to refresh only
    /// when one exists.
    /// </summary>
    public void GameplayTab_SetCameraSpeed(float value)
    {
        _cameraSpeedSlider.valueTm.text = Mathf.Round(value).ToString();
        _gameState.settingsState.cameraSpeedMultiplier = value * 0.01f;

        if (_cameraMovementManager != null)
        {
            _cameraMovementManager.UpdateCameraSpeed();
        }
    }
    public void GameplayTab_SetUICameraSpeed(float value)
    {
        _UiCameraSpeedSlider.valueTm.text = Mathf.Round(value).ToString();
        _gameState.settingsState.uiCameraSpeedMultiplier = value * 0.01f;

        if (_uiCameraMovementManager != null)
        {
            _uiCameraMovementManager.UpdateCameraSpeed();
        }
    }
    /// <summary>
    /// This method does not write settingsState here; it passes the mapped speed, (value + 1) / 2,
    /// to GameFlowManager. A slider at 0 gives 0.5.
    /// </summary>
    public void GameplayTab_SetGameSpeed(float value)
    {
        _gameSpeedSlider.valueTm.text = (((value + 1) / 2).ToString("0.0"));
        GameFlowManager.Instance.SetTranspositionTimeFlowMultiplier((value + 1) / 2);
    }
    public void GameplayTab_SetEntityWidgetOpacity(float value)
    {
        _entityWidgetOpacitySlider.valueTm.text = ((int)(value * 100)).ToString() + "%";
        _gameState.settingsState.inactiveEntityWidgetOpacity = value;
    }
    /// <summary>
    /// In the editor the cursor is never confined, and the stored setting is forced to false as
    /// well.
    /// </summary>
    public void GameplayTab_ToggleLockCursorToGameWindow(bool on)
    {
        if (Application.isEditor)
        {
            on = false;
        }

        _gameState.settingsState.cursorConstrainedToGameWindow = on;
        Cursor.lockState = on ? CursorLockMode.Confined : CursorLockMode.None;

        _lockCursorToCameraScreenTm.text = on ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");
    }
    public void GameplayTab_ToggleCursorCameraMovement(bool on)
    {
        _gameState.settingsState.cursorCameraMovementEnabled = on;
        _cameraMovementManager?.UpdateCursorCameraMovement();
        _cursorCameraMovementTm.text = on ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");
    }
    public void GameplayTab_ToggleDoubleClickToMove(bool on)
    {
        _gameState.settingsState.doubleClickToMove = on;
        _doubleClickToMoveTm.text = on ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");
    }
    public void GameplayTab_ToggleSkillPreview(bool on)
    {
        _gameState.settingsState.skillPreviewEnabled = on;
        _skillPreviewTm.text = on ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");
    }
    public void GameplayTab_ToggleAlwaysShowSynapseRoll(bool on)
    {
        _gameState.settingsState.alwaysShowSynapseRoll = on;
        DescriptionParser.AlwaysShowItemRolls = on;
        _showSynapseRollTm.text = on ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");
    }
    public void GameplayTab_ToggleShowEffectIconOnApplication(bool on)
    {
        _gameState.settingsState.displayEffectIconOnApplication = on;
        _displayEffectIconsOnApplicationTm.text = on ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");
    }
    /// <summary>
    /// The dropdown index is cast straight to LeftClickBehavior, so the dropdown's options must
    /// follow the enum's order.
    /// </summary>
    public void GameplayTab_ChangeLmbBehavior(int value)
    {
        _gameState.settingsState.leftClickBehavior = (LeftClickBehavior)value;
    }
    public void GameplayTab_ToggleDisableNonEssentialTooltips(bool on)
    {
        _gameState.settingsState.disableNonEssentialTooltips = on;
        _disableNonEssentialTooltipsTm.text = on ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");
    }
    public void GameplayTab_ToggleAltDetailsOnEntityTooltip(bool on)
    {
        _gameState.settingsState.altDetailsOnEntityTooltip = on;
        _altDetailsOnEntityTooltipTm.text = on ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");
    }
    public void GameplayTab_ToggleDontEndTurnAutomatically(bool on)
    {
        _gameState.settingsState.dontEndTurnAutomatically = on;
        _dontEndTurnAutomaticallyTm.text = on ? LocUtility.Instance.GetLocStringText("label_Enabled") : LocUtility.Instance.GetLocStringText("label_Disabled");
    }
    #endregion

    #region Controls methods
    /// <summary>
    /// Called when a binding is edited; it enables Save so the new overrides can be persisted.
    /// </summary>
    public void NotifyInputSettingChange()
    {
        _controlsChanged = true;
        _saveInputSettingsButton.interactable = true;
    }
    /// <summary>
    /// Clears the stored binding string, loads overrides from it, saves at once, then redraws every
    /// rebinding row so its displayed binding matches.
    /// </summary>
    public void RestoreDefaultInputSettings()
    {
        _saveInputSettingsButton.interactable = false;
        _gameState.settingsState.controlsBinding = "";
        _playerInput.actions.LoadBindingOverridesFromJson(_gameState.settingsState.controlsBinding);
        _gameState.SaveSettings(-1);

        foreach (var irb in _inputRebidingItems)
        {
            irb.UpdateBindingDisplay();
        }
    }
    /// <summary>
    /// Serializes the current binding overrides of the PlayerInput's actions as JSON and persists
    /// them with the rest of the settings.
    /// </summary>
    public void SaveInputSettings()
    {
        _saveInputSettingsButton.interactable = false;
        var mods = _playerInput.actions.SaveBindingOverridesAsJson();
        _gameState.settingsState.controlsBinding = mods;
        _gameState.SaveSettings(-1);
    }
    #endregion

    #region Footer buttons
    /// <summary>
    /// Hide runs first, so settings are saved and the menu closed before the pause menu takes over;
    /// the PauseMenu reference is looked up lazily on first use.
    /// </summary>
    public void BackToMainMenu()
    {
        Hide();

        if (_pauseMenu == null)
        {
            _pauseMenu = FindObjectOfType<PauseMenu>();
        }

        _pauseMenu.BackToMainMenu();
    }
    public void QuitToDesktop()
    {
        // Saved before quitting, because Hide is not called on this path.
        _gameState.SaveSettings(-1);
        Application.Quit();
    }
    #endregion
}
