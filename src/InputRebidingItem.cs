/*
 * Shows and interactively rebinds one input action from the PlayerInput's action asset, or just
 * one binding of it picked by BindingIndex when type is Composite. Awake sets the name's
 * localization key and the current binding text. RebindInput disables the action and starts a
 * rebinding operation; its complete or cancel callback hides the prompt panel and re-enables the
 * action. On completion the labels are also refreshed and the settings menu is notified. Every
 * method looks the action up again by _inputId, and an unknown id makes Awake, RebindInput and
 * UpdateBindingDisplay return without changing anything.
 */
using System;
using Mitevel.Patterns;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Localization.Components;

public class InputRebidingItem : MonoBehaviour {
    /// <summary>
    /// Holds the operation most recently started by RebindInput so that OnDestroy can dispose it.
    /// </summary>
    private InputActionRebindingExtensions.RebindingOperation RebindingOperation;

    /// <summary>
    /// Button works on the action's bindings as a whole; Composite works only on
    /// action.bindings[BindingIndex].
    /// </summary>
    public enum Type { Button, Composite }

    [SerializeField] private SettingsMenu _settingsMenu;
    [SerializeField] protected PlayerInput _playerInput;
    [SerializeField] protected string _inputId;
    [SerializeField] protected LocalizeStringEvent _inputNameText;
    [SerializeField] protected TextMeshProUGUI _inputKeybindText;
    [SerializeField] protected GameObject _pressKeyPanel;

    public Type type;

    /// <summary>
    /// Read only in Composite mode, as the index into action.bindings and as the rebind target; an
    /// index at or past the binding count throws wherever it is read.
    /// </summary>
    [Header("Composite Action")]
    [Range(0, 25)]
    public int BindingIndex;

    private void Awake() {
        // Falls back to the first PlayerInput found in the scene when none is assigned in the
        // inspector.
        if (_playerInput == null) _playerInput = FindObjectOfType<PlayerInput>();

        var action = _playerInput.actions.FindAction(_inputId);
        if (action == null) return;

        if (type == Type.Button) {
            // The key is built from the action name, so an action "Jump" gives
            // "inputSettingName_Jump".
            LocUtility.Instance.UpdateLocKey(_inputNameText, "inputSettingName_" + action.name);
            _inputKeybindText.text = action.GetBindingDisplayString();
        }
        else if (type == Type.Composite) {
            // The binding's part name is appended, so part "up" of action "Move" gives
            // "inputSettingName_Move_up".
            LocUtility.Instance.UpdateLocKey(_inputNameText,
                "inputSettingName_" + action.name + "_" + action.bindings[BindingIndex].name);
            _inputKeybindText.text = action.bindings[BindingIndex].ToDisplayString();
        }
    }

    public void RebindInput() {
        var action = _playerInput.actions.FindAction(_inputId);
        if (action == null) return;
        // The action is disabled before the interactive rebind and re-enabled in
        // RebindComplete or RebindCanceled.
        action.Disable();
        _pressKeyPanel.SetActive(true);

        if (type == Type.Button) {
            // With no target binding set, mouse controls are skipped and Escape cancels. After a
            // first match the operation waits 0.1 s for a better match before it completes.
            RebindingOperation = action.PerformInteractiveRebinding()
                .WithControlsExcluding("Mouse")
                .WithCancelingThrough("<Keyboard>/escape")
                .OnMatchWaitForAnother(0.1f)
                .OnComplete(operation => RebindComplete())
                .OnCancel(operation => RebindCanceled())
                .Start();
        }
        else if (type == Type.Composite) {
            // Same settings as the Button branch, but WithTargetBinding limits the change to the
            // selected part of the composite.
            RebindingOperation = action.PerformInteractiveRebinding()
                .WithControlsExcluding("Mouse")
                .WithCancelingThrough("<Keyboard>/escape")
                .WithTargetBinding(BindingIndex)
                .OnMatchWaitForAnother(0.1f)
                .OnComplete(operation => RebindComplete())
                .OnCancel(operation => RebindCanceled())
                .Start();
        }
    }

    /// <summary>
    /// Hides the prompt and re-enables the action; the display is not refreshed.
    /// </summary>
    public void RebindCanceled() { _pressKeyPanel.SetActive(false); _playerInput.actions.FindAction(_inputId)?.Enable(); }

    /// <summary>
    /// Hides the panel before the lookup, so the prompt closes even if the action can no longer be
    /// found. It repeats Awake's label update so that the new binding shows, and it notifies the
    /// settings menu only after a successful rebind.
    /// </summary>
    public void RebindComplete() {
        _pressKeyPanel.SetActive(false);
        var action = _playerInput.actions.FindAction(_inputId);
        if (action == null) return;
        action.Enable();

        if (type == Type.Button) {
            LocUtility.Instance.UpdateLocKey(_inputNameText, "inputSettingName_" + action.name);
            _inputKeybindText.text = action.GetBindingDisplayString();
        }
        else if (type == Type.Composite) {
            LocUtility.Instance.UpdateLocKey(_inputNameText,
                "inputSettingName_" + action.name + "_" + action.bindings[BindingIndex].name);
            _inputKeybindText.text = action.bindings[BindingIndex].ToDisplayString();
        }
        _settingsMenu.NotifyInputSettingChange();
    }

    /// <summary>
    /// Refreshes only the binding text and leaves the localized name alone, for use when bindings
    /// change outside this item.
    /// </summary>
    public void UpdateBindingDisplay() {
        var action = _playerInput.actions.FindAction(_inputId);
        if (action == null) return;
        if (type == Type.Button) {
            _inputKeybindText.text = action.GetBindingDisplayString();
        }
        else if (type == Type.Composite) {
            _inputKeybindText.text = action.bindings[BindingIndex].ToDisplayString();
        }
    }

    /// <summary>
    /// Disposes the last rebinding operation, if any, when the item is destroyed.
    /// </summary>
    private void OnDestroy() { RebindingOperation?.Dispose(); }
}
