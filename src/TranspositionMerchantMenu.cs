/*
 * Runs a merchant trade menu. Initialize must run first, because it finds the audio manager, the
 * game state and the four tooltip widgets from the inventory UI, and PopulateTrades passes all of
 * them to each trade slot. Display takes a soft input lock and shows the menu; Hide or Dismiss
 * closes it and releases that lock. Confirming a trade applies it through the merchant manager,
 * disables that slot, and then has every slot re-check its availability.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Utility;

public class TranspositionMerchantMenu : MonoBehaviour
{
    [SerializeField] private TranspositionMerchantManager _merchantManager;
    [SerializeField] private GameObject _menuObject;
    public bool IsUp { get; private set; }
    [SerializeField] private List<MerchantMenuTradeObject> _tradeObjects;

    [SerializeField] private UnityEngine.UI.Button _rerollButton;

    /// <summary>
    /// Holds the id returned by the soft lock in Display, or -1 when no lock is held. Hide and
    /// Dismiss reset it to -1, so a second close never releases the same lock twice.
    /// </summary>
    private int _lockId = -1;

    private AudioManager _audioManager;
    private GameState _gameState;
    private SynapseTooltipWidget _synapseTooltipWidget;
    private GearTooltipWidget _gearTooltipWidget;
    private GearTooltipWidget _equippedGearTooltipWidget;
    private SimpleItemTooltipWidget _simpleItemTooltipWidget;

    public void Initialize()
    {
        _audioManager = FindObjectOfType<AudioManager>();
        _gameState = FindObjectOfType<GameState>();

        TranspositionInventoryUI inventoryUi = FindObjectOfType<TranspositionInventoryUI>(true);
        _synapseTooltipWidget = inventoryUi.synapseTooltip;
        _gearTooltipWidget = inventoryUi.gearTooltip;
        _equippedGearTooltipWidget = inventoryUi.equippedGearTooltip;
        _simpleItemTooltipWidget = inventoryUi.simpleItemTooltip;
    }
    public void Display()
    {
        _lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.SOFT_LOCKED);
        IsUp = true;
        _menuObject.SetActive(true);
        foreach (MerchantMenuTradeObject to in _tradeObjects)
        {
            to.PingAvailability();
        }

        UpdateRerollButtonInteraction();
    }

    public void UpdateRerollButtonInteraction()
    {
        // Rerolling needs at least 1 Awareness on the player entity and at least one slot that is
        // still enabled. With 0 Awareness, or with every slot disabled, the button stays off.
        _rerollButton.interactable = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().Awareness >= 1 && !AreTradeAllDisabled();
    }

    public void Hide()
    {
        IsUp = false;
        _synapseTooltipWidget.ToggleTooltip(false);
        _gearTooltipWidget.ToggleTooltip(false);
        _equippedGearTooltipWidget.ToggleTooltip(false);
        _simpleItemTooltipWidget.ToggleTooltip(false);
        _menuObject.SetActive(false);
        _merchantManager.PlayMerchantDialogue(false);
        if (_lockId != -1)
        {
            Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
            _lockId = -1;
        }
    }

    public void Dismiss()
    {
        // Unlike Hide, this also despawns the merchant, and it does not play the merchant
        // dialogue.
        _merchantManager.DespawnMerchant();

        IsUp = false;
        _synapseTooltipWidget.ToggleTooltip(false);
        _gearTooltipWidget.ToggleTooltip(false);
        _simpleItemTooltipWidget.ToggleTooltip(false);
        _menuObject.SetActive(false);
        if (_lockId != -1)
        {
            Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
            _lockId = -1;
        }
    }

    private bool AreTradeAllDisabled()
    {
        bool result = true;

        // The loop checks every slot. If there are no slots, the result stays true.
        for (int i = 0; i < _tradeObjects.Count; ++i)
        {
            if (!_tradeObjects[i].IsDisabled())
            {
                result = false;
                break;
            }
        }

        return result;
    }

    public void PopulateTrades(List<TranspositionMerchantTrade> trades)
    {
        // Slots are matched to trades by index. For example, with 4 slots and 2 trades, slots 0
        // and 1 are enabled and slots 2 and 3 are disabled. Trades beyond the slot count are
        // ignored, and a null trade disables its slot.
        for (int i = 0; i < _tradeObjects.Count; i++)
        {
            if (i < trades.Count && trades[i] != null)
            {
                _tradeObjects[i].Enable(trades[i], _synapseTooltipWidget, _gearTooltipWidget, _equippedGearTooltipWidget, _simpleItemTooltipWidget, _audioManager, _gameState);
            }
            else
            {
                _tradeObjects[i].Disable();
            }
        }
    }

    public void ConfirmTrade(int index)
    {
        // The routine runs through the shared coroutine manager rather than on this component.
        Singleton<CoroutineManager>.Instance.CallCoroutine(ConfirmTradeRoutine(index));
    }

    private IEnumerator ConfirmTradeRoutine(int index)
    {
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Sell", 0f, 1f);
        _merchantManager.ApplyTrade(index);
        _tradeObjects[index].Disable();
        // Waits until the end of the frame, so that every slot re-checks availability only after
        // the rest of this frame's updates have run.
        yield return new WaitForEndOfFrame();
        foreach (MerchantMenuTradeObject to in _tradeObjects)
        {
            to.PingAvailability();
        }
    }
}
