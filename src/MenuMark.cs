/*
 * Places looping, scaling marks on menus: one on the menu's interactible prop and one on its
 * header tab. Each marked menu gets a MenuMarkMenuState that holds both mark objects and their
 * tweens, keyed by menu. The set of marked menus is also written to the game state's progression
 * data, so Initialize can rebuild the marks from it. A repeating coroutine moves the prop marks to
 * follow their targets, and the hide and unhide methods toggle all marks together.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Mitevel.Patterns;
using System.Collections.Generic;
using System.Collections;
using Mitevel.Coroutines;
using Mitevel.Collections;
using Mitevel.Utility;

public class MenuMark : MonoBehaviour {
    [Header("Editable parameters")]
    [SerializeField] private float _interactibleMarkBaseScale = 0.6f;
    [SerializeField] private float _interactibleMarkAnimationMaxScale = 1.7f;
    [SerializeField] private float _tabMarkBaseScale = 0.35f;
    [SerializeField] private float _tabMarkAnimationMaxScale = 1.1f;
    [SerializeField] private float _scaleAnimationDuration = 1.5f;
    [SerializeField] private Ease _scaleAnimationEaseType = Ease.Linear;

    [Header("Dependencies")]
    [SerializeField] private GameObject _markTemplate;
    [SerializeField] private MenuHeader _menuHeader;

    private GameState _gameState;

    private Dictionary<MenuHeader.eMenu, MenuMarkMenuState> _menuMarkStates;

    private void Awake() {
        StartCoroutine(COR_UpdateMenuMarkPosition());
    }

    /// <summary>
    /// The position loop is started again on each enable because Unity stops a behaviour's
    /// coroutines when its object is deactivated.
    /// </summary>
    private void OnEnable() {
        StartCoroutine(COR_UpdateMenuMarkPosition());
    }

    /// <summary>
    /// Must run before the other public methods, since it creates the dictionary they all read.
    /// </summary>
    public void Initialize(GameState gameState) {
        _gameState = gameState;
        _menuMarkStates = new Dictionary<MenuHeader.eMenu, MenuMarkMenuState>();

        // Saved marks are replayed with saving turned off, so the list being iterated is not
        // appended to and the progression data is not written again.
        foreach(MenuHeader.eMenu menu in _gameState.progressionState.markedMenus) {
            DisplayMenuMarks(menu, false);
        }
    }

    public void DisplayMenuMarks(MenuHeader.eMenu menu, bool saveToGameState = true) {
        if (_menuMarkStates.ContainsKey(menu) || _menuHeader.IsMenuLocked(menu)) {
            return;
        }

        var menuObject = _menuHeader.GetMenuObject(menu);
        WLog.Log("MenuHeaderMenuObject for menu " + menu + " = " + menuObject, WLog.LogLevel.fundamental);

        var interactibleGo = Instantiate(_markTemplate, transform);
        // Without a prop component the mark gets a fixed fallback position; the update loop only
        // moves marks whose prop component exists.
        interactibleGo.transform.position = menuObject.interactiblePropComponent != null ?
            menuObject.interactiblePropComponent.GetMarkTarget().position : new Vector3(9999999, 9999999);
        // The scale multiplies the template's own scale. With a template scale of 1 and the
        // defaults, the mark starts at 0.6 and yoyoes without end between 0.6 and 1.7, taking 1.5
        // seconds each way.
        interactibleGo.transform.localScale *= _interactibleMarkBaseScale;

        var interactibleAnim = interactibleGo.transform.DOScale(_interactibleMarkAnimationMaxScale, _scaleAnimationDuration)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(_scaleAnimationEaseType);

        // The tab mark is a child of the tab toggle, centred on it, so it follows the tab without
        // the update loop.
        var tabGo = Instantiate(_markTemplate, menuObject.toggle.transform);
        tabGo.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
        tabGo.transform.localScale *= _tabMarkBaseScale;

        var tabAnim = tabGo.transform.DOScale(_tabMarkAnimationMaxScale, _scaleAnimationDuration)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(_scaleAnimationEaseType);

        var menuMarkState = new MenuMarkMenuState(interactibleGo, tabGo);
        menuMarkState.SetInteractibleTween(interactibleAnim);
        menuMarkState.SetTabTween(tabAnim);
        _menuMarkStates.Add(menu, menuMarkState);

        // Only marks added at run time are saved; Initialize turns saving off while it replays the
        // stored list.
        if (saveToGameState) {
            _gameState.progressionState.markedMenus.Add(menu);
            _gameState.SaveProgressionData(false);
        }
    }

    /// <summary>
    /// Polls every 0.25 seconds, even while nothing is marked, and snaps each prop mark to its
    /// target's current world position. Null entries left by HideMenuMarks are skipped by the
    /// null-conditional call.
    /// </summary>
    public IEnumerator COR_UpdateMenuMarkPosition() {
        while (true) {
            if (CollectionsUtility.NullOrEmpty(_menuMarkStates)) {
                yield return new WaitForSeconds(0.25f);
                continue;
            }

            foreach (var item in _menuMarkStates) {
                var menuHeaderMenu = _menuHeader.GetMenuObject(item.Key);

                if (menuHeaderMenu.interactiblePropComponent != null) {
                    item.Value?.SetInteractiblePosition(menuHeaderMenu.interactiblePropComponent.GetMarkTarget().position);
                }
            }
            yield return new WaitForSeconds(0.25f);
        }
    }

    public void HideMenuMarks(MenuHeader.eMenu menu) {
        if (!_menuMarkStates.ContainsKey(menu) || _menuMarkStates[menu] == null) {
            return;
        }

        // The mark objects and tweens are destroyed, and the entry is set to null rather than
        // removed; the null checks in the other methods account for this.
        _menuMarkStates[menu].Destroy();
        _menuMarkStates[menu] = null;

        _gameState.progressionState.markedMenus.Remove(menu);
        _gameState.SaveProgressionData(false);
    }

    /// <summary>
    /// Hides the marks at once with no fade. The entries and saved data stay, so UnhideMenuMarks
    /// can bring the same marks back.
    /// </summary>
    public void HideMenuMarksTemporarily() {
        foreach(var menuMarkState in _menuMarkStates.Values) {
            if (menuMarkState != null) {
                Debug.Log("Hiding menu mark " + menuMarkState + " at time " + Time.time);
                menuMarkState.Toggle(false, 0f, 0f);
            }
        }
    }

    /// <summary>
    /// When duration is above zero, the marks become active at once but stay transparent through
    /// the delay, then fade in over duration. With a duration of zero they turn fully white after
    /// the delay instead.
    /// </summary>
    public void UnhideMenuMarks(float delay = 0f, float duration = .5f) {
        foreach (var menuMarkState in _menuMarkStates.Values) {
            if (menuMarkState != null) {
                Debug.Log("Unhiding menu mark " + menuMarkState + " at time " + Time.time);
                menuMarkState.Toggle(true, duration, delay);
            }
        }
    }
}

/// <summary>
/// Owns the two mark images of one menu, their looping scale tweens and any running fade tweens;
/// Destroy releases all of them.
/// </summary>
class MenuMarkMenuState {
    private static readonly Color CLEAR_COLOR = new Color(1f, 1f, 1f, 0f);

    private Image _interactibleMark;
    private Image _tabMark;

    private Tween _interactibleTween;
    private Tween _tabTween;

    private Tween _interactibleFadeTween;
    private Tween _tabFadeTween;

    private IEnumerator _toggleRoutine;

    /// <summary>
    /// A new toggle stops the previous routine first, so a pending delayed fade-in cannot finish
    /// after a hide.
    /// </summary>
    public void Toggle(bool on, float duration, float delay) {
        if (_toggleRoutine != null) {
            CoroutineManager.Instance.BreakCoroutine(_toggleRoutine);
        }

        _toggleRoutine = CoroutineManager.Instance.CallCoroutine(ToggleRoutine(on, duration, delay));
    }

    private IEnumerator ToggleRoutine(bool on, float duration, float delay) {
        // The active state changes at once, before any delay; turning the marks off needs nothing
        // beyond this and killing the fades.
        _interactibleMark.gameObject.SetActive(on);
        _tabMark.gameObject.SetActive(on);

        // Stops the fades of an earlier toggle so they do not keep changing the colour under the
        // new state.
        Utility.TryKillTween(_interactibleFadeTween);
        Utility.TryKillTween(_tabFadeTween);

        if (on) {
            if (duration > 0f) {
                // The colour is cleared before the wait, so during the delay the marks are active
                // but invisible.
                _interactibleMark.color = CLEAR_COLOR;
                _tabMark.color = CLEAR_COLOR;

                if (delay > 0f) {
                    yield return new WaitForSeconds(delay);
                }

                _interactibleFadeTween = _interactibleMark.DOFade(1f, duration);
                _tabFadeTween = _tabMark.DOFade(1f, duration);
            }
            else {
                if (delay > 0f) {
                    yield return new WaitForSeconds(delay);
                }

                _interactibleMark.color = Color.white;
                _tabMark.color = Color.white;
            }
        }
    }

    public void SetInteractibleTween(Tween tween) {
        _interactibleTween = tween;
    }

    public void SetTabTween(Tween tween) {
        _tabTween = tween;
    }

    public void Destroy() {
        Utility.TryKillTween(_interactibleTween);
        Utility.TryKillTween(_tabTween);

        Utility.TryKillTween(_interactibleFadeTween);
        Utility.TryKillTween(_tabFadeTween);

        Object.Destroy(_interactibleMark.gameObject);
        Object.Destroy(_tabMark.gameObject);
    }

    public MenuMarkMenuState(GameObject interactibleMark, GameObject tabMark) {
        _interactibleMark = interactibleMark.GetComponent<Image>();
        _tabMark = tabMark.GetComponent<Image>();
    }

    internal void SetInteractiblePosition(Vector3 position) {
        _interactibleMark.transform.position = position;
    }
}
