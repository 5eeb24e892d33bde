/*
 * Debug controls for the simulation scene, called from UI events. They fold the panel, toggle a
 * limitless mode, heal or damage the player and team-1 entities, move patient instability by one
 * step and reload the scene. Initialize must run first, since the handlers rely on the references
 * it stores. Audio and visual reactions go through one optional observer via CallbackNotify.
 */
using System;
using UnityEngine;
using Mitevel.Patterns;
using Mitevel.TailoredSimulations;
using Mitevel.Transposition;
using UnityEngine.EventSystems;
using Mitevel.Coroutines;
using Action = System.Action;

public class SimulatorControlPanel : MonoBehaviour, ICallbackSubject
{
	[SerializeField] private float _openPanelHeight = 330;
	[SerializeField] private float _closedPanelHeight = 30;
	
	[SerializeField] private GameObject _controlPanel;
	[SerializeField] private GameObject _scrollView;

	ICallbackObserver callbackObserver;
	private RectTransform _panelRT;
	private TurnBasedEncounterManager _tbeManager;
	private PatientStabilityManager _stabilityManager;
	private EffectInterpreter _effectInterpreter;
	private GameDataDatabase _gameDataDb;
	private GameState _gameState;
	private PostProcessManager _postProcessManager;
	
	public void Initialize(TurnBasedEncounterManager tbeManager, PatientStabilityManager stabilityManager, EffectInterpreter effectInterpreter, GameDataDatabase gameDataDb, GameState gameState, PostProcessManager postProcessManager)
	{
		_tbeManager = tbeManager;
		_stabilityManager = stabilityManager;
		_effectInterpreter = effectInterpreter;
		_gameDataDb = gameDataDb;
		_gameState = gameState;
		_postProcessManager = postProcessManager;
		_panelRT = (RectTransform)_controlPanel.transform;
	}

	public void Display()
	{
		_controlPanel.SetActive(true);
	}

	public void OnOpenCloseToggled(bool isOn)
	{
		// Only the panel height changes; the scroll view is hidden while folded.
		_panelRT.sizeDelta = new(_panelRT.sizeDelta.x, isOn ? _openPanelHeight : _closedPanelHeight);
		_scrollView.SetActive(isOn);
	}

	public void OnLimitlessToggled(bool isOn)
	{
		// Turning limitless on restores 8 AP to the player and resets player and awakened skill
		// cooldowns to zero, notifying the observer after each. Turning it off only clears the
		// flag.
		_gameState.transpositionData.isSimulatorLimitless = isOn;
		if (isOn)
		{
			Patterns.Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().UpdateAP(TranspositionActor.APUpdateType.UNAV_TO_AVAILABLE, 8);
			Patterns.Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().Controller.UpdateRemainingAP();
			CallbackNotify(AudioVisualEventOrchestrator.AP_RESTORE, Patterns.Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity());
            Patterns.Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().GetSkills().ForEach(x => { x.DecreaseCooldownTo(0); });
            _gameState.characterState.awakenedSkillsInTransposition.ForEach(x => { x.DecreaseCooldownTo(0); });
            CallbackNotify(AudioVisualEventOrchestrator.UPDATE_PLAYER_SKILL);
        }
	}

	public void SetPlayerToFullHealth()
	{
		var instance = _gameDataDb.GetEffectInstance("HealPercent_100");
		_effectInterpreter.InterpretEffect(instance, _effectInterpreter.defaultEffectCasterPlayerTeam, Patterns.Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity());
	}

	public void SetPlayerAt1HP()
	{
		// The player's maximum Hp is passed as the damage amount.
		_effectInterpreter.DealUnalteredDamage(Patterns.Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().GetAttribute("Hp").MaxValue, Patterns.Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity());
	}
	public void SetDummiesToFullHealth()
	{
		var instance = _gameDataDb.GetEffectInstance("HealPercent_100");
		foreach (var entity in _tbeManager.EntitiesInTurnOrder)
		{
			// Only team 1 entities are healed, with the enemy team's default caster as the source.
			if (entity.Team == 1)
			{
				_effectInterpreter.InterpretEffect(instance, _effectInterpreter.defaultEffectCasterEnemyTeam, entity);
			}
		}
	}

	public void RaiseInstability()
	{
		_stabilityManager.RaiseInstabilityBy(1, false);
	}

	public void LowerInstability()
	{
		_stabilityManager.LowerInstabilityBy(1);
	}

	public void ResetSimulation()
	{
		// Clears the limitless flag in the game state and removes the current overlay post-process
		// and all lock levels before the Transposition scene is loaded again.
		OnLimitlessToggled(false);
        _postProcessManager.KillCurrentOverlayPostProcess(true);
        Patterns.Singleton<GameFlowManager>.Instance.ReleaseAllLockLevels();
		Singleton<SceneLoader>.Instance.LoadScene(SceneLoader.eScene.Transposition);
	}
	
	public void Attach(ICallbackObserver observer)
	{
		callbackObserver = observer;
	}

	/// <summary>
	/// Clears the single observer whatever observer is passed.
	/// </summary>
	public void Detach(ICallbackObserver observer)
	{
		callbackObserver = null;
	}

	public void CallbackNotify(string tag, object subject = null, Action callback = null)
	{
		// Without an attached observer, notifications are dropped.
		if (callbackObserver == null)
		{
			return;
		}
		callbackObserver.Update(tag, subject, callback);
	}
}
