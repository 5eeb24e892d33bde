/*
 * Shows the room-completion reward panel, picks which pulses to offer, lays them out on child
 * cards and applies the one the player picks. Initialize must run first: it stores the services
 * and collects the card components under Panel/Pulse cards. Display takes a hard input lock, plays
 * the show animation and starts GeneratePulses. GeneratePulses either uses the room's override ids
 * or rolls distinct pulses weighted by map tier and room quality, then reveals the cards one by
 * one. ChooseCard turns the picked card's type into generated items, lowered instability or
 * applied effects. Hide releases the lock.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class RoomCompletionRewardPanel : MonoBehaviour, ICallbackSubject
{
    private GameState                  _gameState;
    private GameDataDatabase           _gameDataDb;
    private TranspositionInventoryUI   _transpositionInventoryUi;
    private EffectInterpreter          _effectInterpreter;
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private TranspositionRewardSO      _transpositionRewardSo;
    private ProceduralGenerationScriptableObject _proceduralGenerationSo;
    private MapManager                           _mapManager;
    private PatientStabilityManager              _patientStabilityManager;
    private Animator                             _animator;
    private List<RoomCompletionPulseCard>        _pulseCards;
    /// <summary>
    /// Handle returned by GameFlowManager, kept so Hide releases the same lock that Display took.
    /// </summary>
    private int                                  _lockId;
    /// <summary>
    /// Holds at most one observer: Attach replaces it, and Detach clears it whatever observer is
    /// passed.
    /// </summary>
    private ICallbackObserver                    callbackObserver;

    /// <summary>
    /// Set by Display and cleared by Hide.
    /// </summary>
    public bool IsUp { get; private set; }



    /// <summary>
    /// Must run before Display, because it builds the card list and hands each card the graphics
    /// asset.
    /// </summary>
    public void Initialize(
        GameState gameState,
        GameDataDatabase gameDataDb,
        TranspositionInventoryUI transpositionInventoryUi,
        EffectInterpreter effectInterpreter,
        UIGraphicsScriptableObject uiGraphicsSo,
        TranspositionRewardSO transpositionRewardSo,
        ProceduralGenerationScriptableObject proceduralGenerationSo,
        MapManager mapManager,
        PatientStabilityManager patientStabilityManager
    )
    {
        _gameState                = gameState;
        _gameDataDb               = gameDataDb;
        _transpositionInventoryUi = transpositionInventoryUi;
        _effectInterpreter        = effectInterpreter;
        _uiGraphicsSo             = uiGraphicsSo;
        _transpositionRewardSo    = transpositionRewardSo;
        _proceduralGenerationSo   = proceduralGenerationSo;
        _mapManager               = mapManager;
        _patientStabilityManager  = patientStabilityManager;

        // The Animator on this same object receives the show and hide triggers.
        _animator = GetComponent<Animator>();
        IsUp      = false;

        InstantiatePulseCards();
    }

    public void Display()
    {
        IsUp = true;
        _lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        _animator.SetTrigger("show");
        // The pulse coroutine runs on the shared CoroutineManager, not through StartCoroutine on
        // this component.
        CoroutineManager.Instance.CallCoroutine(GeneratePulses());
    }

    public void Hide()
    {
        IsUp = false;

        // Releases only when the stored id is not -1; Display stores a new id on each call.
        if (_lockId != -1)
        {
            GameFlowManager.Instance.ReleaseLockLevel(_lockId);
        }

        _animator.SetTrigger("hide");
    }

    public void ChooseCard(int index)
    {
        // The close notification goes out before the reward is resolved, including when the card
        // turns out empty.
        CallbackNotify(AudioVisualEventOrchestrator.ROOM_COMPLETION_UI_CLOSE, null, null);

        // index is the card's position among the children gathered by InstantiatePulseCards.
        var pickedCard = _pulseCards[index].pulse;

        if (pickedCard == null)
        {
            WLog.LogError("Error: trying to get pulse from null pulse card", WLog.LogLevel.fundamental);
            return;
        }

        // Without an initialized game state, fixed fallback values replace the map-derived tier,
        // reward score and bonus rarity.
        var tier           = _gameState.isInitialized ? _proceduralGenerationSo.GetTier(_gameState.transpositionData.patient.MapData.averageDifficultyScore) : (Tier)4;
        var difficultyScore = _gameState.isInitialized ? _gameState.transpositionData.patient.MapData.averageRewardScore : 20;
        var items          = new List<GenericItem>();
        var playerEntity    = PlayerEntityAccessor.Instance.GetPlayerEntity();
        var bonusRarity     = _gameState.isInitialized ? _gameState.transpositionData.patient.MapData.bonusItemRarity : 0f;
        
        // The room quality's integer value is added to the rarity bonus; a map bonus of 0.5 with
        // quality 2 gives 2.5.
        bonusRarity += (int)_mapManager.GetCurrentRoom().RoomQuality;

        // Item pulses differ only in item type, the fifth argument (-1, 0, 1 or 2) and an optional
        // constraint list whose last value runs from 1 to 4.
        switch (pickedCard.type)
        {
            case RoomCompletionPulse.PulseType.Creative:
                // The enhance level falls back to 0 when any link from transpositionData down to
                // MapData is null.
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.synapse, -1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity);
                break;
            case RoomCompletionPulse.PulseType.Competence:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.synapse, -1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity, constrainedGenerationParams:new List<ConstrainedItemGenerationParams> { new(GenericItem.eItemType.synapse, "", 1) } );
                break;
            case RoomCompletionPulse.PulseType.Expertise:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.synapse, -1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity, constrainedGenerationParams:new List<ConstrainedItemGenerationParams> { new(GenericItem.eItemType.synapse, "", 2) } );
                break;
            case RoomCompletionPulse.PulseType.Mastery:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.synapse, -1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity, constrainedGenerationParams:new List<ConstrainedItemGenerationParams> { new(GenericItem.eItemType.synapse, "", 3) } );
                break;
            case RoomCompletionPulse.PulseType.Epiphany:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.synapse, -1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity, constrainedGenerationParams:new List<ConstrainedItemGenerationParams> { new(GenericItem.eItemType.synapse, "", 4) } );
                break;
            case RoomCompletionPulse.PulseType.Awakening:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.gear, -1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity);
                break;
            case RoomCompletionPulse.PulseType.Analysis:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.synapse, -1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity);
                break;
            case RoomCompletionPulse.PulseType.Structure:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.synapse, 0, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity);
                break;
            case RoomCompletionPulse.PulseType.Action:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.synapse, 1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity);
                break;
            case RoomCompletionPulse.PulseType.Diligence:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.synapse, 2, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity);
                break;
            case RoomCompletionPulse.PulseType.Preparation:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.gear, -1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity);
                break;
            case RoomCompletionPulse.PulseType.Craftsmanship:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.gear, -1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity, constrainedGenerationParams:new List<ConstrainedItemGenerationParams> { new(GenericItem.eItemType.gear, "", 1) } );
                break;
            case RoomCompletionPulse.PulseType.Ingenuity:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.gear, -1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity, constrainedGenerationParams:new List<ConstrainedItemGenerationParams> { new(GenericItem.eItemType.gear, "", 2) } );
                break;
            case RoomCompletionPulse.PulseType.Artistry:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.gear, -1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity, constrainedGenerationParams:new List<ConstrainedItemGenerationParams> { new(GenericItem.eItemType.gear, "", 3) } );
                break;
            case RoomCompletionPulse.PulseType.Virtuosity:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.gear, -1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity, constrainedGenerationParams:new List<ConstrainedItemGenerationParams> { new(GenericItem.eItemType.gear, "", 4) } );
                break;
            case RoomCompletionPulse.PulseType.Dexterity:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.gear, 0, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity);
                break;
            case RoomCompletionPulse.PulseType.Style:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.gear, 1, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity);
                break;
            case RoomCompletionPulse.PulseType.Collection:
                items = _proceduralGenerationSo.GenerateItemRewards(tier, difficultyScore, 1, GenericItem.eItemType.gear, 2, _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0, bonusRarity);
                break;
            // Stability and EffectOnEiris leave items empty, so nothing reaches the inventory
            // afterwards.
            case RoomCompletionPulse.PulseType.Stability:
                _patientStabilityManager.LowerInstabilityBy(1);
                break;
            case RoomCompletionPulse.PulseType.EffectOnEiris:
                // Each effect id in param is looked up and interpreted with the player entity
                // passed in both entity slots.
                foreach (var effectId in pickedCard.param)
                {
                    var effect = _gameDataDb.GetEffectInstance(effectId);
                    _effectInterpreter.InterpretEffect(effect, playerEntity, playerEntity, false, false);
                }
                break;
            // Desire has no case above, so picking it lands here and grants nothing.
            default:
                WLog.LogError("Unknown pulse type " + pickedCard.id + " detected", WLog.LogLevel.fundamental);
                break;
        }

        // Generated items go one by one into the transposition inventory UI.
        if (items.Count > 0)
        {
            foreach (var item in items)
            {
                _transpositionInventoryUi.AddItem(item);
            }
        }
    }

    private void InstantiatePulseCards()
    {
        _pulseCards = new List<RoomCompletionPulseCard>();

        // Expects a child Panel holding Pulse cards; each direct child should carry a
        // RoomCompletionPulseCard, and child order fixes the card indices.
        var cardContainerRt = transform.Find("Panel").Find("Pulse cards");
        for (int i = 0; i < cardContainerRt.childCount; i++)
        {
            _pulseCards.Add(cardContainerRt.GetChild(i).GetComponent<RoomCompletionPulseCard>());
        }

        foreach (var card in _pulseCards)
        {
            card.Initialize(_uiGraphicsSo);
        }
    }

    private IEnumerator GeneratePulses()
    {
        // Hides cards left from an earlier display before new pulses are chosen.
        foreach (var card in _pulseCards)
        {
            card.Hide();
        }
        
        var currentRoom = _mapManager.GetCurrentRoom();
        var pulses      = new List<RoomCompletionPulse>();
        int pulseCount  = 0;
        
        // A room with override ids shows exactly those pulses. Each id is searched first among
        // reward pulses and then among support pulses; unknown ids are skipped with a warning.
        if (currentRoom.NeuralPulseOverrideIds != null && currentRoom.NeuralPulseOverrideIds.Count > 0)
        {
            foreach (var id in currentRoom.NeuralPulseOverrideIds)
            {
                var pulse = _transpositionRewardSo.rewardRoomCompletionPulses.Find(x => x.id == id);

                if (pulse == null)
                {
                    pulse = _transpositionRewardSo.supportRoomCompletionPulses.Find(x => x.id == id);
                }

                if (pulse == null)
                {
                    WLog.LogWarning($"Couldn't find neural pulse override id {id}", WLog.LogLevel.fundamental);
                }
                else
                {
                    pulses.Add(pulse);
                }
            }

            // The card count then equals the number of ids found, and no random roll happens.
            pulseCount = pulses.Count;
        }
        else
        {
            pulseCount  = 3;
            // Three cards by default, or fewer if the panel has fewer card children.
            pulseCount  = Mathf.Clamp(pulseCount, 0, _pulseCards.Count);
            var chosen  = new List<int>();
            var tier    = _mapManager.GetMap().MapTier;
            // Keys are indices into rewardRoomCompletionPulses, and values are weights for this
            // map tier.
            var pulseDict = _transpositionRewardSo.GetRewardPulseProbabilityDict(tier);

            // Better rooms favor rarer pulses: weights below the mean are multiplied by quality +
            // 1. With weights 0.5, 0.3, 0.1, 0.1 the mean is 0.25, so at quality 1 both 0.1
            // entries become 0.2 while 0.5 and 0.3 stay.
            if ((int)currentRoom.RoomQuality > 0)
            {
                float aveProba = 0;
                
                foreach (var proba in pulseDict.Values)
                {
                    aveProba += proba;
                }
                
                aveProba /= pulseDict.Values.Count;

                var updatedPulseDict = new Dictionary<int, float>();
            
                foreach (var kvp in pulseDict)
                {
                    var updatedProba = kvp.Value;

                    if (updatedProba < aveProba)
                    {
                        updatedPulseDict.Add(kvp.Key, updatedProba * ((int)currentRoom.RoomQuality + 1));
                    }
                    else
                    {
                        updatedPulseDict.Add(kvp.Key, updatedProba);
                    }
                }

                pulseDict = updatedPulseDict;
            }

            for (int i = 0; i < pulseCount; i++)
            {
                RoomCompletionPulse pulse = null;
                // Rerolls until it gets an index not already chosen, so the offered pulses are all
                // different.
                var index  = _proceduralGenerationSo.RollWithProbability(pulseDict);
                
                while (chosen.Contains(index))
                {
                    index = _proceduralGenerationSo.RollWithProbability(pulseDict);
                }

                pulse = _transpositionRewardSo.rewardRoomCompletionPulses[index];

                // A pulse above the map tier is logged, and the slot is retried by stepping i back
                // without recording the index.
                if (pulse.minTier > tier)
                {
                    WLog.LogWarning("Pulse with index " + index + " is " + LocUtility.Instance.GetLocStringText($"neuralPulse_{pulse.id}Desc") + " has min tier " + pulse.minTier + " on map tier " + tier, WLog.LogLevel.fundamental);
                    i--;
                }
                else
                {
                    chosen.Add(index);
                    pulses.Add(pulse);
                }
            }
        }

        // Stops with an error when more cards are requested than reward pulses exist, because the
        // distinct-index reroll needs enough indices.
        if (pulseCount > _transpositionRewardSo.rewardRoomCompletionPulses.Count)
        {
            WLog.LogError("You're generating more pulse cards than you have reward pulse types (to account for support pulse), that'll generate an infinite loop", WLog.LogLevel.fundamental);
            yield break;
        }

        // Centers the row on x = 0: with 3 cards and an offset of 300, the cards sit at -300, 0
        // and 300.
        var zeroXPos = -((pulseCount - 1) * _transpositionRewardSo.pulseCardXOffset * 0.5f);

        // Waits one second before the first card, then 0.2 seconds between cards, so they appear
        // in sequence.
        yield return new WaitForSeconds(1f);

        for (int i = 0; i < pulseCount; i++)
        {
            var pulse = pulses[i];
            _pulseCards[i].DisplayPulse(pulse, zeroXPos + i * _transpositionRewardSo.pulseCardXOffset);
            yield return new WaitForSeconds(0.2f);
        }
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
    /// Does nothing when no observer is attached; otherwise passes the tag, subject and callback to
    /// it.
    /// </summary>
    public void CallbackNotify(string tag, object subject, System.Action callback)
    {
        if (callbackObserver == null)
        {
            return;
        }

        callbackObserver.Update(tag, subject, callback);
    }
}
