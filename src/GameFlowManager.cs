using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Mitevel.Patterns;

/// <summary>
/// Owns the game time scale, scaled gameplay timers and the stacked input lock levels.
/// </summary>
public class GameFlowManager : Singleton<GameFlowManager>, ICallbackSubject
{
	private ICallbackObserver callbackObserver;
	private AnimationManager animationManager;
	private DebugPanel _debugPanel;

	[SerializeField] private GameState _gameState;

	public float TranspositionTimeFlowMultiplier { get; private set; } = 1;
	public float TimeFlowMultiplier { get; private set; } = DEFAULT_TIMESCALE;
	private float timersFlowMultiplier = DEFAULT_TIMESCALE;
	public const float DEFAULT_TIMESCALE = 1;
	protected GameFlowManager()
	{
	}

	/// Custom Time.deltatime that take flow multiplier into account
	public float DeltaTime { get { return Time.deltaTime; } }

	#region Input Lock Management
	/// This class manages input locks. 
	/// Classes that require an input lock do not reference this class directly,
	/// but go through the InputManager with a certain input lock level.
	/// The InputManager will then query this class with a SetLockLevel function,
	/// which stores a certain level, provides a corresponding ID and returns the ID.
	/// When finished using the lock, the first class must call the function ReleaseLockLevel(id)
	/// and the InputManager will figure out the new state of InputLockLevel.
	/// The highest LockLevel in queue is always returned.
	/// A property, InputLockLevel, indicates the current level of input locking.
	public InputLockLevel InputLockLevel { get; private set; }

	private Dictionary<int, InputLockLevel> lockLevelQueue;
	private int currentLockId;

	private List<GameTimer> gameTimers;

	#endregion Input Queue

	#region Focus Management

	public bool GameHasFocus { get; private set; }

	#endregion Focus Management

	private void Awake()
	{
		lockLevelQueue = new Dictionary<int, InputLockLevel>();

		gameTimers = new List<GameTimer>();

		_debugPanel = FindObjectOfType<DebugPanel>();
	}

	void Start()
	{
		if (gameTimers != null)
		{
			gameTimers.Clear();
		}
	}

	void Update()
	{

		if (Application.isEditor)
		{
			var keyboard = Keyboard.current;

			if (keyboard.leftCtrlKey.IsPressed() && keyboard.gKey.wasPressedThisFrame)
			{
				string rem = "Remaining lock levels: ";
				foreach (int k in lockLevelQueue.Keys)
				{
					rem += k.ToString() + "_" + lockLevelQueue[k].ToString() + "; ";
				}
				WLog.Log(rem);
			}
		}
		if (gameTimers == null)
		{
			return;
		}

		// At zero speed timers are frozen, not advanced.
		if (TimeFlowMultiplier == 0)
		{
			return;
		}

		// Removing inside the loop, so the index steps back to avoid skipping the next timer.
		for (int i = 0; i < gameTimers.Count; i++)
		{
			gameTimers[i].Update(DeltaTime / TimeFlowMultiplier);
			if (gameTimers[i].IsDone)
			{
				gameTimers.RemoveAt(i);
				i--;
			}
		}
	}

	public void Initialize(AnimationManager animationManager)
	{
		this.animationManager = animationManager;
		// The saved transposition speed is clamped to 1..5 before use.
		SetTranspositionTimeFlowMultiplier(Mathf.Clamp(_gameState.settingsState.transpositionGameSpeed, 1, 5));
	}

	public Action<float> OnTranspositionGameSpeedChanged;

	public void SetTranspositionTimeFlowMultiplier(float transpoFlowMultiplier)
	{
		TranspositionTimeFlowMultiplier = transpoFlowMultiplier;
		_gameState.settingsState.transpositionGameSpeed = transpoFlowMultiplier;

		// Applies the speed immediately only in the Transposition scene and when the game is not
		// paused at timeScale 0.
		if(SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition && Time.timeScale != 0)
		{
			SetTimeFlowMultiplier(transpoFlowMultiplier);
		}

		if (SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition)
			OnTranspositionGameSpeedChanged?.Invoke(transpoFlowMultiplier);
	}

	public void SetTimeFlowMultiplier()
	{
		if (SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition)
		{
			SetTimeFlowMultiplier(TranspositionTimeFlowMultiplier);
			return;
		}
		
		SetTimeFlowMultiplier(1);
	}

	public void SetTimeFlowMultiplier(float flowMultiplier)
	{
		WLog.Log("SetTimeFlowMultiplier " + flowMultiplier, WLog.LogLevel.verbose);

		TimeFlowMultiplier = flowMultiplier;

		// Also drives Unity's global timeScale, so 0 pauses physics and animations too.
		Time.timeScale = flowMultiplier;

		// Dividing remaining times by zero is skipped.
		if (flowMultiplier != 0)
		{
			foreach (GameTimer timer in gameTimers)
			{
				timer.TimeScale(flowMultiplier / timersFlowMultiplier);
			}
			timersFlowMultiplier = flowMultiplier;
		}

		_debugPanel.TextUpdateCurrentTimescale();
	}

