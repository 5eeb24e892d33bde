using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Mitevel.Basics;
using Mitevel.Debugging;
using Mitevel.InputManaging;
using Mitevel.Patterns;

namespace Mitevel.Transposition
{
    /// <summary>
    /// Routes transposition inputs: the dialogue, thought or tooltip in front takes them first, then
    /// the open menus, then the player's turn (skills, confirm, cancel, end turn, room exit) and
    /// the HUD's toggles. The HUD's buttons send their inputs here by name as well.
    /// </summary>
    public class TranspositionInputInterpreter : IInputInterpreter
    {
        private const int SKILL_INPUT_COUNT = 11;

        private Dictionary<string, string> _inputLabels;

        private List<string> _currentlyHeldInputs;

        #region InputContext attributes
        private InputManager _inputManager;
        private PlayerEntityController _playerController;
        private TurnBasedEncounterManager _tbeManager;
        private MapManager _mapManager;
        private CameraMovementManager _cameraMovementManager;
        private UIManager _uiManager;
        private DialogueManager _dialogueManager;
        private ThoughtTextManager _thoughtTextManager;
        private FTUETooltip _ftueTooltip;
        private GlossaryMenu _glossaryMenu;
        private DebugPanel _debugPanel;
        #endregion InputContext attributes

        public InputContextOptions InputContext { get; private set; }

        public TranspositionInputInterpreter(
            InputManager inputManager,
            PlayerEntityController playerController,
            TurnBasedEncounterManager tbeManager,
            MapManager mapManager,
            CameraMovementManager cameraMovementManager,
            UIManager uiManager,
            DialogueManager dialogueManager,
            ThoughtTextManager thoughtTextManager,
            FTUETooltip ftueTooltip,
            GlossaryMenu glossaryMenu,
            DebugPanel debugPanel
            )
        {
            _inputManager = inputManager;
            _playerController = playerController;
            _tbeManager = tbeManager;
            _mapManager = mapManager;
            _cameraMovementManager = cameraMovementManager;
            _uiManager = uiManager;
            _dialogueManager = dialogueManager;
            _thoughtTextManager = thoughtTextManager;
            _ftueTooltip = ftueTooltip;
            _glossaryMenu = glossaryMenu;
            _debugPanel = debugPanel;
        }

        public void Initialize()
        {
            InputContext = InputContextOptions.TRANSPOSITION;

            _currentlyHeldInputs = new List<string>();

            // Keys and values are the same action names registered with the InputManager.
            _inputLabels = new Dictionary<string, string>()
            {
                { "Move camera",        "Move camera" },
                { "Confirm",            "Confirm" },
                { "Cancel",             "Cancel" },
                { "End turn",           "End turn" },
                { "Leave room",         "Leave room" },
                { "Pause",              "Pause" },
                { "Center camera",      "Center camera" },
                { "Debug panel",        "Debug panel" },
                { "Awake skill",        "Awake skill" },
                { "Combat log",         "Combat log" },
                { "Transposer log",     "Transposer log" },
                { "Glossary",           "Glossary" },
                { "Inventory",          "Inventory" },
                { "Details toggle",     "Details toggle" },
                { "Alt infos",          "Alt infos" }
            };

            for (int i = 1; i <= SKILL_INPUT_COUNT; i++)
            {
                _inputLabels.Add("Use skill " + i, "Use skill " + i);
            }

            SubscribeToInputContext(InputContext, this, _inputLabels);
        }

        /// <summary>
        /// The wheel's movement this frame, which the HUD reads to scroll its tooltips.
        /// </summary>
        public float GetMouseWheelInput()
        {
            return _inputManager.MouseWheelDelta;
        }

        //OVERRIDES
        private void SubscribeToInputContext(InputContextOptions inputContext, IInputInterpreter inputInterpreter, Dictionary<string, string> contextLabels)
        {
            if (_inputManager == null)
            {
                WLog.LogError("InputInterpreter has no InputManager to subscribe to");
            }

            _inputManager.AddInputInterpreter(inputContext, inputInterpreter, contextLabels);
        }

