/*
 * Handles main-menu inputs registered for the MAIN_MENU context. Pause closes credits, then
 * settings, and otherwise goes to the main menu's escape handling. End turn closes credits. Held
 * and released inputs are ignored.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Mitevel.Debugging;
using Mitevel.InputManaging;
using Mitevel.Patterns;

public class MainMenuInputInterpreter : IInputInterpreter
{
	private Dictionary<string, string> _inputLabels;

	private List<string> _currentlyHeldInputs;

	#region InputContext attributes
	private InputManager _inputManager;
	private MainMenu _mainMenu;
	private CreditsMenu _creditsMenu;
	private SettingsMenu _settingsMenu;
	private DebugPanel _debugPanel;
	#endregion InputContext attributes

	public InputContextOptions InputContext { get; private set; }

	/// <summary>
	/// Only stores references; Initialize must run before any input arrives.
	/// </summary>
	public MainMenuInputInterpreter(
		InputManager inputManager,
		MainMenu mainMenu,
		DebugPanel debugPanel,
		CreditsMenu creditsMenu,
		SettingsMenu settingsMenu
		)
	{
		_inputManager		= inputManager;
		_mainMenu			= mainMenu;
		_debugPanel			= debugPanel;
		_creditsMenu		= creditsMenu;
		_settingsMenu		= settingsMenu;
	}

	public void Initialize()
	{
		InputContext = InputContextOptions.MAIN_MENU;

		_currentlyHeldInputs = new List<string>();
		
		_inputLabels = new Dictionary<string, string>()
		{
			{ "Pause",			"Pause" },
			{ "Debug panel",	"Debug panel" },
			{ "End turn",		"End turn" }
		};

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
		// Only logs; the dictionary lookups below still run.
		if (_inputLabels == null)
		{
			WLog.LogError("Trying to call InterpretInput with no context initialized");
		}

		if (input == _inputLabels["Debug panel"] && DebugParameters.Instance.DebugMode)
		{
			_debugPanel.TogglePanel();
		}

		// Pause closes the first open layer (credits, then settings) and otherwise goes to the
		// main menu; it always returns, so End turn handling below never sees it.
		if (input == _inputLabels["Pause"])
		{
			if (_creditsMenu.IsDisplayed)
			{
				_creditsMenu.Hide(true);
			}
			else if (_settingsMenu.IsUp)
			{
				_settingsMenu.Hide();
			}
			else
			{
				// Opens the options menu or closes any other menu that may be up
				_mainMenu.ParseEscInput();
			}
			return;
		}
		if(_creditsMenu.IsDisplayed && input == _inputLabels["End turn"])
		{
			_creditsMenu.Hide(true);
		}
	}

	/// <summary>
	/// Held and released inputs have no effect in this context.
	/// </summary>
	public void InterpretHeldInput(string input)
	{
	}

	public void InterpretUpInput(string input)
	{
	}
	/// <summary>
	/// InterpretUpInput is empty here, so this only empties the list.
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
