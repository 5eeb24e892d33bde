/*
 * Shows and hides a map menu with two sub-menus, the area map at index 0 and the broadcast menu at
 * index 1, chosen through toggles. Display reopens whichever sub-menu was last selected, and Hide
 * closes it before deactivating the menu object. It also holds one callback observer and forwards
 * notifications to it.
 */
using UnityEngine.UI;
using UnityEngine;
using System;

public class MapMainMenu : Menu, ICallbackSubject
{

    [SerializeField] private BroadcastSubMenu _broadcastSubMenu;
    [SerializeField] private AreaMapMenu _areaMapMenu;
    [SerializeField] private Toggle _broadcastToggle;
    [SerializeField] private Toggle _areaMapToggle;
    [SerializeField] CanvasGroup _areaMapToggleCanvasGroup;
    [SerializeField] private MultiImageToggle[] _tabMultiImageToggles;

    private int _currentSubMenu;

    private ICallbackObserver callbackObserver;

    public bool IsUp { get => this._menuObject.activeInHierarchy; }
    public override void Display()
    {
        this._menuObject.SetActive(true);
        SwitchSubMenu(_currentSubMenu);

    }

    public override void Hide()
    {

        if (_currentSubMenu == 0)
            _areaMapMenu.Hide();
        else if (_currentSubMenu == 1)
            _broadcastSubMenu.Hide();
        this._menuObject.SetActive(false);

    }

    public void SwitchSubMenu(int index)
    {

        // A sub-menu is swapped in only when its toggle is on, but the index is stored regardless,
        // so a call for an unchecked toggle changes what Display reopens later without changing
        // what is shown now.
        if(index == 0 && _areaMapToggle.isOn)
        {
            _broadcastSubMenu.Hide();
            _areaMapMenu.Display();
        }
        else if(index == 1 && _broadcastToggle.isOn)
        {
            _areaMapMenu.Hide();
            _broadcastSubMenu.Display();
        }
            
        this._currentSubMenu = index;
    }

    public void ToggleSubMenuToggles(bool enabled)
    {
        _areaMapToggleCanvasGroup.interactable = enabled;
    }

    public void ToggleBroadcastToggleInteractability(bool state)
    {
        _broadcastToggle.interactable = state;
    }


    public void Attach(ICallbackObserver observer)
    {
        this.callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        // Clears the observer whatever argument is passed.
        this.callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, Action callback)
    {

        if (this.callbackObserver == null)
            return;

        this.callbackObserver.Update(tag, subject, callback);

    }

}
