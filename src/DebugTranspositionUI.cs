/*
 * Singleton holding debug display switches for the transposition scene: hiding the HUD, hiding
 * hover tooltips, unbinding the camera, and a flag that suppresses the introduction map name.
 * Awake records the tooltips' original parents so they can be restored later, and finds the debug
 * panel.
 */
using Mitevel.Debugging;
using Mitevel.Patterns;
using UnityEngine;
using UnityEngine.InputSystem;

public class DebugTranspositionUI : Singleton<DebugTranspositionUI>
{
    public bool DisableIntroductionMapName { get; private set; } = false;

    [SerializeField] private GameObject _hud;
    [SerializeField] private Transform _hoverTooltipConcealer;
    [SerializeField] private GameObject _entityHoverTooltip; 
    [SerializeField] private GameObject _tileHoverTooltip;
    [SerializeField] private CameraMovementManager _cameraMovementManager;

    private Transform _defaultEntityHoverTooltipParentTransform;
    private Transform _defaultTileHoverTooltipParentTransform;

    private DebugPanel _debugPanel;

    private void Awake()
    {
        _defaultEntityHoverTooltipParentTransform = _entityHoverTooltip.transform.parent;
        _defaultTileHoverTooltipParentTransform = _tileHoverTooltip.transform.parent;

        _debugPanel = FindObjectOfType<DebugPanel>();
    }

    private void Update()
    {
        // Ctrl+H goes through the debug panel rather than calling ToggleHideHud directly, and only
        // in debug mode when a panel was found.
        if (Singleton<DebugParameters>.Instance.DebugMode && Keyboard.current.leftCtrlKey.isPressed && Keyboard.current.hKey.wasPressedThisFrame && _debugPanel != null)
        {
            _debugPanel.ShortcutToggleHideHud();
        }
    }

    public void ToggleHideHud(bool isOn)
    {
        // isOn means hidden, so the HUD's active state is its inverse.
        _hud.SetActive(!isOn);
    }

    public void ToggleHideHoverTooltips(bool isOn)
    {
        // Tooltips are hidden by reparenting them under the concealer, not by deactivating them;
        // turning this off puts them back under the parents cached in Awake.
        if (!isOn)
        {
            _entityHoverTooltip.transform.SetParent(_defaultEntityHoverTooltipParentTransform);
            _tileHoverTooltip.transform.SetParent(_defaultTileHoverTooltipParentTransform);
        }
        else
        {
            _entityHoverTooltip.transform.SetParent(_hoverTooltipConcealer);
            _tileHoverTooltip.transform.SetParent(_hoverTooltipConcealer);
        }
    }

    public void ToggleUnboundCamera(bool isOn)
    {
        _cameraMovementManager.unbound = isOn;
    }

    public void ToggleDisableIntroductionMapName(bool isDisabled)
    {
        DisableIntroductionMapName = isDisabled;
    }
}
