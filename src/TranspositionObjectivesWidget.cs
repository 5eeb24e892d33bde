/*
 * Drives the on-screen objective panel: it shows the main objective's text and plays an
 * announcement animation, then switches to an extract view with a button that completes the
 * objective. Initialize must run before the other methods, because it stores the objective manager
 * and creates the tween list that the animation methods use. Combat state and input lock only
 * change whether extracting is allowed. Most of these methods return early in simulator mode.
 */
using DG.Tweening;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Mitevel.Utility;
using Mitevel.Patterns;
using DigitalGlitches;

public class TranspositionObjectivesWidget : MonoBehaviour
{
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private IconsScriptableObject _iconsSo;
    private TranspositionObjectivesManager _objectiveManager;
    private GameState _gameState;
    private UIManager _uiManager;

    [Header("Dependencies")]
    [SerializeField] private RectTransform _graphicTransform;
    [SerializeField] private RectTransform _objectiveDisplayParent;
    [SerializeField] private TextMeshProUGUI _objectiveText;
    [SerializeField] private Image _objectiveIcon;
    
    [SerializeField] private CanvasGroup _objectiveUpdateAnnouncementCg;
    [SerializeField] private RectTransform _objectiveUpdateAnnouncementRt;
    [SerializeField] private TextMeshProUGUI _objectiveUpdateAnnouncementText;
    [SerializeField] private Image _objectiveUpdateAnnouncementIconLeft;
    [SerializeField] private Image _objectiveUpdateAnnouncementIconRight;
    [SerializeField] private Sprite _unknownObjectiveIcon;

    [SerializeField] private LocalizeStringEvent _objectiveLabel;
    [SerializeField] private GameObject _objectiveDisplayGo;
    [SerializeField] private GameObject _extractDisplayGo;
    [SerializeField] private Button _extractButton;
    [SerializeField] private GameObject _cannotExtractGo;

    [SerializeField] private GlitchEffect _glitch;

    [Header("Animation")]
    [SerializeField] private float _announcementStayDuration;
    [SerializeField] private float _announcementMovementDuration;
    [SerializeField] private Vector2 _announcementInitialAnchorPos;
    [SerializeField] private Vector2 _announcementFinalAnchorPos;
    [SerializeField] private Vector2 _announcementBackAnchorPos;

    /// <summary>
    /// Tracks every tween the widget starts, including those created later in completion callbacks,
    /// so that a new update can kill any animation still running.
    /// </summary>
    private List<Tween> _tweens;

    public void Initialize(TranspositionObjectivesManager objectiveManager, GameState gameState, UIGraphicsScriptableObject uiGraphicsSo, IconsScriptableObject iconsSo, UIManager uiManager)
    {
        _objectiveManager = objectiveManager;
        _uiGraphicsSo = uiGraphicsSo;
        _iconsSo = iconsSo;
        _tweens = new List<Tween>();
        _gameState = gameState;
        _uiManager = uiManager;

        Singleton<LocUtility>.Instance.UpdateLocKey(_objectiveLabel, "label_objective", false);
        _objectiveDisplayGo.SetActive(true);
        _extractDisplayGo.SetActive(false);
        _cannotExtractGo.SetActive(false);
        UpdateObjective();
    }

    public void ToggleCombat(bool state)
    {
        // In simulator mode, combat leaves the extract controls unchanged.
        if(_gameState?.transpositionData?.simulator == true ) return;

        _cannotExtractGo.SetActive(state);
        _extractButton.interactable = !state;
    }

    /// <summary>
    /// Enables the widget so that you can extract instead.
    /// </summary>
    public void EnableExtract(bool isSimulation = false)
    {
        _objectiveDisplayGo.SetActive(false);
        _extractDisplayGo.SetActive(true);
        if(!isSimulation)
        {
            // Outside a simulation, the cannot-extract notice is shown only while the turn manager
            // reports that the player is in combat.
            _cannotExtractGo.SetActive(!_objectiveManager.TbeManager.IsOutOfCombat);
        }
        // Extracting is allowed when out of combat, or always in a simulation.
        _extractButton.interactable = _objectiveManager.TbeManager.IsOutOfCombat | isSimulation;
    }

