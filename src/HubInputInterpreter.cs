/*
 * Routes hub-scene input labels from the InputManager to the dialogue, tooltip, menu, shop and
 * camera components passed to the constructor. Initialize registers this interpreter for the HUB
 * context and must run first, because it creates the label dictionary and the held-input list.
 * InterpretInput runs pressed inputs through a chain of early returns. The chain starts with the
 * debug toggle and a focused text field that swallows everything. Overlays, glossary and credits
 * come next, then the hard-lock cutoff, shop transactions, the FTUE constraint and finally menu
 * actions. Held and released inputs switch DescriptionParser's display flags and refresh the open
 * menu's tooltips. OnRefocusApp replays releases for recorded held inputs.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Mitevel.Debugging;
using Mitevel.InputManaging;
using Mitevel.Patterns;

public class HubInputInterpreter : IInputInterpreter
{
	/// <summary>
	/// Maps each logical action name to the label the InputManager sends; keys and values are
	/// identical here, and every check compares the incoming string against a value looked up by
	/// key.
	/// </summary>
	private Dictionary<string, string> _inputLabels;

	/// <summary>
	/// Filled only when "Alt infos" is pressed and emptied only by OnRefocusApp.
	/// </summary>
	private List<string> _currentlyHeldInputs;

	#region InputContext attributes
	private InputManager _inputManager;
	private UICameraMovementManager _cameraMovementManager;
	private DialogueManager _dialogueManager;
	private PauseMenu _pauseMenu;
	private MenuHeader _menuHeader;
	private AreaMapMenu _areaMapMenu;
	private DebugPanel _debugPanel;
	private ShopMenu _shopMenu;
	private GearMenu _gearMenu;
	private PatientsMenu _patientsMenu;
	private NeuralShapingSubMenu _neuralShapingSubMenu;
	private NeuralFusionSubMenu _neuralFusionSubMenu;
	private SkillSubMenu _skillSubMenu;
	private FTUETooltip _ftueTooltip;
	private ThoughtTextManager _thoughtTextManager;
	private GameState _gameState;
	private TimeManager _timeManager;
	private GlossaryMenu _glossaryMenu;
	private CreditsMenu _creditsMenu;
	#endregion InputContext attributes

	public InputContextOptions InputContext { get; private set; }

	/// <summary>
	/// Only stores references; nothing is usable until Initialize builds the labels and subscribes.
	/// </summary>
	public HubInputInterpreter(
		InputManager inputManager,
		UICameraMovementManager cameraMovementManager,
		DialogueManager dialogueManager,
		PauseMenu pauseMenu,
		MenuHeader menuHeader,
		AreaMapMenu areaMapMenu,
		DebugPanel debugPanel,
		ShopMenu shopMenu,
		GearMenu gearMenu,
		PatientsMenu patientsMenu,
		NeuralShapingSubMenu neuralShapingSubMenu,
		SkillSubMenu skillSubMenu,
		FTUETooltip ftueTooltip,
		ThoughtTextManager thoughtTextManager,
		GameState gameState,
		NeuralFusionSubMenu neuralFusionSubMenu,
		TimeManager timeManager,
		GlossaryMenu glossaryMenu,
		CreditsMenu creditsMenu
		)
	{
		_inputManager = inputManager;
		_cameraMovementManager = cameraMovementManager;
		_dialogueManager = dialogueManager;
		_pauseMenu = pauseMenu;
		_menuHeader = menuHeader;
		_areaMapMenu = areaMapMenu;
		_debugPanel = debugPanel;
		_shopMenu = shopMenu;
		_gearMenu = gearMenu;
		_patientsMenu = patientsMenu;
		_neuralShapingSubMenu = neuralShapingSubMenu;
		_skillSubMenu = skillSubMenu;
		_ftueTooltip = ftueTooltip;
		_thoughtTextManager = thoughtTextManager;
		_gameState = gameState;
		_neuralFusionSubMenu = neuralFusionSubMenu;
		_timeManager = timeManager;
		_glossaryMenu = glossaryMenu;
		_creditsMenu = creditsMenu;
	}

	public void Initialize()
	{
		InputContext = InputContextOptions.HUB;

		_currentlyHeldInputs = new List<string>();
		
		_inputLabels = new Dictionary<string, string>()
		{
			{ "Move camera",	"Move camera" },
			{ "End turn",		"End turn" },
			{ "Pause",			"Pause" },
			{ "Center camera",	"Center camera" },
			{ "Debug panel",	"Debug panel" },
			{ "Cycle",			"Cycle" },
			{ "Edit skill",		"Edit skill" },
			{ "Dismantle skill","Dismantle skill" },
			{ "Reforge skill",  "Reforge skill" },
			{ "Sell",			"Sell" },
			{ "Confirm",		"Confirm" },
			{ "Alt infos",		"Alt infos" },
			{ "Glossary",		"Glossary" },
			{ "Enter",			"Enter" },
			{ "Ctrl mod",		"Ctrl mod" }
		};

		// Hands the label dictionary to the InputManager, which afterwards calls the Interpret
		// methods with these label strings for the HUB context.
		SubscribeToInputContext(InputContext, this, _inputLabels);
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
		// Checked before the text-field and lock tests, so in debug mode the panel toggles even
		// while typing or under a hard lock.
		if (input == _inputLabels["Debug panel"] && DebugParameters.Instance.DebugMode)
		{
			_debugPanel.TogglePanel();
		}

		// If an InputField is currently in focus, all other inputs are ignored
		if (UIUtility.GetFocusedElement()?.GetComponent<TMP_InputField>() != null)
		{
			return;
		}

		// If the dialogue is up, only certain inputs exit contextual menus
		if (input == _inputLabels["End turn"])
		{
			// If dialogue is active
			if (_dialogueManager.dialogueActive)
			{
				// End turn advances only the first visible overlay in this order: dialogue, FTUE
				// tooltip, patients storytelling, thought text, time-passage popup. Execution then
				// continues, so the same press can still confirm a shop transaction below.
				_dialogueManager.ProcessNextInput();
			}
			else if (_ftueTooltip.IsDisplayed)
			{
				if (_ftueTooltip.NextPageInput())
				{
					// Returns only when the tooltip consumed the press as a page turn; otherwise
					// End turn falls through to the later checks.
					return;
				}
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.PATIENTS && _patientsMenu.IsStorytellingModeUp)
			{
				_patientsMenu.ProcessNextInput();
			}
			// If thought text is active
			else if (_thoughtTextManager.IsThoughtUp)
			{
				_thoughtTextManager.ShowSkipButton();
			}
			else if(_timeManager.TimePassagePopupUp)
			{
				_timeManager.HideTimePassagePopup();
			}
		}

		// If the thought text is up, only the skip button input works
		else if (_thoughtTextManager.IsThoughtUp)
		{
			// While a thought is shown, Pause or Confirm only reveals its skip button, but
			// processing continues to the glossary and lock checks.
			if (input == _inputLabels["Pause"] || input == _inputLabels["Confirm"])
				_thoughtTextManager.ShowSkipButton();
		}

		// glossary menu only reacts to pause input
		if (_glossaryMenu.IsVisible && input == _inputLabels["Pause"])
		{
			// Closing the glossary or credits happens before the hard-lock test, so Pause still
			// dismisses them during a lock.
			_glossaryMenu.Hide();
			return;
		}
		if(_creditsMenu.IsDisplayed && input == _inputLabels["Pause"])
		{
			_creditsMenu.Hide(true);
			return;
		}

		// From here, visible inputs can be blocked (ie in Cinematics)
		if (GameFlowManager.Instance.InputLockLevel >= InputLockLevel.HARD_LOCKED)
		{
			// GameFlowManager reports the highest level among active locks, so a single
			// HARD_LOCKED or higher lock blocks everything below.
			return;
		}

		if (input == _inputLabels["Glossary"])
		{
			if(UIUtility.GetFocusedElement()?.GetComponent<TMP_InputField>() == null)
				_glossaryMenu.Display();
		}

		// Shop related
		if (_shopMenu.IsTransactionInProgress && _shopMenu.Displayed)
		{
			// During a visible shop transaction, End turn or Enter confirms it and Pause cancels
			// it; both return before Pause can reach the pause menu.
			if (input == _inputLabels["End turn"] || input == _inputLabels["Enter"])
			{
				_shopMenu.ConfirmTransaction();
				return;
			}

			if (input == _inputLabels["Pause"])
			{
				_shopMenu.CancelTransaction();
				return;
			}
		}

		if (input == _inputLabels["Alt infos"])
		{
			// Records both names so OnRefocusApp can send releases if focus is lost while held;
			// the press itself does nothing else here.
			if (!_currentlyHeldInputs.Contains("Details mod"))
			{
				_currentlyHeldInputs.Add("Details mod");
			}
			if (!_currentlyHeldInputs.Contains("Alt infos"))
			{
				_currentlyHeldInputs.Add("Alt infos");
			}
		}

		if (input == _inputLabels["Pause"])
		{
			// With no menu open, Pause toggles the pause menu and returns before the FTUE
			// constraint check, so pausing works under any constraint. With a menu open and the
			// time popup up, the popup is hidden and Pause continues to the second Pause block.
			if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.NONE)
			{
				_pauseMenu.Toggle();
				_menuHeader.HideTooltip();
				return;
			}
			else if(_timeManager.TimePassagePopupUp)
			{
				_timeManager.HideTimePassagePopup();
			}
		}

		// If the input is constrained by the current rule, it is blocked
		if (IsInputConstrained(input))
		{
			// Below this point every action is skipped while an FTUE constraint is set.
			return;
		}

		// Second-stage Pause handling: an active dialogue advances first, then a shop transaction
		// is cancelled, then Neural Shaping hides its crafted-skill panel before closing, and any
		// other menu closes directly.
		if (input == _inputLabels["Pause"])
		{
			if (_dialogueManager.dialogueActive)
			{
				_dialogueManager.ProcessNextInput();
				return;
			}
			else if (_menuHeader.DisplayedMenu != MenuHeader.eMenu.NONE)
			{
				if (_shopMenu.IsTransactionInProgress)
				{
					_shopMenu.CancelTransaction();
					return;
				}
				if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.NEURAL_SHAPING)
				{
					if (_neuralShapingSubMenu.IsCraftedSkillPanelUp)
					{
						_neuralShapingSubMenu.HideCraftedSkillTooltip();
					}
					else
					{
						_menuHeader.CloseCurrentMenu(true);
					}
				}
				else
				{
					_menuHeader.CloseCurrentMenu(true);
				}
			}
		}
		else if (input == _inputLabels["Center camera"])
		{
			_areaMapMenu.CenterCamera();
		}
		else if (input == _inputLabels["Cycle"])
		{
			if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.SHOP)
			{
				_shopMenu.CycleThroughTooltip();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.GEAR)
			{
				_gearMenu.CycleThroughTooltip();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.PATIENTS)
			{
				_patientsMenu.CycleThroughTooltip();
			}
		}
		else if (input == _inputLabels["Reforge skill"])
		{
			// Sent to both submenus; each one decides whether the input applies to its own state.
			_neuralShapingSubMenu.InputReforgeSkill();
			_skillSubMenu.InputReforgeSkill();
		}
		else if (input == _inputLabels["Dismantle skill"])
		{
			_neuralShapingSubMenu.InputDismantleSkill();
			_skillSubMenu.InputDismantleSkill();
		}
		else if (input == _inputLabels["Sell"])
		{
			// Sent to both menus, each of which acts on its own hovered item.
			_neuralShapingSubMenu.InputSellHovered();
			_gearMenu.InputSellHovered();
		}
		else if (input == _inputLabels["Edit skill"])
		{
			_skillSubMenu.InputEditSkill();
		}
	}

	public void InterpretHeldInput(string input)
	{
		// From here, visible inputs can be blocked (ie in Cinematics)
		if (GameFlowManager.Instance.InputLockLevel >= InputLockLevel.HARD_LOCKED)
		{
			// Checked first, so nothing held, including camera movement, works at HARD_LOCKED or
			// above.
			return;
		}
	   
		if (_inputLabels == null)
		{
			WLog.LogError("Trying to call InterpretInput with no context initialized");
		}

		// If an InputField is currently in focus, all other inputs are ignored
		if (UIUtility.GetFocusedElement()?.GetComponent<TMP_InputField>() != null)
		{
			return;
		}

		if (GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED || GameFlowManager.Instance.InputLockLevel == InputLockLevel.CAMERA_ONLY)
		{
			if (input == _inputLabels["Move camera"])
			{
				// Camera moves only at UNLOCKED or CAMERA_ONLY and before the FTUE constraint
				// check, so panning still works under an FTUE constraint. The direction is read as
				// a Vector2 from the input action.
				InputAction inputAction = _inputManager.GetInputAction(input);
				_cameraMovementManager.AddMovementDirection(inputAction.ReadValue<Vector2>());
			}
		}

		// If the input is constrained by the current rule, it is blocked
		if (IsInputConstrained(input))
		{
			return;
		}

		// The flag check means tooltips refresh once when the hold begins instead of on every held
		// call.
		if (input == _inputLabels["Alt infos"] && !DescriptionParser.ShowAltInfos)
		{
			DescriptionParser.ShowAltInfos = true;
			if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.NEURAL_SHAPING)
			{
				_neuralShapingSubMenu.UpdateSynapseTooltip();
				_neuralFusionSubMenu.UpdateTooltips();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.PATIENTS)
			{
				_patientsMenu.UpdateTooltips();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.GEAR)
			{
				_gearMenu.UpdateTooltips();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.SHOP)
			{
				_shopMenu.UpdateTooltips();
			}
		}

		// Same pattern for the affix display: set the flag once, then refresh the open menu's
		// tooltips.
		if (input == _inputLabels["Ctrl mod"] && !DescriptionParser.ShowAvailableAffixes)
		{
			DescriptionParser.ShowAvailableAffixes = true;
			if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.NEURAL_SHAPING)
			{
				_neuralShapingSubMenu.UpdateSynapseTooltip();
				_neuralFusionSubMenu.UpdateTooltips();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.PATIENTS)
			{
				_patientsMenu.UpdateTooltips();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.GEAR)
			{
				_gearMenu.UpdateTooltips();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.SHOP)
			{
				_shopMenu.UpdateTooltips();
			}
		}
	}

	public void InterpretUpInput(string input)
	{
		// Release has no lock or focus checks, so the display flags are always cleared even during
		// a hard lock or while typing.
		if (input == _inputLabels["Alt infos"] && DescriptionParser.ShowAltInfos)
		{
			DescriptionParser.ShowAltInfos = false;
			if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.NEURAL_SHAPING)
			{
				_neuralShapingSubMenu.UpdateSynapseTooltip();
				_neuralFusionSubMenu.UpdateTooltips();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.PATIENTS)
			{
				_patientsMenu.UpdateTooltips();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.GEAR)
			{
				_gearMenu.UpdateTooltips();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.SHOP)
			{
				_shopMenu.UpdateTooltips();
			}
		}

		if (input == _inputLabels["Ctrl mod"] && DescriptionParser.ShowAvailableAffixes)
		{
			DescriptionParser.ShowAvailableAffixes = false;
			if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.NEURAL_SHAPING)
			{
				_neuralShapingSubMenu.UpdateSynapseTooltip();
				_neuralFusionSubMenu.UpdateTooltips();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.PATIENTS)
			{
				_patientsMenu.UpdateTooltips();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.GEAR)
			{
				_gearMenu.UpdateTooltips();
			}
			else if (_menuHeader.DisplayedMenu == MenuHeader.eMenu.SHOP)
			{
				_shopMenu.UpdateTooltips();
			}
		}
	}

	/// <summary>
	/// If true, the input is blocked for the current input context.
	/// </summary>
	/// <param name="input"></param>
	/// <returns></returns>
	private bool IsInputConstrained(string input)
	{
		// If there is an overall FTUE constraint
		if (FTUEActionManager.CurrentInputConstraint != null)
		{
			// Any non-null FTUE constraint blocks every input reaching this check; the input
			// argument itself is not examined.
			return true;
		}

		// Input is not constrained
		else
		{
			return false;
		}
	}
	public void OnRefocusApp()
	{
		// InterpretUpInput does not modify the list, so iterating it here is fine. "Details mod"
		// matches no label, so only "Alt infos" has an effect.
		foreach (var heldInput in _currentlyHeldInputs)
		{
			InterpretUpInput(heldInput);
		}
		_currentlyHeldInputs.Clear();
	}
}