        public void InterpretInput(string input)
        {
            if (_inputLabels == null)
            {
                WLog.LogError("Trying to call InterpretInput with no context initialized");
            }

            // The debug toggle runs before every other check, so it works even while locked.
            if (input == _inputLabels["Debug panel"] && DebugParameters.Instance.DebugMode)
            {
                _debugPanel.TogglePanel();
            }

            // If an InputField is currently in focus, all other inputs are ignored
            if (UIUtility.GetFocusedElement()?.GetComponent<TMP_InputField>() != null)
            {
                return;
            }

            // A dialogue, a thought or a tutorial page in front takes End turn (and Pause) to go on.
            if (_dialogueManager.dialogueActive)
            {
                if (input == _inputLabels["End turn"] || input == _inputLabels["Pause"])
                {
                    _dialogueManager.ProcessNextInput();
                }
                return;
            }
            if (_thoughtTextManager.IsThoughtUp)
            {
                if (input == _inputLabels["End turn"] || input == _inputLabels["Pause"] || input == _inputLabels["Confirm"])
                {
                    _thoughtTextManager.ShowSkipButton();
                }
                return;
            }
            if (_ftueTooltip.IsDisplayed && input == _inputLabels["End turn"] && _ftueTooltip.NextPageInput())
            {
                return;
            }

            // The end turn popup holds a hard lock: End turn confirms it and Pause closes it.
            if (_uiManager.GetEndTurnConfirmationPopup().IsActive())
            {
                if (input == _inputLabels["End turn"])
                {
                    _uiManager.GetEndTurnConfirmationPopup().ConfirmEndTurn();
                }
                else if (input == _inputLabels["Pause"])
                {
                    _uiManager.GetEndTurnConfirmationPopup().SetActive(false);
                }
                return;
            }

            // glossary menu only reacts to pause input
            if (_glossaryMenu.IsVisible && input == _inputLabels["Pause"])
            {
                _glossaryMenu.Hide();
                return;
            }

            // Pause works up to a hard lock; the pause menu itself checks the lock level.
            if (input == _inputLabels["Pause"])
            {
                _uiManager.TogglePauseMenu();
                return;
            }

            // From here, visible inputs can be blocked (ie in Cinematics)
            if (GameFlowManager.Instance.InputLockLevel >= InputLockLevel.HARD_LOCKED)
            {
                return;
            }

            // Remembered so OnRefocusApp can send the release that is missed when focus is lost.
            if (input == _inputLabels["Alt infos"] && !_currentlyHeldInputs.Contains("Alt infos"))
            {
                _currentlyHeldInputs.Add("Alt infos");
            }

            if (input == _inputLabels["Center camera"])
            {
                _cameraMovementManager.CenterCameraOnPlayer();
            }
            else if (input == _inputLabels["Details toggle"])
            {
                DetailsModeSingleton.Instance.Toggle();
            }
            else if (input == _inputLabels["Combat log"])
            {
                _uiManager.combatLog.Toggle();
            }
            else if (input == _inputLabels["Transposer log"])
            {
                _uiManager.transposerLogsMenu.ToggleMenu();
            }
            else if (input == _inputLabels["Glossary"])
            {
                _glossaryMenu.Display();
            }
            else if (input == _inputLabels["Inventory"])
            {
                _uiManager.transpositionInventoryUi.Toggle();
            }

            // The player's own inputs only act while the game is unlocked and the tutorial allows
            // them; the controller itself ignores them out of its turn.
            if (GameFlowManager.Instance.InputLockLevel != InputLockLevel.UNLOCKED || IsInputConstrained(input))
            {
                return;
            }

            if (input == _inputLabels["Confirm"])
            {
                _playerController.ApplyConfirmInput();
            }
            else if (input == _inputLabels["Cancel"])
            {
                // Cancelling drops the chosen skill, or else the move waiting for its second click.
                if (_playerController.CurrentSkillModifier != -1)
                {
                    _playerController.ApplySkillChangeInput(-1);
                }
                else if (_playerController.RaycastedMovementTile != Position2D.invalid)
                {
                    _playerController.CancelRaycastedMove();
                }
            }
            else if (input == _inputLabels["End turn"])
            {
                _playerController.EndTurnInput();
            }
            else if (input == _inputLabels["Leave room"])
            {
                _mapManager.ProcessPlayerRoomExitInput();
            }
            else if (input == _inputLabels["Awake skill"])
            {
                // Awakening only toggles in combat; out of combat the setter turns it off.
                _playerController.UseSkillAwakening = !_playerController.UseSkillAwakening;
            }
            else if (input.StartsWith("Use skill "))
            {
                // "Use skill 1" is the first skill slot, modifier 0.
                int modifier = int.Parse(input.Substring("Use skill ".Length)) - 1;
                _playerController.ApplySkillChangeInput(modifier);
            }
        }

        public void InterpretHeldInput(string input)
        {
            if (_inputLabels == null)
            {
                WLog.LogError("Trying to call InterpretInput with no context initialized");
            }

            // From here, visible inputs can be blocked (ie in Cinematics)
            if (GameFlowManager.Instance.InputLockLevel >= InputLockLevel.HARD_LOCKED)
            {
                return;
            }

            // Camera movement is allowed only when unlocked or in CAMERA_ONLY.
            if (GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED || GameFlowManager.Instance.InputLockLevel == InputLockLevel.CAMERA_ONLY)
            {
                if (input == _inputLabels["Move camera"])
                {
                    InputAction inputAction = _inputManager.GetInputAction(input);
                    _cameraMovementManager.AddMovementDirection(inputAction.ReadValue<Vector2>());
                }
            }

            // The flag check makes this refresh once per press, not every held frame.
            if (input == _inputLabels["Alt infos"] && !DetailsModeSingleton.Instance.HoldingAlt)
            {
                DetailsModeSingleton.Instance.HoldingAlt = true;
                DescriptionParser.ShowAltInfos = true;
            }
        }

        /// <summary>
        /// Mirrors the held handler; the flags change only when they are set.
        /// </summary>
        public void InterpretUpInput(string input)
        {
            if (input == _inputLabels["Alt infos"] && DetailsModeSingleton.Instance.HoldingAlt)
            {
                DetailsModeSingleton.Instance.HoldingAlt = false;
                DescriptionParser.ShowAltInfos = false;
            }
        }

        /// <summary>
        /// If true, the input is blocked by the current tutorial rule: while a step constrains the
        /// player, only the map's clicks (which the step's own checks judge) go through.
        /// </summary>
        private bool IsInputConstrained(string input)
        {
            if (FTUEActionManager.CurrentInputConstraint == null)
            {
                return false;
            }

            return input != _inputLabels["Confirm"] && input != _inputLabels["Cancel"];
        }

        /// <summary>
        /// Sends a release for every remembered held input, so modifier flags don't stay stuck after
        /// focus loss.
        /// </summary>
        public void OnRefocusApp()
        {
            foreach (var heldInput in _currentlyHeldInputs)
            {
                InterpretUpInput(heldInput);
            }
            _currentlyHeldInputs.Clear();
        }
    }
}
