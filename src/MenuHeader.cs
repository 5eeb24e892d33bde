/*
 * Runs switching between the hub's menus. Each eMenu value maps to a MenuHeaderMenuObject built
 * from the serialized _menus and _menuToggles arrays, and DisplayedMenu records which one is open.
 * Initialize must run first: it reads GameState and applies saved menu and sub-menu locks. A menu
 * opens through InteractibleClick, which locks the header, asks the callback observer to zoom,
 * then turns the target toggle on so SwapToMenu can display it. CloseCurrentMenu hides the menu
 * and requests a zoom back out, unlocking the header in a callback. Events go to one
 * ICallbackObserver and a list of IObserver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Mitevel.Patterns;

public class MenuHeader : MonoBehaviour, ICallbackSubject, ISubject
{
    /// <summary>
    /// Values are cast to and from ints in SwapToMenu and ToggleMenuToggle, so this order is a
    /// contract. Only NONE through TRANSPOSER_LOGS get entries in _menuObjects, so lookups with the
    /// later values find no key.
    /// </summary>
    public enum eMenu
    {
        NONE,
        PATIENTS,
        NEURAL_SHAPING,
        GEAR,
        PROGRESSION_TREE,
        SHOP,
        MAP,
        TRANSPOSER_LOGS,
        OVERVIEW,
        EIRIS,
        SAVE_LOAD
    }

    /// <summary>
    /// Ids matched by the switch in SetSubMenuLock, and the kind of string read from
    /// progressionState.lockedSubMenus.
    /// </summary>
    public const string SUB_MENU_SKILLS = "Skills";
    public const string SUB_MENU_FUSION = "Fusion";
    public const string SUB_MENU_BROADCAST = "Broadcast";
    public const string SUB_MENU_ALTERATION = "Alteration";

    /// <summary>
    /// NONE means no menu is open; every open/close path reads and writes this.
    /// </summary>
    public eMenu DisplayedMenu { get; private set; }

    public bool IsHeaderLocked => _isHeaderLocked;

    [SerializeField] private GameObject _headerLock;
    [SerializeField] private CanvasGroup _menuBackgroundCg;
    [SerializeField] private GameObject _menuForeground;
    [SerializeField] private LocalizeStringEvent _currentMenuNameLs;
    [SerializeField] private GameObject _backToHubButton;
    [SerializeField] private GameObject _menuPropTooltipGo;
    [SerializeField] private GameObject _menuHeaderComponent;
    [SerializeField] private GameObject _patientsButton;
    /// <summary>
    /// Read by position 0 to 7 in TryInitializeMenuObjects, parallel to _menuToggles and to eMenu
    /// order, so both arrays need at least eight entries.
    /// </summary>
    [SerializeField] private Menu[] _menus;

    [SerializeField] private Toggle[] _menuToggles;

    [Header("Reputation")]
    [SerializeField] private GameObject _areaAndReputationDisplay;
    [SerializeField] private TextMeshProUGUI _areaName;
    [SerializeField] private TextMeshProUGUI _reputation;
    [SerializeField] private TextMeshProUGUI _reputationValue;

    public void Initialize(GameState gameState)
    {
        _gameState = gameState;
        _deelerDisappearsWhenShopIsLocked = FindObjectOfType<DeelerDisappearsWhenShopIsLocked>();
        _menuMark = FindObjectOfType<MenuMark>();

        DisplayedMenu = eMenu.NONE;
        _menuBackgroundCg.alpha = 0f;
        _menuBackgroundCg.gameObject.SetActive(false);

        // SetMenuObjectProp may already have built the dictionary, and rebuilding it would drop
        // the prop data it stored.
        if (_menuObjects == null)
            TryInitializeMenuObjects();

        _backToHubButton.SetActive(false);
        SetHeaderLock(false);

        // Unlocks everything first, then relocks from saved state, so saved locks win. Unlocking
        // TRANSPOSER_LOGS is refused by SetMenuLock until its event is completed.
        foreach (eMenu menu in _menuObjects.Keys)
            SetMenuLock(menu, false);
        foreach (eMenu menu in _gameState.progressionState.lockedMenus)
            SetMenuLock(menu, true);
        if (_gameState.progressionState.lockedSubMenus != null)
        foreach (string id in _gameState.progressionState.lockedSubMenus)
            SetSubMenuLock(id, true);

        
        // This completed unlock forces the Broadcast lock even when the saved list does not
        // contain it.
        if (_gameState.progressionState.progressionUnlocks.HasCompleted("EA endgame pause"))
            SetSubMenuLock(SUB_MENU_BROADCAST, true);

        // A hidden shop is locked and the lock saved at once; otherwise the dealer object is
        // pinged.
        if (!_gameState.hubState.isShopUp)
        {
            SetMenuLock(eMenu.SHOP, true);
            _gameState.SaveProgressionData();
        }
        else  _deelerDisappearsWhenShopIsLocked.PingDeelerInteractable();
    }

    public void UpdateAreaAndReputation()
    {
        // Resolves the area's localized name through the key DescriptionParser derives from the
        // area name.
        _areaName.text = LocUtility.Instance.GetLocStringText(DescriptionParser.GetFullLocKeyFromArea(_gameState.hubState.currentArea.Name));

        ReputationLevel reputationLevel = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].reputationLevel;
        int reputationThreshold = _gameState.hubState.currentArea.ReputationLevelData[reputationLevel].reputationThreshold;
        // Renowned has no next level, so the next threshold falls back to the current one.
        // Example: reputation 150, current threshold 100, next 250 shows "(50/150)".
        int nextThreshold = reputationLevel == ReputationLevel.renowned ? reputationThreshold :
            _gameState.hubState.currentArea.ReputationLevelData[(ReputationLevel)((int)reputationLevel + 1)].reputationThreshold;

        string reputationLevelLocKey = DescriptionParser.GetReputationLocKey(reputationLevel);
        // The reputation level is cast to Quality for coloring, which relies on the two enums
        // sharing numbering.
        _reputation.text = DescriptionParser.QualityColoredText(LocUtility.Instance.GetLocStringText(reputationLevelLocKey), (Quality)(int)reputationLevel);
        _reputationValue.text = reputationLevel == ReputationLevel.renowned ? "" : DescriptionParser.QualityColoredText("(" + (_gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].reputation - reputationThreshold).ToString() + "/"
            + (nextThreshold - reputationThreshold).ToString() + ")", (Quality)(int)reputationLevel);
    }

    void ToggleAreaAndReputationDisplay(bool isOn)
    {
        if (isOn)
        {
            _areaAndReputationDisplay.SetActive(true);
            // Forces the layout to size at once after activation, so the display does not draw a
            // frame with stale bounds.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_areaAndReputationDisplay.GetComponent<RectTransform>());
        }
        else _areaAndReputationDisplay.SetActive(false);
    }

    public void SwapToMenuToggle(int index)
    {
    }

    /// <summary>
    /// Bails out when the header or target menu is locked, input is locked, the menu is already
    /// shown, or its toggle is off. So this only proceeds once the target toggle has been switched
    /// on.
    /// </summary>
    public void SwapToMenu(int index)
    {
        MenuHeaderMenuObject mho = _menuObjects[(eMenu)index];
        if (_isHeaderLocked || mho.isLocked || GameFlowManager.Instance.InputLockLevel != InputLockLevel.UNLOCKED 
            || ((int)DisplayedMenu) == index || !mho.toggle.isOn) return;
        if (IsFtueActionLocked()) return;

        eMenu desiredMenu = (eMenu)index;
        // Transposer logs and progression tree keep their marks when opened.
        if (desiredMenu != eMenu.TRANSPOSER_LOGS && desiredMenu != eMenu.PROGRESSION_TREE)
            _menuMark.HideMenuMarks(desiredMenu);

        // Closes any open menu without a zoom. That also fades the background out, which is why
        // the alpha test below usually sees 0.
        CloseCurrentMenu(false);

        // Index 0 is NONE, so header visuals are only turned on for a real menu.
        if (index > 0)
        {
            ToggleAreaAndReputationDisplay(true);
            _menuHeaderComponent.SetActive(true);

            // Map and progression tree never show the shared background.
            if (_menuBackgroundCg.alpha == 0f && desiredMenu != eMenu.PROGRESSION_TREE && desiredMenu != eMenu.MAP)
                FadeMenuBackground(true);
            _menuForeground.SetActive(true);
            _backToHubButton.SetActive(true);
        }

        DisplayedMenu = desiredMenu;
        // Makes the open menu's toggle non-interactable so it cannot be re-selected;
        // CloseCurrentMenu restores it.
        mho.ToggleToggle(false);
        LocUtility.Instance.UpdateLocKey(_currentMenuNameLs, _menuObjects[DisplayedMenu].locKey);

        if (DisplayedMenu != eMenu.NONE)
        {
            _menuObjects[DisplayedMenu].menu.Display();
            Notify("Opened menu", DisplayedMenu);
        }
    }

    /// <summary>
    /// Flips isOn, which lets UI events route back into SwapToMenu when it becomes on.
    /// </summary>
    public void ToggleMenuToggle(int index)
    {
        Toggle t = _menuObjects[(eMenu)index].toggle;
        t.isOn = !t.isOn;
    }

    /// <summary>
    /// Same guards as SwapToMenu, so a close during a zoom or FTUE lock is ignored.
    /// </summary>
    public void CloseCurrentMenu(bool animateOut)
    {
        if (_isHeaderLocked || GameFlowManager.Instance.InputLockLevel != InputLockLevel.UNLOCKED)
            return;
        if (IsFtueActionLocked()) return;

        if(DisplayedMenu != eMenu.NONE)
        {
            MenuHeaderMenuObject mho = _menuObjects[DisplayedMenu];
            // While a crafted skill is up on neural shaping, only the menu's own Hide runs.
            // DisplayedMenu, the toggle and the background stay as they are.
            if(DisplayedMenu == eMenu.NEURAL_SHAPING && ((ForgeAndSkillMenu)mho.menu).IsCraftedSkillUp)
            {
                mho.menu.Hide();
                return;
            }

            mho.menu.Hide();
            mho.ToggleToggle(true);
            mho.toggle.isOn = false;
            DisplayedMenu = eMenu.NONE;
            LocUtility.Instance.UpdateLocKey(_currentMenuNameLs, _menuObjects[DisplayedMenu].locKey);

            FadeMenuBackground(false);
            _menuForeground.SetActive(false);
            _backToHubButton.SetActive(false);
            _menuHeaderComponent.SetActive(false);

            // The animated path keeps the header locked until the zoom callback unlocks it. The
            // instant path passes no callback and leaves the header unlocked.
            if (animateOut && mho.currentPropTargetTransform != null)
            {
                _menuMark.HideMenuMarksTemporarily();
                SetHeaderLock(true);
                CallbackNotify("Zoom from menu", mho.currentPropTargetTransform, CloseCurrentMenuTravelCallback);
            } else
            {
                CallbackNotify("Insta zoom from menu", mho.currentPropTargetTransform, null);
            }
            ToggleAreaAndReputationDisplay(false);
        }
    }

    void CloseCurrentMenuTravelCallback()
    {
        // Brings the marks back after the zoom-out, passing the timing values MenuMark expects.
        _menuMark.UnhideMenuMarks(.35f, .5f);
        SetHeaderLock(false);
    }

    bool _isHeaderLocked;

    /// <summary>
    /// Props of locked menus are skipped, so unlocking the header never re-enables a menu that is
    /// itself locked.
    /// </summary>
    public void SetHeaderLock(bool isOn)
    {
        Debug.Log("MenuHeader.SetHeaderLock(" + isOn.ToString() + ") at time " + Time.time);
        _headerLock.SetActive(isOn);
        _isHeaderLocked = isOn;

        foreach (MenuHeaderMenuObject mho in _menuObjects.Values)
        {
            if (mho.isLocked) continue;
            if (isOn) mho.interactiblePropComponent?.DisableMenu();
            else mho.interactiblePropComponent?.EnableMenu();
        }
    }

    /// <summary>
    /// NONE has no toggle or prop to lock.
    /// </summary>
    public void SetMenuLock(eMenu menu, bool isLocked)
    {
        if (menu == eMenu.NONE) return;

        // Prevents this toggle from going back to "locked" after unlocking it as a progression unlock
        if (!isLocked && menu == eMenu.TRANSPOSER_LOGS && !_gameState.progressionState.completedEventIds.Contains("Ready to unlock log"))
            return;

        MenuHeaderMenuObject mho = _menuObjects[menu];
        mho.isLocked = isLocked;
        // The toggle stays non-interactable while locked; unlocking restores interactability but
        // does not turn isOn on.
        mho.ToggleToggle(!isLocked);

        if (isLocked) mho.interactiblePropComponent?.DisableMenu();
        else mho.interactiblePropComponent?.EnableMenu();

        // Patients has an extra button whose visibility follows the lock.
        if (menu == eMenu.PATIENTS)
            _patientsButton.SetActive(!isLocked);
    }

    public void SetSubMenuLock(string id, bool isLocked)
    {
        // Casts the three menus up front, so they must be of these types even when the id matches
        // none of the cases.
        ForgeAndSkillMenu forgeMenu = (ForgeAndSkillMenu)_menuObjects[eMenu.NEURAL_SHAPING].menu;
        MapMainMenu mapMenu = (MapMainMenu)_menuObjects[eMenu.MAP].menu;
        GearMainMenu gearMenu = (GearMainMenu)_menuObjects[eMenu.GEAR].menu;

        switch (id)
        {
            case SUB_MENU_SKILLS:
                forgeMenu.ToggleSkillToggleInteractability(!isLocked);
                break;
            case SUB_MENU_FUSION:
                forgeMenu.ToggleFusionToggleInteractability(!isLocked);
                break;
            case SUB_MENU_BROADCAST:
                mapMenu.ToggleBroadcastToggleInteractability(!isLocked);
                break;
            case SUB_MENU_ALTERATION:
                gearMenu.ToggleAlterationInteractability(!isLocked);
                break;

            // Unknown ids are ignored.
            default:
                return;
        }
    }

    public void OpenPatientsMenu()
    {
        // Refuses while patients is locked or the header is locked, so a zoom in progress cannot
        // be restarted.
        if (IsMenuLocked(eMenu.PATIENTS) || _isHeaderLocked)
            return;
        InteractibleClick(eMenu.PATIENTS, null);
    }

    /// <summary>
    /// Zooms to the override transform when given, else to the menu's current prop target. The open
    /// happens in the callback, so nothing opens unless an observer runs it.
    /// </summary>
    public void InteractibleClick(eMenu menu, Action callback = null, Transform zoomInOverrideTransform = null)
    {
        _menuMark.HideMenuMarksTemporarily();
        if (menu != eMenu.TRANSPOSER_LOGS && menu != eMenu.PROGRESSION_TREE)
            _menuMark.HideMenuMarks(menu);
        SetHeaderLock(true);
        _menuPropTooltip.Hide();
        CallbackNotify("Zoom on menu", zoomInOverrideTransform != null ? zoomInOverrideTransform :
            _menuObjects[menu].currentPropTargetTransform, () => InteractibleClickCallback(menu, callback));
    }

    void InteractibleClickCallback(eMenu menu, Action callback)
    {
        SetHeaderLock(false);
        _menuMark.UnhideMenuMarks();
        // The header is unlocked first because SwapToMenu rejects switching while it is locked.
        // Setting isOn here is what opens the menu.
        _menuObjects[menu].toggle.isOn = true;
        callback?.Invoke();
        // Locks, then unlocks again except for map and patients, which stay locked after this
        // returns.
        SetHeaderLock(true);

        if(menu != eMenu.MAP && menu != eMenu.PATIENTS)
        SetHeaderLock(false);
    }

    /// <summary>
    /// Builds the dictionary lazily, so props can register before Initialize runs. Menus without an
    /// entry are ignored.
    /// </summary>
    public void SetMenuObjectProp(eMenu menu, HubBarInteractibleMenuPropComponent interactibleProp, Transform focusTransform)
    {
        if (_menuObjects == null) TryInitializeMenuObjects();

        if (!_menuObjects.ContainsKey(menu)) return;
        MenuHeaderMenuObject mho = _menuObjects[menu];

        mho.currentPropTargetTransform = focusTransform;
        mho.interactiblePropComponent = interactibleProp;

        // Patients shares the neural shaping prop's focus point for zooming.
        if (menu == eMenu.NEURAL_SHAPING)
            _menuObjects[eMenu.PATIENTS].currentPropTargetTransform = focusTransform;
    }

    public MenuHeaderMenuObject GetMenuObject(eMenu menu) => _menuObjects[menu];
    public eMenu[] GetMenus() => _menuObjects.Keys.ToArray();

    /// <summary>
    /// Also creates the tooltip wrapper, so _menuPropTooltip exists only after this has run.
    /// </summary>
    void TryInitializeMenuObjects()
    {
        if (_menuObjects != null) return;

        _menuObjects = new Dictionary<eMenu, MenuHeaderMenuObject>()
        {
            { eMenu.NONE, new MenuHeaderMenuObject(_menus[0], "", _menuToggles[0]) },
            { eMenu.PATIENTS, new MenuHeaderMenuObject(_menus[1], "menuName_patients", _menuToggles[1]) },
            { eMenu.NEURAL_SHAPING, new MenuHeaderMenuObject(_menus[2], "menuName_neuralForge", _menuToggles[2]) },
            { eMenu.GEAR, new MenuHeaderMenuObject(_menus[3], "menuName_gear", _menuToggles[3]) },
            { eMenu.PROGRESSION_TREE, new MenuHeaderMenuObject(_menus[4], "menuName_mindTree", _menuToggles[4]) },
            { eMenu.SHOP, new MenuHeaderMenuObject(_menus[5], "menuName_shop", _menuToggles[5]) },
            { eMenu.MAP, new MenuHeaderMenuObject(_menus[6], "menuName_map", _menuToggles[6]) },
            { eMenu.TRANSPOSER_LOGS, new MenuHeaderMenuObject(_menus[7], "menuName_transposerlogs", _menuToggles[7]) }
        };

        _menuPropTooltip = new MenuPropTooltip(_menuPropTooltipGo);
    }

    /// <summary>
    /// Instant: toggles the object and snaps alpha to 1 or 0 with no tween.
    /// </summary>
    void FadeMenuBackground(bool fadeIn)
    {
        _menuBackgroundCg.gameObject.SetActive(fadeIn);
        _menuBackgroundCg.alpha = fadeIn ? 1f : 0f;
    }

    public bool IsMenuLocked(eMenu menu) => _menuObjects[menu].isLocked;

    public void ShowTooltip(Vector2 targetPos, eMenu menu)
    {
        _menuPropTooltip.Show(targetPos, _menuObjects[menu].locKey);
    }

    public void HideTooltip() => _menuPropTooltip.Hide();

    Dictionary<eMenu, MenuHeaderMenuObject> _menuObjects;

    private GameState _gameState;
    private MenuPropTooltip _menuPropTooltip;
    private DeelerDisappearsWhenShopIsLocked _deelerDisappearsWhenShopIsLocked;
    private MenuMark _menuMark;

    bool IsFtueActionLocked()
    {
        // Only the "Start transposition" FTUE action is checked, with no extra parameter.
        return FTUEActionManager.IsFtueActionLocked(new List<FTUEActionCheckParam>() { new FTUEActionCheckParam("Start transposition", null) });
    }

    private ICallbackObserver callbackObserver;

    /// <summary>
    /// Holds just one callback observer; attaching replaces the previous one.
    /// </summary>
    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }
    public void Detach(ICallbackObserver observer)
    {
        // Clears the observer whatever argument is passed.
        callbackObserver = null;
    }
    /// <summary>
    /// With no observer attached the callback is never invoked, so a header locked before the call
    /// stays locked.
    /// </summary>
    public void CallbackNotify(string tag, object subject, Action callback)
    {
        if (callbackObserver == null) return;
        callbackObserver.Update(tag, subject, callback);
    }

    private List<IObserver> observers;

    public void Attach(IObserver observer)
    {
        // The list is created on first attach.
        if (observers == null) observers = new List<IObserver>();
        observers.Add(observer);
    }
    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }
    public void Notify(string tag, object obj)
    {
        foreach (IObserver observer in observers)
            observer.ReceiveNotification(tag, obj);
    }
}

/// <summary>
/// Per-menu record: the menu, its name key, lock flag, header toggle, and the hub prop and
/// transform used for zooms.
/// </summary>
public class MenuHeaderMenuObject
{
    public Menu menu;
    public string locKey;
    public bool isLocked;
    public Toggle toggle;
    public MultiImageToggle multiImageToggle;
    public HubBarInteractibleMenuPropComponent interactiblePropComponent;
    public Transform currentPropTargetTransform;

    public MenuHeaderMenuObject(Menu menu, string locKey, Toggle toggle)
    {
        this.menu = menu;
        this.locKey = locKey;
        this.toggle = toggle;
        if (toggle != null)
            multiImageToggle = toggle.GetComponent<MultiImageToggle>();
        isLocked = false;
    }

    /// <summary>
    /// Changes only interactability, never isOn; a null toggle is skipped.
    /// </summary>
    public void ToggleToggle(bool on) { if (toggle != null) toggle.interactable = on; }
}

/// <summary>
/// Wraps the tooltip object's components; showing and hiding run through animator triggers.
/// </summary>
public class MenuPropTooltip
{
    public RectTransform rt;
    public CanvasGroup cg;
    public Animator animator;
    public LocalizeStringEvent textLs;

    public void Show(Vector2 pos, string locKey)
    {
        rt.anchoredPosition = pos;
        LocUtility.Instance.UpdateLocKey(textLs, locKey);
        animator.SetTrigger("show");
    }

    public void Hide()
    {
        // Skips the trigger when already invisible, since an unconsumed "hide" trigger would stay
        // pending in the Animator.
        if (cg.alpha == 0f) return;
        animator.SetTrigger("hide");
    }

    /// <summary>
    /// Components come from the given object, and the text from its first child with a
    /// LocalizeStringEvent.
    /// </summary>
    public MenuPropTooltip(GameObject go)
    {
        rt = go.GetComponent<RectTransform>();
        cg = go.GetComponent<CanvasGroup>();
        animator = go.GetComponent<Animator>();
        textLs = go.GetComponentInChildren<LocalizeStringEvent>();
    }
}
