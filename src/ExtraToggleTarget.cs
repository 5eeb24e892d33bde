using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Class used to store information about a toggle transition target during a state change.
/// </summary>
[Serializable]
public class ExtraToggleTarget
{
   [Serializable]
   public enum TransitionType
   {
      colorSwap,
      toggleState
   }
   public Graphic graphic;
   public TransitionType transitionType;
   public ToggleTargetState on;
   public ToggleTargetState off;

   private Color _initialGraphicsColor;

   /// <summary>
   /// Sets the current <see cref="Graphic"/> element according to the settings of the <see cref="ToggleTargetState"/> corresponding to the given state.
   /// </summary>
   /// <param name="isOn"></param>
   public void SwapToState(bool isOn)
   {
      ToggleTargetState targetState = isOn ? on : off;

      // Only the field matching the transition type is used; the other field of the state is
      // ignored.
      switch(transitionType)
      {
         case TransitionType.colorSwap:
            graphic.color = targetState.targetColor;
            break;
         case TransitionType.toggleState:
            // toggleState shows or hides the whole GameObject rather than changing its color.
            graphic.gameObject.SetActive(targetState.targetState);
            break;
      }
   }
   /// <summary>
   /// Resets the <see cref="Graphic"/> color to the initial value.
   /// </summary>
   public void ResetColor()
   {
      graphic.color = _initialGraphicsColor;
   }
   /// <summary>
   /// Sets the initial color for this <see cref="Graphic"/>.<br></br>
   /// <b>Should not be called when a (permanent) tint is set on the container.</b>
   /// </summary>
   public void SetInitialGraphicsColor()
   {
      _initialGraphicsColor = graphic.color;
   }
}
/// <summary>
/// This object allows to specify the nature of the toggle target state change.<br></br>
/// If the given transition type is "colorSwap", the <see cref="targetColor"/> field can be filled.<br></br>
/// If the given transition type is "toggleState", the <see cref="targetState"/> field can be filled.
/// </summary>
[Serializable]
public class ToggleTargetState
{
   /// <summary>
   /// Only one of these is used, chosen by the target's transition type.
   /// </summary>
   public Color targetColor;
   public bool targetState;

   public ToggleTargetState(Color targetColor)
   {
      this.targetColor = targetColor;
   }
   public ToggleTargetState(bool targetState)
   {
      this.targetState = targetState;
   }
   public ToggleTargetState() { }
}
