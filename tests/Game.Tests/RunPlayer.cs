using System;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Transposition;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

// The player in a run as the tests play it: the player's actor, whether its turn is open, and the inputs given as the
// player gives them (keys and the cursor, read by the input manager).
public static class RunPlayer
{
	public static TranspositionActor Player => Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();

	public static PlayerEntityController PlayerController => (PlayerEntityController)Player.Controller;

	public static bool IsPlayersTurnOpen(TurnBasedEncounterManager tbeManager) =>
		tbeManager.EntityInTurn == Player && PlayerController.isInTurn && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED;

	// An input as the player gives it: the control that the action is bound to is pressed for a frame.
	public static void Press(string action)
	{
		InputBinding binding = InputSystem.actions.FindAction(action).bindings.First(x => !x.isComposite && !x.isPartOfComposite);
		string path = binding.path;
		InputDevice device = path.StartsWith("<Mouse>") ? Mouse.current : Keyboard.current;
		ButtonControl control = (ButtonControl)device[path.Substring(path.IndexOf('/') + 1)];
		control.Press();
		EngineLoop.Step();
		control.Release();
		EngineLoop.Step();
	}

	// The cursor over a tile, long enough for the raycaster and the controller to rebuild the action.
	public static void PointAt(Position2D tile)
	{
		Vector3 world = IsometricWorldManager.Instance.CoordinatesToIsometricPos(tile.x, tile.y, 1);
		Mouse.current.position.Set(Camera.main.WorldToScreenPoint(world));
		EngineLoop.RunFrames(5);
	}

	// Runs frames, closing each enemy's intro panel as the player does, until done.
	public static bool RunClosingIntros(Func<bool> done, int maxFrames)
	{
		return EngineLoop.RunUntil(() =>
		{
			if (UIManager.Instance.enemyIntroPanel.IsUp)
				UIManager.Instance.enemyIntroPanel.CloseButton();
			return done();
		}, maxFrames);
	}

	// A private field of the game's, as the scene would have set it.
	public static T Field<T>(object owner, string name) =>
		(T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
}
