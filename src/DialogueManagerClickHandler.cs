/*
 * Sends pointer-down on this object to the parent DialogueManager's ProcessNextInput, so a click
 * completes or advances the current line; the enter and exit hooks do nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DialogueManagerClickHandler : EventHandlerCustom
{
  private DialogueManager _dialogueManager;
  #region Unity methods
  private void Start()
  {
    _dialogueManager = GetComponentInParent<DialogueManager>();
    _pointerDownAction = _dialogueManager.ProcessNextInput;
    _pointerEnterAction = DebugEnter;
    _pointerExitAction = DebugExit;
  }
  #endregion

  #region Debug
  public void DebugEnter()
  {
  }
  public void DebugExit()
  {
  }
  #endregion
}
