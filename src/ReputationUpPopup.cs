/*
 * Shows the level-up popup for the current area's reputation and locks input until it is closed.
 * Display reads the level from scheduledReputationThresholdReach and plays a sound. It notifies
 * observers with an AreaReputation so reputation objectives can match it, and asks the area map to
 * unlock travel for that level. CloseButton hides the panel, releases the lock and runs the stored
 * callback once. Display depends on references found in Start.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using Mitevel.Patterns;

public class ReputationUpPopup : MonoBehaviour, ISubject
{
    private GameState _gameState;
    /// <summary>
    /// -1 means no lock is held.
    /// </summary>
    private int _lockId = -1;
    private AreaMapMenu _areaMapMenu;
    private AudioManager _audioManager;
    
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private GameObject _panelObject;
    [SerializeField] private TextMeshProUGUI _reputationTm;
    [SerializeField] private LocalizeStringEvent _reputationLs;
    [SerializeField] private LocalizeStringEvent _areaLabelLs;
    private Action _callback;

    private void Start()
    {
        _gameState = FindObjectOfType<GameState>();
        _areaMapMenu = FindObjectOfType<AreaMapMenu>();
        _audioManager = FindObjectOfType<AudioManager>();
    }

    public void Display(Action callback)
    {
        _callback = callback;
        // The lock id is kept so CloseButton releases exactly this lock.
        _lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        var reputationLevel = _gameState.hubState.scheduledReputationThresholdReach;
        Singleton<LocUtility>.Instance.UpdateLocVar(_areaLabelLs, "areaName", Singleton<LocUtility>.Instance.GetLocStringText(DescriptionParser.GetNameLocKeyFromArea(_gameState.hubState.currentArea.Name)));
        Singleton<LocUtility>.Instance.UpdateLocKey(_reputationLs, DescriptionParser.GetReputationLocKey(reputationLevel), false);
        _reputationTm.color = _uiGraphicsSo.GetQualityColor((Quality)reputationLevel);
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Reputation level up");
        
        _panelObject.SetActive(true);
        Notify("Reached reputation in area", new AreaReputation(_gameState.hubState.currentArea.Id, reputationLevel));

        _areaMapMenu.CheckUnlockAreaTravel(reputationLevel);
    }

    public void CloseButton()
    {
        _panelObject.SetActive(false);
        Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
        _lockId = -1;
        // Cleared after the call so a second close does not run it again.
        _callback?.Invoke();
        _callback = null;
    }

    #region ISubject

    private List<IObserver> observers;

    public void Attach(IObserver observer)
    {
        observers ??= new List<IObserver>();
        observers.Add(observer);
    }

    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }

    public void Notify(string tag, object obj)
    {
        // With no observers attached, notifications are dropped.
        if (observers == null)
        {
            return;
        }
        
        foreach (IObserver observer in observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }

    #endregion

}
