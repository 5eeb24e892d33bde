/*
 * Runs the death screen. Display locks input, counts the player's ankhs from the character stash
 * and the transposition inventory, and enables one button per ankh type when awareness (or the
 * darkness attribute path) covers the resurrection sickness. UseAnkh spends awareness, takes an
 * ankh from the transposition inventory before the stash, and starts a coroutine that consumes it,
 * resurrects the player and applies follow-up effects. GiveUp, GiveUpFromPauseMenu and
 * FailObjective instead end the run by notifying the observer with the DEATH tag. The ankh
 * coroutine and these three methods release the input lock held in _lockId, and all audiovisual
 * feedback goes through the single observer set by Attach.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.InputManaging;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Action = System.Action;

#pragma warning disable CS0618 // Obsolete
public class DeathPanel : MonoBehaviour, ICallbackSubject
{
	/// <summary>
	/// -1 means no input lock is held; Display stores the id returned by SetLockLevel and each
	/// release path resets it to -1.
	/// </summary>
	private int _lockId = -1;

	/// <summary>
	/// Only one observer is kept: Attach replaces it and Detach clears it whatever argument is
	/// passed.
	/// </summary>
	private ICallbackObserver callbackObserver;

	[SerializeField]
	private ProceduralGenerationScriptableObject _procGenSo;

	[SerializeField]
	private TextMeshProUGUI _awarenessValue;

	[SerializeField]
	private GameObject _neuralAnkhsDisabled;

	[SerializeField]
	private Button _giveUpButton;

	[SerializeField]
	private GameObject _ftueGift;

	private UIGraphicsScriptableObject _uiGraphicsSo;

	private GameState _gameState;

	private GameDataDatabase _gameDataDb;

	private EffectInterpreter _effectInterpreter;

	private TurnBasedEncounterManager _tbeManager;

	private TranspositionInventoryUI _transpositionInventoryUi;

	private UIManager _uiManager;

	private AudioManager _audioManager;

	private DeathManager _deathManager;

	private MapManager _mapManager;

	private SimpleItemTooltipWidget _tooltip;

	private Animator _animator;

	/// <summary>
	/// One entry per child of Panel/Ankh band/Ankhs, in child order, so button i always shows
	/// _ankhTypes[i].
	/// </summary>
	private List<AnkhButton> _ankhButtons;

	private List<SimpleItemizable> _ankhTypes;

	/// <summary>
	/// Read only by SendDisconnectedEvent; ObjectiveFailure matters there only while this is true.
	/// </summary>
	public bool IsObjectiveFailure { get; set; }

	public TranspositionObjectivesManager.ObjectiveFailureMotive ObjectiveFailure { get; set; }

	/// <summary>
	/// Must run before Display or UseAnkh. It caches the collaborators and builds the ankh buttons
	/// from a child path found by name, so Panel/Ankh band/Ankhs must exist under this object.
	/// </summary>
	public void Initialize(GameState gameState, GameDataDatabase gameDataDb, EffectInterpreter effectInterpreter,
		TurnBasedEncounterManager tbeManager, SimpleItemTooltipWidget tooltip,
		IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo,
		TranspositionInventoryUI transpositionInventoryUi, UIManager uiManager, AudioManager audioManager,
		DeathManager deathManager, MapManager mapManager)
	{
		_uiGraphicsSo = uiGraphicsSo;
		_gameState = gameState;
		_gameDataDb = gameDataDb;
		_effectInterpreter = effectInterpreter;
		_tbeManager = tbeManager;
		_tooltip = tooltip;
		_transpositionInventoryUi = transpositionInventoryUi;
		_uiManager = uiManager;
		_audioManager = audioManager;
		_deathManager = deathManager;
		_mapManager = mapManager;

		_animator = GetComponent<Animator>();

		Transform ankhs = transform.Find("Panel").Find("Ankh band").Find("Ankhs");
		_ankhButtons = new List<AnkhButton>();
		for (int i = 0; i < ankhs.childCount; ++i)
		{
			_ankhButtons.Add(new AnkhButton(ankhs.GetChild(i).gameObject, _tooltip, iconsSo, uiGraphicsSo,
				_audioManager));
		}

		// Display indexes this list by button position, so it needs at least as many entries as
		// there are ankh buttons.
		_ankhTypes = _gameDataDb.GetAnkhItems();
	}

	public void Display()
	{
		WLog.Log("Displaying death menu", WLog.LogLevel.fundamental);
		// The id is kept so the resurrection coroutine or an end-of-run method can release this
		// same lock later.
		_lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
		var playerAnkhs = _gameState.characterState.ankhInventory.ItemList;
		var transpoAnkhs =
			_gameState.transpositionData.transpositionInventoryState.ItemList.FindAll(x =>
				x.ItemType == GenericItem.eItemType.ankh);
		// Read once and reused for the FTUE gift, the awareness label and every button check
		// below.
		int resSicknessCount = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().StatusComponent.ResurrectionSicknessValue;

		_ftueGift.SetActive(false);

		//Awareness widget
		if (!_gameState.progressionState.progressionUnlocks.HasCompleted("Give up"))
		{
			// Until the "Give up" unlock is completed, giving up is blocked and the panel instead
			// makes a resurrection possible by topping up awareness and, if needed, handing out a
			// free ankh.
			_giveUpButton.interactable = false;
			if (resSicknessCount > Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().Awareness)
			{
				// Example: sickness 3 and awareness 1 give an extra need of 2, so 200 is added to
				// the awareness gauge.
				int extraAwarenessNeeded = resSicknessCount -
				                           Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().Awareness;
				Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().AddToAwarenessGauge(extraAwarenessNeeded *
					100);
				CallbackNotify(AudioVisualEventOrchestrator.AWARENESS_CHANGE,
					Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity(), null);
				_ftueGift.SetActive(true);
			}

			//give an Ankh if a player has none
			int ankhCount = 0;
			foreach (SimpleItem item in playerAnkhs)
			{
				if (item == null)
				{
					// A null entry is an empty slot and is skipped.
					continue;
				}

				// Sums Count over every stash stack, so stacks of 2 and 1 give 3.
				ankhCount += item.Count;
			}

			foreach (GenericItem item in transpoAnkhs)
			{
				if (item == null)
				{
					return;
				}

				ankhCount += item.Count;
			}

			// Only when both inventories hold zero ankhs is one Dull Ankh added to the
			// transposition inventory.
			if (ankhCount == 0)
			{
				_gameState.transpositionData.transpositionInventoryState.AddItem(new GenericItem(
					_gameDataDb.GetItemInstance("Dull Ankh"),
					_gameDataDb,
					1));
				// The list is queried again so the display loop below sees the Dull Ankh just
				// added.
				transpoAnkhs =
					_gameState.transpositionData.transpositionInventoryState.ItemList.FindAll(x =>
						x.ItemType == GenericItem.eItemType.ankh);
				_ftueGift.SetActive(true);
			}
		}
		else
		{
			_giveUpButton.interactable = true;
		}

		//Neural Ankhs Check
		_neuralAnkhsDisabled.SetActive(_deathManager.DisabledAnkhs || _gameState.isInitialized &&
		                               _gameState.transpositionData?.patient != null &&
		                               _gameState.transpositionData.patient.MapData.disabledAnkhs);

		// Read after the FTUE block so the comparisons below see any awareness that block changed.
		int playerAwareness = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().Awareness;
		_awarenessValue.text = resSicknessCount.ToString();
		// White when the sickness cost is covered by awareness, red otherwise; sickness 2 with
		// awareness 2 is still white.
		_awarenessValue.color = resSicknessCount <= playerAwareness
			? _uiGraphicsSo.titleWhite
			: _uiGraphicsSo.errorRed;

		//Display ankhs
		for (int i = 0; i < _ankhButtons.Count; ++i)
		{
			// Each button shows the combined count of one ankh type across both inventories.
			SimpleItemizable ankhType = _ankhTypes[i];
			int count = 0;
			// Null stash slots are skipped by the predicate.
			SimpleItem ankhFromPlayerState = playerAnkhs.Find(x => x != null && x.ItemId == ankhType.Id);
			if (ankhFromPlayerState != null)
			{
				count += ankhFromPlayerState.Count;
			}

			WLog.Log("Ankh " + ankhType.Id + " count from gamestate = " + count, WLog.LogLevel.fundamental);

			// Transposition items are matched by the id of their itemizable, not by a stored item
			// id.
			GenericItem ankhFromTp = transpoAnkhs.Find(x => x.GetItemizable().Id == ankhType.Id);
			if (ankhFromTp != null)
			{
				count += ankhFromTp.Count;
				WLog.Log("Ankh " + ankhType.Id + " count from transpo inv = " + ankhFromTp.Count,
					WLog.LogLevel.fundamental);
			}

			if (count > 0)
			{
				_ankhButtons[i].draggable.AssignNewObject(new GenericItem(ankhType, _gameDataDb, count));
				int darknessCount = 0;
				var darknessEffectActive = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity()
					.TryGetAttribute("Darkness instead of awareness");
				if (darknessEffectActive?.CurrentValue > 0)
				{
					// Only when the darkness attribute is above 0. Example: DarknessValue 7 gives
					// 10 - 7 = 3.
					darknessCount =
						10 - (int)Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().StatusComponent
							.DarknessValue;
				}
				// A button is usable if awareness covers the sickness or the darkness count does;
				// with sickness 3, awareness 0 and a darkness count of 3 it is still enabled.
				_ankhButtons[i].button.interactable = resSicknessCount <= playerAwareness ||
				                                      resSicknessCount <= darknessCount;
			}
			else
			{
				// A zero-count item is still assigned so the slot keeps showing its ankh type, but
				// the button is disabled.
				_ankhButtons[i].draggable.AssignNewObject(new GenericItem(ankhType, _gameDataDb, 0));
				_ankhButtons[i].button.interactable = false;
			}
		}

		// Fired only after every button has been set up.
		_animator.SetTrigger("show");
	}

	/// <summary>
	/// index is the button position and selects _ankhTypes[index]. Awareness is spent here, before
	/// the ankh is looked up.
	/// </summary>
	public void UseAnkh(int index)
	{
		TranspositionActor player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
		//update awareness and insane count
		int currentSicknessCount = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().StatusComponent.ResurrectionSicknessValue;
		int darknessCount = 0;
		// With no sickness nothing is spent and darknessCount stays 0.
		if (currentSicknessCount > 0)
		{
			if (currentSicknessCount > player.Awareness)
			{
				//Using an ankh will ALWAYS make insane count 0. However, a player
				//might be using ankhs when they don't have enough
				//awareness - hence, they will have a greater value than
				//insane count. Send the extra awareness to probing awareness.
				darknessCount = currentSicknessCount - player.Awareness;
				_gameState.transpositionData.awarenessSpent += player.Awareness;
				player.SpendAwareness(player.Awareness);
			}
			else
			{
				//If they're not going past limited awareness, simply
				//consume the awareness
				player.SpendAwareness(currentSicknessCount);
				// awarenessSpent grows by exactly what SpendAwareness was given in either branch.
				_gameState.transpositionData.awarenessSpent += currentSicknessCount;
			}

			// Refreshes the awareness widget only when something was spent.
			_uiManager.AwarenessWidget.UpdateAwareness(player);
		}

		SimpleItem ankh = null;
		//Try to pull ankhs from transpo inv first
		GenericItem ankhGenericItem = _gameState.transpositionData.transpositionInventoryState.ItemList
			.Find(x => x.GetItemizable().Id == _ankhTypes[index].Id);
		// The transposition inventory is searched first; the stash is used only if it has no item
		// of this type.
		if (ankhGenericItem != null)
		{
			// The cast requires the item's data to be a SimpleItem.
			ankh = (SimpleItem)ankhGenericItem.GetData();
		}

		//If transpo inv had none,pull the ankh from player stash
		ankh ??= _gameState.characterState.ankhInventory.ItemList.Find(x => x.StoredData.Id == _ankhTypes[index].Id);

		// If neither inventory holds this type, no coroutine starts and _lockId stays held.
		if (ankh == null)
		{
			return;
		}

		WLog.Log( "Using ankh " + ankh.ItemId + " from transpo inventory: " + (ankhGenericItem != null), WLog.LogLevel.fundamental);
		// Runs on the CoroutineManager singleton rather than on this MonoBehaviour.
		Singleton<CoroutineManager>.Instance.CallCoroutine(UseAnkh(index, ankh, ankhGenericItem, darknessCount));
	}

	/// <summary>
	/// Consumes the chosen ankh, applies its resurrection effect, waits for the observer's
	/// feedback, then applies sickness, the optional Hope and Darkness effects, releases the lock
	/// and unpauses the encounter.
	/// </summary>
	private IEnumerator UseAnkh(int index, SimpleItem ankhItem, GenericItem transpoAnkhItem, int darknessCount)
	{
		WLog.Log("Used Ankh", WLog.LogLevel.fundamental);
		// The item leaves whichever inventory UseAnkh found it in; the transposition copy is
		// removed through the inventory UI.
		if (transpoAnkhItem != null)
		{
			_transpositionInventoryUi.RemoveItem(transpoAnkhItem);
		}
		else
		{
			_gameState.characterState.ankhInventory.RemoveItem(ankhItem, false);
		}

		TranspositionActor player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
		// The ankh's own item id names the resurrection effect to apply.
		Effect resEffect = _gameDataDb.GetEffectInstance(ankhItem.ItemId);
		// The target type is set before interpretation so the effect treats the player as an ally.
		resEffect.SetTargetType(EffectTargetType.ALLY);
		_effectInterpreter.InterpretEffect(resEffect,
			_effectInterpreter.defaultEffectCasterPlayerTeam, player, true);
		_animator.SetTrigger("res");

		_tbeManager.ResurrectPlayer();
		_tooltip.ToggleTooltip(false);

		bool isFeedbackDone = false;
		var effectData = new EffectParameterWrapper(resEffect, player, player);
		// The coroutine resumes only when the observer invokes the callback. CallbackNotify skips
		// the call when no observer is attached, so one must be attached before an ankh is used.
		CallbackNotify(AudioVisualEventOrchestrator.RESURRECT, effectData, () => { isFeedbackDone = true; });
		yield return new WaitUntil(() => isFeedbackDone);
		// Interpret resurrection sickness first to apply it immediately.
		Effect resurrectionSicknessEff = _gameDataDb.GetEffectInstance("Resurrection sickness");
		_effectInterpreter.InterpretEffect(resurrectionSicknessEff,
			player, player);
		// Interpret insanity playthrough resurrection bonus
		var resHope = player.GetAttribute("Resurrecting grants hope");
		if (resHope?.CurrentValue > 0)
		{
			// Hope is added only while the "Resurrecting grants hope" attribute is above 0.
			Effect hopeEff = _gameDataDb.GetEffectInstance("Hope");
			_effectInterpreter.InterpretEffect(hopeEff, player, player);
		}

		if (darknessCount > 0)
		{
			Effect darknessEffect = _gameDataDb.GetEffectInstance("Darkness");
			// Applies one Darkness effect per point of awareness shortfall computed in UseAnkh.
			for (int i = 0; i < darknessCount; i++)
			{
				_effectInterpreter.InterpretEffect(darknessEffect, player, player);
			}
		}

		// The lock is released only after all follow-up effects have been applied.
		if (_lockId >= 0)
		{
			WLog.Log("Removing res lock id", WLog.LogLevel.fundamental);
			Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
			_lockId = -1;
		}

		// The encounter resumes as the last step.
		_tbeManager.SetPaused(false);
	}

	/// <summary>
	/// Sends the analytics event before the "die" animation, the lock release and the DEATH
	/// notification.
	/// </summary>
	public void GiveUp()
	{
		SendDisconnectedEvent();

		_animator.SetTrigger("die");
		if (_lockId >= 0)
		{
			Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
			_lockId = -1;
		}

		var player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
		CallbackNotify(AudioVisualEventOrchestrator.DEATH, player, null);
	}

	/// <summary>
	/// Does nothing until "Give up" is completed. Unlike GiveUp it sends no analytics event and
	/// plays no animation, but it marks the run abandoned.
	/// </summary>
	public void GiveUpFromPauseMenu()
	{
		if (!_gameState.progressionState.progressionUnlocks.HasCompleted("Give up"))
		{
			return;
		}
		if (_lockId >= 0)
		{
			Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
			_lockId = -1;
		}

		// transpositionData is touched only when the game state is initialized.
		if (_gameState.isInitialized)
		{
			_gameState.transpositionData.abandoned = true;
		}
		
		var player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
		CallbackNotify(AudioVisualEventOrchestrator.DEATH, player, null);
	}

	/// <summary>
	/// Ends the run like GiveUp but sends no analytics event and plays no animation.
	/// </summary>
	public void FailObjective()
	{
		if (_lockId >= 0)
		{
			Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
			_lockId = -1;
		}

		var player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
		CallbackNotify(AudioVisualEventOrchestrator.DEATH, player, null);
	}

	/// <summary>
	/// Builds a comma-separated list of JSON members with no enclosing braces and sends it as
	/// "transposition_disconnected". It reads the current room and the patient's map data, so both
	/// must be present.
	/// </summary>
	private void SendDisconnectedEvent()
	{
		var builder = new StringBuilder();

		// Status 0 by default; objective failures map INSTABILITY to 1 and TIME to 3, and any
		// other motive stays 0.
		var reason = 0;
		if (IsObjectiveFailure)
		{
			switch (ObjectiveFailure)
			{
				case TranspositionObjectivesManager.ObjectiveFailureMotive.INSTABILITY:
					reason = 1;
					break;
				case TranspositionObjectivesManager.ObjectiveFailureMotive.TIME:
					reason = 3;
					break;
			}
		}

		// Corruption death overrides any objective reason with 2.
		if (_deathManager.PlayerDeathByCorruption)
		{
			reason = 2;
		}

		builder.Append($"\"disconnection_status\":{reason},");

		builder.Append("\"entity_group\":\"" +
		               _mapManager.GetCurrentRoom().EntityGroupDataId + "\",");
		builder.Append(
			$"\"current_depth\":{_mapManager.GetCurrentRoom().RoomDepth},");
		builder.Append(
			$"\"unstable_memory_count\":{_mapManager.GetCurrentRoom().UnstableMemoriesAtStart},");

		// Sent as null when the list is null or empty, otherwise as an array of quoted strings
		// with no trailing comma.
		if (!_mapManager.GetCurrentRoom().BadThoughtsAtStart.NullOrEmpty())
		{
			builder.Append("\"bad_thoughts\":[");
			for (int i = 0; i < _mapManager.GetCurrentRoom().BadThoughtsAtStart.Count; ++i)
			{
				builder.Append("\"" + _mapManager.GetCurrentRoom().BadThoughtsAtStart[i] + "\"");
				if (i < _mapManager.GetCurrentRoom().BadThoughtsAtStart.Count - 1)
				{
					builder.Append(",");
				}
			}

			builder.Append("],");
		}
		else
		{
			builder.Append("\"bad_thoughts\":null,");
		}

		//Send transpo related info
		builder.Append("\"transposition\":{");
		// Example: GetTier returning 5 gives 5 / 2 = 2, reported below as tier 3.
		int tier = (int)_procGenSo.GetTier(_gameState.transpositionData.patient.MapData.averageDifficultyScore) / 2;
		builder.Append($"\"tier\":{tier + 1},");
		builder.Append(
			$"\"quality\":{(int)_gameState.transpositionData.patient.Quality},");
		builder.Append(
			$"\"enhance_level\":{_gameState.transpositionData.patient.MapData.neuralActivityEnhanceLevel}," );
		builder.Append(
			$"\"sub_biome\":\"{_gameState.transpositionData.patient.MapData.subBiomes}\",");
		builder.Append("\"transposition_objective\":\"" +
		               _gameState.transpositionData.patient.MapData.mapObjective.objectiveDataId + "\",");
		// Non-unique patients report an empty string as their id.
		builder.Append("\"unique_patient_id\":\"" +
		               (_gameState.transpositionData.patient.IsUnique
			               ? _gameState.transpositionData.patient.Id
			               : string.Empty) + "\"");
		builder.Append("}");

		Singleton<AnalyticsManager>.Instance.SendEvent("transposition_disconnected", builder.ToString());
	}

	public void Attach(ICallbackObserver observer)
	{
		callbackObserver = observer;
	}

	public void Detach(ICallbackObserver observer)
	{
		callbackObserver = null;
	}

	/// <summary>
	/// Tags and callbacks pass straight to the observer; with none attached the callback is never
	/// invoked.
	/// </summary>
	public void CallbackNotify(string tag, object subject, Action callback)
	{
		if (callbackObserver == null)
		{
			return;
		}

		callbackObserver.Update(tag, subject, callback);
	}
}

/// <summary>
/// Pairs an ankh slot's Button with its draggable item view; the draggable is set up with only the
/// tooltip, icons, graphics and audio, and every other argument is null.
/// </summary>
public class AnkhButton
{
	public Button button;
	public GenericItemDraggable draggable;

	public AnkhButton(GameObject go,
		SimpleItemTooltipWidget tooltip, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo,
		AudioManager audioManager)
	{
		button = go.GetComponent<Button>();
		draggable = go.GetComponent<GenericItemDraggable>();
		draggable.InitializeObject(go, null, null, null, tooltip, null,
			null, iconsSo, uiGraphicsSo, audioManager, null, null);
	}
}
