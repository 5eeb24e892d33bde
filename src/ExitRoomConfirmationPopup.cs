/*
 * Confirmation popup for leaving a room. Display stores the exit callback, shows the menu and
 * soft-locks input. Exit runs the callback and then Hide, which releases that lock by its id and
 * clears the callback.
 */
using System;
using UnityEngine;
using Mitevel.Patterns;

public class ExitRoomConfirmationPopup : Singleton<ExitRoomConfirmationPopup>
{
    [SerializeField]
    private GameObject _menuObject;

    private UIManager _uiManager;
    private int _lockId = -1;
    private Action _callbackOnExit;

    public void Display(Action callback)
    {
        _callbackOnExit = callback;
        _menuObject.SetActive(true);
        _lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.SOFT_LOCKED);
    }

    public void Exit()
    {
        _callbackOnExit?.Invoke();
        Hide();
    }
    public void Hide()
    {
        GameFlowManager.Instance.ReleaseLockLevel(_lockId);
        _menuObject.SetActive(false);
        _callbackOnExit = null;
    }
}
