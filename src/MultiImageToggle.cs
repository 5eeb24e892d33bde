using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ExtraToggleTarget;

/// <summary>
/// This fancy little script aims to give more customisation options than a basic <see cref="Image"/> on to toggle state transitions.
/// </summary>
[RequireComponent(typeof(Toggle))]
[RequireComponent(typeof(EventTrigger))]
public class MultiImageToggle : MonoBehaviour
{
    private Toggle _toggle;
    public List<ExtraToggleTarget> extraToggleTargets = new List<ExtraToggleTarget>();
    public List<ExtraToggleTarget> hoverTargets = new List<ExtraToggleTarget>();

    [SerializeField]
    private bool _isEnabled;

    [SerializeField]
    private bool _manualStateChange;

    #region Unity Methods
    private void Awake()
    {
        _toggle = GetComponent<Toggle>();
        // With manual state change, the toggle's own value changes are not forwarded; callers must
        // call ToggleState themselves.
        if(!_manualStateChange)
        {
            _toggle.onValueChanged.AddListener(ToggleState);
        }
        // Initial colors are captured before any state is applied, so ResetColor returns to the
        // authored colors and not the on/off ones.
        foreach(ExtraToggleTarget target in hoverTargets)
        {
            target.SetInitialGraphicsColor();
        }
        foreach(ExtraToggleTarget target in extraToggleTargets)
        {
            target.SetInitialGraphicsColor();
        }
        // Applies the starting toggle value at once; it has no effect unless _isEnabled is already
        // set in the inspector.
        ToggleState(_toggle.isOn);

        // Hover entries are added in code, so the EventTrigger does not need them configured by
        // hand.
        EventTrigger eventTrigger = GetComponent<EventTrigger>();
        EventTrigger.Entry enterTrigger = new EventTrigger.Entry();
        enterTrigger.eventID = EventTriggerType.PointerEnter;
        enterTrigger.callback.AddListener(data => ToggleHover(true));
        eventTrigger.triggers.Add(enterTrigger);

        EventTrigger.Entry exitTrigger = new EventTrigger.Entry();
        exitTrigger.eventID = EventTriggerType.PointerExit;
        exitTrigger.callback.AddListener(data => ToggleHover(false));
        eventTrigger.triggers.Add(exitTrigger);
    }
    #endregion

    /// <summary>
    /// Enables or disables this component.
    /// </summary>
    /// <param name="on"></param>
    public void ToggleComponent(bool on)
    {
        if(on == true)
        {
            EnableComponent();
        }
        else
        {
            DisableComponent();
        }
    }
    private void EnableComponent()
    {
        _isEnabled = true;
    }
    private void DisableComponent()
    {
        // Disabling restores the captured colors on every target, which undoes both hover and
        // on/off tinting.
        _isEnabled = false;
        foreach(ExtraToggleTarget target in hoverTargets)
        {
            target.ResetColor();
        }
        foreach(ExtraToggleTarget target in extraToggleTargets)
        {
            target.ResetColor();
        }
    }
    /// <summary>
    /// Change the state of this toggle (regardless of the internal toggle state).
    /// This method is most likely used to directly put this toggle on the on state (or off), instead of simply toggling it.
    /// </summary>
    /// <param name="isOn"></param>
    public void ToggleState(bool isOn)
    {
        // While disabled, state changes are ignored entirely and not replayed on re-enable.
        if(!_isEnabled)
            return;

        if(extraToggleTargets == null)
            return;

        foreach(ExtraToggleTarget target in extraToggleTargets)
        {
            target.SwapToState(isOn);
        }
    }
    /// <summary>
    /// Transition the current hover state using the defined values.
    /// </summary>
    private void ToggleHover(bool isOn)
    {
        if(!_isEnabled)
            return;

        // This checks extraToggleTargets, while the loop below goes over hoverTargets.
        if(extraToggleTargets == null)
            return;

        foreach(ExtraToggleTarget hoverTarget in hoverTargets)
        {
            hoverTarget.SwapToState(isOn);
        }
    }
}