	public GameTimer SetTimer(float duration)
	{
		// The duration is divided by the current multiplier; for example 4 seconds at speed 2
		// starts at 2.
		GameTimer newTimer = new GameTimer(TimeFlowMultiplier == 0 ? duration : (duration / TimeFlowMultiplier));
		gameTimers.Add(newTimer);

		return newTimer;
	}

	#region InputManagement Functions

	/// <summary>
	/// Call this to set an input lock to any level.
	/// Stores a level of input lock in a queue,
	/// returns the corresponding id for use in ReleaseLock().
	/// </summary>
	public int SetLockLevel(InputLockLevel lockLevel)
	{
		// Ids grow for the manager's lifetime and are never reused, so a stale id can't release a
		// newer lock.
		WLog.Log("Setting lock " + currentLockId + "_" + lockLevel + "; stack: " + UnityEngine.StackTraceUtility.ExtractStackTrace());

		lockLevelQueue.Add(currentLockId, lockLevel);

		currentLockId++;
		// The level only rises here; a lower request is stored but changes nothing until higher
		// locks are released. The callback fires only on leaving UNLOCKED.
		if (InputLockLevel < lockLevel)
		{
			if (InputLockLevel == InputLockLevel.UNLOCKED)
			{
				CallbackNotify(AudioVisualEventOrchestrator.LOCK_LEVEL_PROCESSING, lockLevel, null);
			}

			InputLockLevel = lockLevel;
			_debugPanel.TogglePanelInteractibility(InputLockLevel < InputLockLevel.HARD_LOCKED);
			DebugLockLevelQueue();
		}
		return currentLockId - 1;
	}

	/// <summary>
	/// Call this to release a certain level of input lock.
	/// The ID to be released was given to the classed when
	/// they called the SetLockLevel function.
	/// </summary>
	public void ReleaseLockLevel(int id)
	{
		WLog.Log("Releasing lock " + id + " _ " + Time.time);

		lockLevelQueue.Remove(id);

		if (lockLevelQueue.Keys.Count == 0)
		{
			InputLockLevel = InputLockLevel.UNLOCKED;
		}
		else
		{
			// The current level is the highest level still held; for example after releasing a
			// CINEMATIC lock with a CAMERA_ONLY lock remaining, the level drops to CAMERA_ONLY.
			int newlockLevel = 0;
			foreach (int k in lockLevelQueue.Keys)
			{
				InputLockLevel kLockLevel = lockLevelQueue[k];
				if ((int)kLockLevel > newlockLevel)
				{
					newlockLevel = (int)kLockLevel;
				}
			}

			InputLockLevel = (InputLockLevel)newlockLevel;

			WLog.Log("Remaining lock level = " + InputLockLevel);
		}

		_debugPanel.TogglePanelInteractibility(InputLockLevel < InputLockLevel.HARD_LOCKED);
		DebugLockLevelQueue();

		// The callback fires only when every lock is gone.
		if (InputLockLevel == InputLockLevel.UNLOCKED)
		{
			CallbackNotify(AudioVisualEventOrchestrator.LOCK_LEVEL_PROCESSING, InputLockLevel, null);
		}
	}

	public void ReleaseAllLockLevels()
	{
		WLog.Log("Releasing all locks");

		lockLevelQueue.Clear();

		InputLockLevel = InputLockLevel.UNLOCKED;
		_debugPanel.TogglePanelInteractibility(true);
		DebugLockLevelQueue();

		CallbackNotify(AudioVisualEventOrchestrator.LOCK_LEVEL_PROCESSING, InputLockLevel, null);
	}

	public void DebugLockLevelQueue()
	{
		if (!_debugPanel.IsUp)
		{
			return;
		}
		string qstr = "";
		if (lockLevelQueue != null)
		{
			foreach (int k in lockLevelQueue.Keys)
			{
				qstr += "Lock " + k + " - " + lockLevelQueue[k] + "\n";
			}
		}

		_debugPanel.UpdateLockLevelQueueStr(qstr);
	}

	#endregion InputManagement Functions

	#region ICallbackSubject Implement

	/// <summary>
	/// Holds a single observer; attaching replaces the previous one and detaching clears it
	/// whatever is passed.
	/// </summary>
	public void Attach(ICallbackObserver observer)
	{
		this.callbackObserver = observer;
	}

	public void Detach(ICallbackObserver observer = null)
	{
		this.callbackObserver = null;
	}

	public void CallbackNotify(string tag, object subject, Action callback)
	{
		if (callbackObserver == null)
		{
			return;
		}

		callbackObserver.Update(tag, subject, callback);
	}

	#endregion ICallbackSubject Implement

	private void OnApplicationFocus(bool focus)
	{
		GameHasFocus = focus;
	}
}

/// <summary>
/// Countdown in scaled seconds; done once the remaining time reaches zero or below.
/// </summary>
public class GameTimer
{
	private float currentTime;

	public bool IsDone { get; private set; }

	public void Update(float value)
	{
		currentTime -= value;
		if (currentTime <= 0)
		{
			IsDone = true;
		}
	}

	public void TimeScale(float multiplier)
	{
		currentTime /= multiplier;
	}

	public GameTimer(float value)
	{
		currentTime = value;
	}
}
