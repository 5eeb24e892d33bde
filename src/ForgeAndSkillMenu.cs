/*
 * Hosts three tabbed sub-menus, each bound to a Toggle: index 0 for neural shaping, 1 for skills
 * and 2 for fusion. It reports opening and closing to a single attached observer. SwitchSubMenu
 * shows the chosen sub-menu and hides the others, but only for a tab whose toggle is on and whose
 * FTUE action is not locked; a locked tab is switched back to the last open one. Hide closes an
 * open crafted-skill panel before it closes the menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.Patterns;

public class ForgeAndSkillMenu : Menu, ICallbackSubject
{
    [SerializeField] private NeuralShapingSubMenu _neuralShapingSubMenu;
    [SerializeField] private SkillSubMenu _skillSubMenu;
    [SerializeField] private NeuralFusionSubMenu _neuralFusionSubMenu;
    [SerializeField] private Toggle _forgeToggle;
    [SerializeField] private Toggle _fusionToggle;
    [SerializeField] private Toggle _skillsToggle;
    [SerializeField] private GameObject _skillToggleExclamationMark;
    [SerializeField] private GameObject _synapsesInventoryGO;
    [SerializeField] private MultiImageToggle[] _tabMultiImageToggles;
    
    private int _currentSubMenu;
    private ICallbackObserver callbackObserver;
    public bool IsUp => _menuObject.activeInHierarchy;
    /// <summary>
    /// True only while the neural shaping tab is current and its crafted skill panel is shown.
    /// </summary>
    public bool IsCraftedSkillUp => _currentSubMenu == 0 && _neuralShapingSubMenu.IsCraftedSkillPanelUp;

    public override void Display()
    {
        _menuObject.SetActive(true);
        // The mark shows only if the skills tab is interactable and at least one skill in the
        // inventory is flagged new.
        SetSkillToggleExclamationMark(_skillsToggle.interactable && _skillSubMenu.GameState.characterState.skillInventory.ItemList.Find(x => x.IsNew) != null);
        // Re-displays whichever tab was open last, which is 0 on first display.
        SwitchSubMenu(_currentSubMenu);
        CallbackNotify("Toggle neural shaping menu", true, null);
    }

    public override void Hide()
    {
        if (_currentSubMenu == 0)
        {
            // A shown crafted skill panel uses up one Hide call on its own, leaving the menu open
            // and the observer not notified.
            if (_neuralShapingSubMenu.IsCraftedSkillPanelUp)
            {
                _neuralShapingSubMenu.HideCraftedSkillTooltip();
                return;
            }
                
            _neuralShapingSubMenu.Hide();
        }
        else if (_currentSubMenu == 1)
            _skillSubMenu.Hide();
        else if (_currentSubMenu == 2)
            _neuralFusionSubMenu.Hide();
        
        CallbackNotify("Toggle neural shaping menu", false, null);
        _menuObject.SetActive(false);
    }

    public void SwitchSubMenu(int index)
    {
        // Calls for a tab whose toggle is off are ignored, so a tab being switched off does
        // nothing. Any index other than 0, 1 or 2 skips this check and takes the fusion branch.
        if (index == 0 && !_forgeToggle.isOn || (index == 1 && !_skillsToggle.isOn || (index == 2 && !_fusionToggle.isOn)))
            return;
        
        if (FTUEActionManager.IsFtueActionLocked(new FTUEActionCheckParam("Opened neural shaping submenu", index)))
        {
            // Instead of switching, the previous tab is re-selected in a coroutine.
            CoroutineManager.Instance.CallCoroutine(SwapBackToTab(_currentSubMenu));
            return;
        }
        
        if (index == 0)
        {
            _skillSubMenu.Hide();
            _neuralFusionSubMenu.Hide();
            _synapsesInventoryGO.SetActive(true);
            _neuralShapingSubMenu.Display();
        }
        else if (index == 1)
        {
            _neuralShapingSubMenu.HideCraftedSkillTooltip();
            _neuralShapingSubMenu.Hide();
            _neuralFusionSubMenu.Hide();
            _synapsesInventoryGO.SetActive(false);
            _skillSubMenu.Display();
        }
        else
        {
            _neuralShapingSubMenu.HideCraftedSkillTooltip();
            _neuralShapingSubMenu.Hide();
            _skillSubMenu.Hide();
            _synapsesInventoryGO.SetActive(true);
            _neuralFusionSubMenu.Display();
        }
        
        // Stored only after a successful switch, so a refused or locked call leaves the previous
        // tab as current.
        _currentSubMenu = index;
    }

    public void ClickSubMenuTab(int index)
    {
        if (index == 0)
            _forgeToggle.isOn = true;
        else if (index == 1)
            _skillsToggle.isOn = true;
        else
            _fusionToggle.isOn = true;
    }
    
    /// <summary>
    /// The previous toggle is turned on at once; after the end of the frame, only the tab image
    /// toggle at that index is set on and all others off.
    /// </summary>
    private IEnumerator SwapBackToTab(int index)
    {
        ClickSubMenuTab(index);
        yield return new WaitForEndOfFrame();
        
        for (int i = 0; i < _tabMultiImageToggles.Length; i++)
        {
            if (i == index)
                _tabMultiImageToggles[i].ToggleState(true);
            else
                _tabMultiImageToggles[i].ToggleState(false);
        }
    }
    
    public void SetSkillToggleExclamationMark(bool state)
    {
        _skillToggleExclamationMark.SetActive(state);
    }

    public void ToggleSkillToggleInteractability(bool state)
    {
        _skillsToggle.interactable = state;
    }
    
    public void ToggleFusionToggleInteractability(bool state)
    {
        _fusionToggle.interactable = state;
    }
    
    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }
    
    public void Detach(ICallbackObserver observer)
    {
        // Clears the observer whatever argument is given.
        callbackObserver = null;
    }
    
    public void CallbackNotify(string tag, object subject, Action callback)
    {
        // Does nothing while no observer is attached.
        if (callbackObserver == null)
            return;
        
        callbackObserver.Update(tag, subject, callback);
    }
}