    public void ToggleInputLock(bool state)
    {
        // Returns early if Initialize has not set the manager yet, or in simulator mode. Otherwise
        // the button is interactable only when input is unlocked and the player is out of combat.
        if(_objectiveManager == null || _gameState?.transpositionData?.simulator == true ) return;

        _extractButton.interactable = !state && _objectiveManager.TbeManager.IsOutOfCombat;
    }

    public void UpdateObjective()
    {
        if(_objectiveManager.MainObjective == null || _gameState?.transpositionData?.simulator == true ) return;

        // In this case a fixed message replaces the objective text, the glitch effect is turned
        // on, and no announcement animation plays.
        if (_objectiveManager.MainObjective.Obfuscated)
        {
            _objectiveText.text = "CANNOT CALCULATE OBJECTIVE";
            _glitch.enabled = true;
            SetObjectiveTypeIcons(_unknownObjectiveIcon);
        }
        else
        {
            _objectiveText.text = _objectiveManager.MainObjective.ObjectiveDesc;
            _glitch.enabled = false;
            SetObjectiveTypeIcons(_iconsSo.GetObjectiveTypeIcon(_objectiveManager.MainObjective.Type));
            TriggerUpdateAnimation();
        } 
    }

    public void SetObjectiveComplete()
    {
        string text = _objectiveText.text;
        // Wraps the current text in TextMeshPro strike tags. Calling this again nests a second
        // pair of tags around the text.
        _objectiveText.text = "<strike>" + text + "</strike>";
        Singleton<LocUtility>.Instance.UpdateLocKey(_objectiveLabel, "label_objectiveComplete", false);
    }

    public void PunchScaleDisplay()
    {
        // Resetting the scale first means a punch started over an unfinished punch begins from the
        // normal size. The punch uses 10 vibrations and an elasticity of 1, and its z component is
        // 0, so depth never changes.
        _objectiveDisplayParent.localScale = Vector3.one;
        _tweens.Add(_objectiveDisplayParent.DOPunchScale(
                    new Vector3(_uiGraphicsSo.transpoObjectiveWidgetPunchScale, _uiGraphicsSo.transpoObjectiveWidgetPunchScale, 0),
                    _uiGraphicsSo.transpoObjectiveWidgetPunchDur,
                    10,
                    1f));
    }

    private void TriggerUpdateAnimation()
    {
        // Kills every tracked tween before starting new ones, so overlapping objective updates
        // never run two announcements at once.
        foreach (Tween tween in _tweens)
        {
            Utility.TryKillTween(tween);
        }
        _tweens.Clear();

        PunchScaleDisplay();

        _objectiveUpdateAnnouncementText.text = _objectiveText.text;
        _objectiveUpdateAnnouncementCg.alpha = 1f;
        _objectiveUpdateAnnouncementRt.anchoredPosition = _announcementInitialAnchorPos;

        // The banner first eases from its initial position to its final position over
        // _announcementStayDuration. It then fades to zero alpha and moves to its back position
        // together over _announcementMovementDuration. Those two tweens are added to the list
        // inside the callback, so a later update can kill them as well.
        _tweens.Add(_objectiveUpdateAnnouncementRt.DOAnchorPos(_announcementFinalAnchorPos, _announcementStayDuration)
            .SetEase(Ease.OutCubic).OnComplete(() =>
            {
                _tweens.Add(_objectiveUpdateAnnouncementCg.DOFade(0, _announcementMovementDuration));
                _tweens.Add(_objectiveUpdateAnnouncementRt.DOAnchorPos(_announcementBackAnchorPos, _announcementMovementDuration));
            }));
    }

    private void SetObjectiveTypeIcons(Sprite icon)
    {
        
    }

    public void ButtonExtract()
    {
        // Extract presses are ignored while the room completion reward panel is up.
        if (_uiManager.roomCompletionRewardPanel.IsUp) return;
        _objectiveManager.CompleteMainObjective(false);
    }
}
