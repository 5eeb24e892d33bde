/*
 * Spawns a merchant actor in the current room by chance after certain rooms are entered or
 * cleared, rolls a set of trades for it, and charges and grants those trades when the player buys
 * them. EnteredRoom and CompletedRoom roll against a chance that halves with each spawn and start
 * the SpawnMerchant coroutine. That coroutine summons the actor, fills _availableTrades through
 * PopulateMerchantTrade, then plays spawn feedback and an intro line. The menu is handed that
 * shared list, and ApplyTrade and RerollMerchantTrade work on it by index. Initialize must run
 * before any room event, and a spawn must precede a reroll, since the reroll uses the player actor
 * cached while populating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Transposition;
using Action = System.Action;

/// <summary>
/// Acts both as a single-observer callback subject, used to hand spawn and dissolve feedback over
/// with optional completion callbacks, and as a multi-observer notification subject.
/// </summary>
public class TranspositionMerchantManager : MonoBehaviour, ICallbackSubject, ISubject
{
    /// <summary>
    /// Interaction id looked up in the database and attached to each merchant spawned.
    /// </summary>
    private const string MERCHANT_INTERACTION = "Merchant";
    [SerializeField] private ProceduralGenerationScriptableObject _procGenSo; 
    [SerializeField] private BiomeScriptableObject _biomeSo;
    [SerializeField] private TranspositionMerchantMenu _merchantMenu;
    
    // Handlers
    private GameState _gameState;
    private GameDataDatabase _gameDataDatabase; 
    private GridFunctions _gridFunctions;
    private EntitySpawner _entitySpawner;
    private EffectInterpreter _effectInterpreter;
    private UIManager _uiManager;
    private MapManager _mapManager;
    private DeathManager _deathManager;
    /// <summary>
    /// Trades on offer from the current merchant. Slot 0 holds the Awareness trade, and bought
    /// slots become null rather than being removed, so indices stay aligned with the list the menu
    /// was given.
    /// </summary>
    private List<TranspositionMerchantTrade> _availableTrades;
    private string _merchantEntityId;
    private Tier _mapTier;
    /// <summary>
    /// Merchants spawned since Initialize; each one halves the spawn chance in
    /// GetMerchantSpawnChance.
    /// </summary>
    private int _spawnCountThisTransposition;
    /// <summary>
    /// Cached the first time trades are populated; RerollMerchantTrade and
    /// DoesTradePassSpecificConditions read it without fetching it again.
    /// </summary>
    private TranspositionActor _playerActor;
    /// <summary>
    /// The merchant now in the room, targeted by dialogue, feedback and despawn; cleared once
    /// DespawnMerchantRoutine finishes.
    /// </summary>
    private TranspositionActor _currentMerchantActor;
    
    private List<TranspositionDialogue> _introDialogueLines;
    private List<TranspositionDialogue> _menuCloseDialogueLines;

    /// <summary>
    /// Only one callback observer is held; attaching another replaces it.
    /// </summary>
    private ICallbackObserver callbackObserver;

    /// <summary>
    /// Stores the handlers and resolves the merchant settings for the run. It must run before any
    /// other member, since room events, dialogue and trades all read what it sets.
    /// </summary>
    public void Initialize(GameState gameState, GameDataDatabase gameDataDatabase, GridFunctions gridFunctions, 
        EntitySpawner entitySpawner, EffectInterpreter effectInterpreter, UIManager uiManager, MapManager mapManager, DeathManager deathManager)
    {
        _gameState = gameState;
        _gameDataDatabase = gameDataDatabase; 
        _gridFunctions = gridFunctions;
        _entitySpawner = entitySpawner;
        _effectInterpreter = effectInterpreter;
        _uiManager = uiManager;
        _mapManager = mapManager;
        _deathManager = deathManager;

        // If this is a simulator room, the map data is null
        Biome biome = _gameState.isInitialized && _gameState.transpositionData != null ? _gameState.transpositionData.patient.MapData.biome : Biome.TwistedDream;
        // Without transposition data (simulator rooms or an uninitialized state), the biome falls
        // back to TwistedDream and the tier to T0, so a merchant entity id is still resolved.
        _mapTier = _gameState.isInitialized && _gameState.transpositionData != null ? _procGenSo.GetTier(_gameState.transpositionData.patient.MapData.averageDifficultyScore) : Tier.T0;
        // The merchant entity depends on biome and tier, so the id is resolved once here and
        // reused for every spawn until Initialize runs again.
        _merchantEntityId = _biomeSo.GetBiomeData(biome).GetMerchantEntity(_mapTier);
        _availableTrades = new List<TranspositionMerchantTrade>();
        // Reset so the spawn chance starts from its full base value.
        _spawnCountThisTransposition = 0;

        // Dialogue pools are filtered once here, and PlayMerchantDialogue picks from them.
        InitializeDialogueLines();
    }

    /// <summary>
    /// Rolls for a merchant when a neutral, chest or start room is entered; room quality is not
    /// used.
    /// </summary>
    public void EnteredRoom(RoomType roomType, Quality roomQuality)
    {
        if (roomType is not (RoomType.NEUTRAL or RoomType.CHEST or RoomType.START)) return;

        // Don't spawn a merchant if this is a simulator room
        if (_gameState?.transpositionData?.simulator == true) return;
        
        // Random.value lies in [0, 1]. The > 0 test below means a draw of exactly 0 never spawns,
        // and neither does a chance of 0.
        float randomValue = UnityEngine.Random.value;
        float chance = GetMerchantSpawnChance(roomType);

        // A pending depth FTUE blocks the spawn outright, even when forceSpawnInnar is set.
        // Otherwise a forced spawn for a player who has completed Innar bypasses the roll.
        // Example: with chance 0.2, a draw of 0.15 spawns and a draw of 0.25 does not.
        if (!AreThereEventOverlaps() && 
            ((randomValue > 0 && randomValue <= chance) || (_gameState.progressionState.progressionUnlocks.HasCompleted("Innar") && _gameState?.progressionState?.forceSpawnInnar == true)))
            CoroutineManager.Instance.CallCoroutine(SpawnMerchant());
    }
    
    /// <summary>
    /// Rolls for a merchant after a combat-type room is cleared. Unlike EnteredRoom, this path has
    /// no event overlap check and no forced spawn, and the upper bound is strict.
    /// </summary>
    public void CompletedRoom(RoomType roomType, Quality roomQuality)
    {
        if (roomType is not (RoomType.COMBAT or RoomType.HORDE_COMBAT or RoomType.ELITE_COMBAT or RoomType.BOSS or RoomType.ARENA))
            return;
        
        // Don't spawn a merchant if this is a simulator room
        if (_gameState?.transpositionData?.simulator == true) return;
        
        float randomValue = UnityEngine.Random.value;
        float chance = GetMerchantSpawnChance(roomType);

        if (randomValue > 0 && randomValue < chance)
            CoroutineManager.Instance.CallCoroutine(SpawnMerchant());
    }

    /// <summary>
    /// Buys the trade in slot index: it charges the cost, grants the reward, then empties the slot.
    /// The index must point at a non-null slot, since the trade's fields are read without a check.
    /// </summary>
    public void ApplyTrade(int index)
    {
        TranspositionMerchantTrade trade = _availableTrades[index];
        
        TranspositionActor playerEntity = PlayerEntityAccessor.Instance.GetPlayerEntity();

        // The cost is taken before the reward is granted.
        switch (trade.costUnit)
        {
            case TranspositionMerchantTrade.TradeCostUnit.Awareness:
            {
                playerEntity.SpendAwareness(trade.cost);
                // Spent awareness is recorded for the run only when transposition data exists.
                if (_gameState.transpositionData != null) _gameState.transpositionData.awarenessSpent += trade.cost;
                _uiManager.AwarenessWidget.UpdateAwareness(playerEntity);
                break;
            }
            case TranspositionMerchantTrade.TradeCostUnit.HealthPercentage:
            {
                // cost is a percentage of max Hp, truncated toward zero. Max 250 at cost 10 gives
                // 25, and max 255 at cost 10 gives 25.5, so 25.
                int damage = (int)(playerEntity.GetAttribute("Hp").MaxValue * (1f / 100) * trade.cost);
                _effectInterpreter.DealUnalteredDamage(damage, playerEntity);
                break;
            }
        }
        
        switch (trade.tradeType)
        {
            case TranspositionMerchantTrade.MerchantTradeType.EffectOnEiris:
            {
                
                Effect effect = _gameDataDatabase.GetEffectInstance(trade.dataId);
                _effectInterpreter.InterpretEffect(effect, _effectInterpreter.defaultEffectCasterPlayerTeam, playerEntity);
                break;
            }
            case TranspositionMerchantTrade.MerchantTradeType.AffixToTransposition:
            case TranspositionMerchantTrade.MerchantTradeType.AffixToNextRoom:
            {
                WLog.LogError("Affix merchant trades are not implemented", WLog.LogLevel.fundamental);
                break;
            }
            case TranspositionMerchantTrade.MerchantTradeType.RandomItem:
            {
                // A RandomItem trade rolls its item only at purchase, limited to the trade's item
                // type and quality, and the first generated item is granted. The enhance level
                // falls back to 0 without patient map data.
                List<GenericItem> generatedItems = _procGenSo.GenerateItemRewards(_mapTier, _procGenSo.GetRandomTierDifficulty(_mapTier), 1, trade.itemType, constrainedGenerationParams: new List<ConstrainedItemGenerationParams>{new ConstrainedItemGenerationParams(trade.itemType, "",((int)trade.quality), -1)}, enhanceLevel: _gameState.transpositionData?.patient?.MapData.neuralActivityEnhanceLevel ?? 0);
                _uiManager.transpositionInventoryUi.AddItem(generatedItems[0]);
                break;
            }
            case TranspositionMerchantTrade.MerchantTradeType.SpecificItem:
            {
                // The item was fixed when the offer was populated, so the player gets that same
                // item.
                _uiManager.transpositionInventoryUi.AddItem(trade.specificItem);
                break;
            }
            case TranspositionMerchantTrade.MerchantTradeType.KnowledgeShards:
            {
                SimpleItemizable knowledgeShard = _gameDataDatabase.GetItemInstance("Knowledge shard");
                // A single stack of rewardCount shards is added.
                GenericItem knowledgeShardItem = new GenericItem(new SimpleItem(trade.rewardCount, knowledgeShard));
                _uiManager.transpositionInventoryUi.AddItem(knowledgeShardItem);
                break;
            }
            case TranspositionMerchantTrade.MerchantTradeType.Awareness:
            {
                // rewardCount is scaled by 100 before being added, so a reward of 2 adds 200 to
                // the gauge.
                playerEntity.AddToAwarenessGauge(trade.rewardCount * 100);
                _uiManager.AwarenessWidget.UpdateAwareness(playerEntity);
                break;
            }
            case TranspositionMerchantTrade.MerchantTradeType.TriggerCombat:
            {
                WLog.LogError("TriggerCombat merchant trades are not implemented", WLog.LogLevel.fundamental);
                break;
            }
        }

        // The slot is nulled, not removed, so the other trades keep their indices for later
        // purchases and rerolls.
        _availableTrades[index] = null;

        // Unlock achievement if player bought all items
        if (_availableTrades.Count(x => x != null) == 0) SteamManager.UnlockAchievement("THOROUGH_INTROSPECTION");

        // Refreshes the reroll button after the offer list changed.
        _merchantMenu.UpdateRerollButtonInteraction();
    }
    
    /// <summary>
    /// Checks the merchant gates, waits two seconds, summons the merchant and rolls its trades,
    /// then hands off to the feedback routine.
    /// </summary>
    private IEnumerator SpawnMerchant()
    {
        WLog.Log($"SpawnInnar _gameState.transpositionData.patient.MapData.noMerchantSpawn = {_gameState?.transpositionData?.patient?.MapData?.noMerchantSpawn}; _gameState.progressionState.progressionUnlocks.HasCompleted(ProgressionUnlocks.INNAR) = {_gameState?.progressionState?.progressionUnlocks?.HasCompleted("Innar")}", WLog.LogLevel.fundamental);
        // Don't spawn a merchant if the FTUE regarding it is not done or if the player has explicitly been set to never spawn merchants
        if (_gameState?.transpositionData?.patient?.MapData?.noMerchantSpawn == true) yield break;
        // The Innar progression gate applies only to an initialized state with progression
        // unlocks; otherwise spawning goes on.
        if (_gameState.isInitialized)
            if (_gameState?.progressionState?.progressionUnlocks != null &&
                !_gameState.progressionState.progressionUnlocks.HasCompleted("Innar")) yield break;

        // The force flag is cleared once past the gates, so a forced spawn is not repeated on the
        // next room entry.
        _gameState.progressionState.forceSpawnInnar = false;
        
        yield return new WaitForSeconds(2);

        // Counted after the delay; from then on GetMerchantSpawnChance halves once more.
        _spawnCountThisTransposition++;
        // Placed on the empty tile closest to the room centre. The cast result is used without a
        // null check, so the spawned entity must be a TranspositionActor.
        _currentMerchantActor = _entitySpawner.SummonSpecialEntity(_merchantEntityId,2, true,  _gridFunctions.ReturnEmptyTileClosestToCenter(), silentSpawn: false) as TranspositionActor;
        EntityInteractionComponent merchantInteraction = new(_gameDataDatabase.GetEntityInteractionInstance(MERCHANT_INTERACTION), _gameDataDatabase);
        _currentMerchantActor.SetNewInteraction(merchantInteraction);
        // The interaction and actor are linked both ways before the actor is registered in the
        // current room.
        merchantInteraction.SetEntity(_currentMerchantActor);
        _mapManager.GetCurrentRoom().AddEntity(_currentMerchantActor);
        
        // Trades are rolled once the actor exists, before spawn feedback and intro dialogue run.
        PopulateMerchantTrade();
        CoroutineManager.Instance.CallCoroutine(SpawnMerchantFeedbackRoutine());
    }
    
    /// <summary>
    /// Announces the spawn to both observer kinds, then after one second plays an intro line above
    /// the merchant.
    /// </summary>
    private IEnumerator SpawnMerchantFeedbackRoutine()
    {
        // Notify walks the observer list, so at least one observer must be attached before a
        // merchant spawns.
        Notify("Innar");
        CallbackNotify(AudioVisualEventOrchestrator.SPAWN_MERCHANT, _currentMerchantActor);
        
        yield return new WaitForSeconds(1);
        
        PlayMerchantDialogue(true);
    }
    
    /// <summary>
    /// Builds a fresh offer list. Slot 0 is always a random Awareness trade, and the remaining
    /// slots are rolls weighted by rarityWeight from trades whose minTier is within the map tier.
    /// </summary>
    private void PopulateMerchantTrade()
    {
        if (_playerActor == null) _playerActor = PlayerEntityAccessor.Instance.GetPlayerEntity();
        
        List<TranspositionMerchantTrade> merchantTrades = _gameDataDatabase.GetMerchantTrades()
            .Where(x => x.minTier <= _mapTier).ToList();
        // Weights are keyed by the database trade objects themselves, so the exclusions below must
        // be those same objects, not clones.
        RollWeights<TranspositionMerchantTrade> merchantTradesWeights = new (merchantTrades.ToDictionary(x => x, y => y.rarityWeight));
        // Awareness trades are gathered apart: one fills slot 0, and all of them are then put on
        // the exclusion list for the weighted rolls.
        List<TranspositionMerchantTrade> tradesSpecificConditions = merchantTrades.Where(x => x.tradeType == TranspositionMerchantTrade.MerchantTradeType.Awareness).ToList();
        
        _availableTrades.Clear();
        // Cloned so the offer can be changed without touching the database entry.
        _availableTrades.Add((TranspositionMerchantTrade)tradesSpecificConditions.GetRandom().Clone());
        // This is the same list object as tradesSpecificConditions, so the Awareness trades
        // already sit in the exclusion list. Trades that fail the player and offer conditions join
        // them; Awareness would fail anyway, since slot 0 now holds one.
        List <TranspositionMerchantTrade> tradesToRemove = tradesSpecificConditions;
        tradesToRemove.AddRange(merchantTrades.Where(x => !DoesTradePassSpecificConditions(x)));

        // Random.Range on ints excludes its maximum, hence the +1: min 3 and max 5 give 3, 4 or 5
        // trades. Without initialized progression the count is 5.
        int merchantTradeCount = _gameState.isInitialized && _gameState.progressionState != null ? UnityEngine.Random.Range(_gameState.progressionState.metaProgressionStats.transpositionMerchantMinItemCount, _gameState.progressionState.metaProgressionStats.transpositionMerchantMaxItemCount + 1) : 5;
        // Starting at 1 counts slot 0, so the total offer count equals merchantTradeCount. A count
        // of 4 means the Awareness trade plus 3 rolled trades.
        for (int i = 1; i < merchantTradeCount; i++)
        {
            // The exclusion list grows with each iteration and is passed to every roll.
            TranspositionMerchantTrade trade = merchantTradesWeights.GetRollParameterized(tradesToRemove);

            // KnowledgeShards and Awareness are limited by type, so every trade of the rolled type
            // joins the exclusion list. Other types add only the trade rolled, leaving other
            // trades of the same type eligible.
            if (trade.tradeType is TranspositionMerchantTrade.MerchantTradeType.KnowledgeShards or TranspositionMerchantTrade.MerchantTradeType.Awareness)
                tradesToRemove.AddRange(merchantTrades.Where(x => x.tradeType == trade.tradeType));
            else
                tradesToRemove.Add(trade);

            // Exclusions were recorded on the database object above; the clone is what gets
            // offered and edited.
            trade = (TranspositionMerchantTrade)trade.Clone();
            
            // SpecificItem offers generate their item now, with the same tier, type and quality
            // limits as a RandomItem purchase, so the item is fixed for this offer.
            if (trade.tradeType == TranspositionMerchantTrade.MerchantTradeType.SpecificItem)
            {
                List<GenericItem> generatedItems = _procGenSo.GenerateItemRewards(_mapTier, _procGenSo.GetRandomTierDifficulty(_mapTier), 1, trade.itemType, constrainedGenerationParams: new List<ConstrainedItemGenerationParams>{new ConstrainedItemGenerationParams(trade.itemType, "",((int)trade.quality), -1)}, enhanceLevel: _gameState.transpositionData?.patient?.MapData.neuralActivityEnhanceLevel ?? 0);
                trade.specificItem = generatedItems[0];
            }
            
            _availableTrades.Add(trade);
        }
        
        // The menu receives the list itself, whose slots purchases later null.
        _merchantMenu.PopulateTrades(_availableTrades);
        _merchantMenu.UpdateRerollButtonInteraction();
    }
    
    /// <summary>
    /// Spends 1 awareness and rerolls every unsold slot except slot 0, leaving the Awareness offer
    /// and any bought (null) slots as they are. It uses _playerActor, so trades must have been
    /// populated at least once before.
    /// </summary>
    public void RerollMerchantTrade()
    {
        _playerActor.SpendAwareness(1);
        if (_gameState.transpositionData != null) _gameState.transpositionData.awarenessSpent+= 1;
        _uiManager.AwarenessWidget.UpdateAwareness(_playerActor);
        
        List<TranspositionMerchantTrade> merchantTrades = _gameDataDatabase.GetMerchantTrades()
            .Where(x => x.minTier <= _mapTier).ToList();
        RollWeights<TranspositionMerchantTrade> merchantTradesWeights = new (merchantTrades.ToDictionary(x => x, y => y.rarityWeight));
        List<TranspositionMerchantTrade> tradesSpecificConditions = merchantTrades.Where(x => x.tradeType == TranspositionMerchantTrade.MerchantTradeType.Awareness).ToList();
        List <TranspositionMerchantTrade> tradesToRemove = tradesSpecificConditions;
        // Conditions are checked against the offers still in place. A KnowledgeShards trade in an
        // unsold slot therefore blocks that type, even though its slot is about to be replaced.
        tradesToRemove.AddRange(merchantTrades.Where(x => !DoesTradePassSpecificConditions(x)));

        // Slot 0 and bought slots are skipped, so the list length never changes.
        for (int i = 1; i < _availableTrades.Count; i++)
        {
            if (_availableTrades[i] == null) continue;
            
            TranspositionMerchantTrade trade = merchantTradesWeights.GetRollParameterized(tradesToRemove);
            // The same per-type exclusion as in PopulateMerchantTrade is applied to the rolls that
            // follow.
            if (trade.tradeType is TranspositionMerchantTrade.MerchantTradeType.KnowledgeShards or TranspositionMerchantTrade.MerchantTradeType.Awareness)
                tradesToRemove.AddRange(merchantTrades.Where(x => x.tradeType == trade.tradeType));
            else
                tradesToRemove.Add(trade);
            
            trade = (TranspositionMerchantTrade)trade.Clone();
            
            if (trade.tradeType == TranspositionMerchantTrade.MerchantTradeType.SpecificItem)
            {
                List<GenericItem> generatedItems = _procGenSo.GenerateItemRewards(_mapTier, _procGenSo.GetRandomTierDifficulty(_mapTier), 1, trade.itemType, constrainedGenerationParams: new List<ConstrainedItemGenerationParams>{new ConstrainedItemGenerationParams(trade.itemType, "",((int)trade.quality), -1)}, enhanceLevel: _gameState.transpositionData?.patient?.MapData.neuralActivityEnhanceLevel ?? 0);
                trade.specificItem = generatedItems[0];
            }
            
            // Replaces the slot in place so purchase indices stay valid.
            _availableTrades[i] = trade;
        }
        
        _merchantMenu.PopulateTrades(_availableTrades);
        _merchantMenu.UpdateRerollButtonInteraction();
    }

    /// <summary>
    /// Reports whether a trade may be offered, given the player's current effects and the offers
    /// already present. Any other trade type passes.
    /// </summary>
    private bool DoesTradePassSpecificConditions(TranspositionMerchantTrade trade)
    {
        switch (trade.tradeType)
        {
            case TranspositionMerchantTrade.MerchantTradeType.EffectOnEiris:
            {
                Effect effect = _gameDataDatabase.GetEffectInstance(trade.dataId);
                // The trade is rejected when the player already has a lasting effect whose key is
                // the effect's method name prefixed with temp_, perma_ or tile_.
                if (_playerActor.StatusComponent.ActiveLastingEffects.Keys.FirstOrDefault(x => x == $"temp_{effect.MethodName}" || x == $"perma_{effect.MethodName}" || x == $"tile_{effect.MethodName}"  ) != null) return false;
                break;
            }
            case TranspositionMerchantTrade.MerchantTradeType.KnowledgeShards:
            case TranspositionMerchantTrade.MerchantTradeType.Awareness:
            {
                // Only one KnowledgeShards and one Awareness trade may be on offer at a time; null
                // (bought) slots are ignored.
                if (_availableTrades.Find(x => x != null && x.tradeType == trade.tradeType) != null) return false;
                break;
            }
        }

        return true;
    }
    
    /// <summary>
    /// Runs the despawn as a coroutine so the dissolve feedback can finish before the merchant is
    /// killed.
    /// </summary>
    public void DespawnMerchant()
    {
        CoroutineManager.Instance.CallCoroutine(DespawnMerchantRoutine());
    }
    
    private IEnumerator DespawnMerchantRoutine()
    {
        bool isVisualFeedbackDone = false;
        // Input stays hard-locked for the whole dissolve; the lock id returned here is needed to
        // release it.
        int lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        
        CallbackNotify(AudioVisualEventOrchestrator.DISSOLVE_ENTITY, _currentMerchantActor, () => isVisualFeedbackDone = true);
        
        // The wait ends only when the callback observer invokes the completion callback passed
        // above.
        yield return new WaitUntil(() => isVisualFeedbackDone);
        
        // The merchant is killed only after the dissolve completes, and then the reference is
        // cleared.
        _deathManager.KillEntity(_currentMerchantActor, true, 1, false);
        _currentMerchantActor = null;
        
        GameFlowManager.Instance.ReleaseLockLevel(lockId);
    }

    #region DIALOGUE
    
    /// <summary>
    /// Intro lines always play. Closing lines are skipped when the draw is below 0.3, so about 70%
    /// of calls show a line.
    /// </summary>
    public void PlayMerchantDialogue(bool intro)
    {
        if (!intro && UnityEngine.Random.value < .3f ) return;
        
        // Integer Random.Range excludes Count, so any line in the pool can be picked with equal
        // chance.
        TranspositionDialogue dialogue = intro ? 
            _introDialogueLines[UnityEngine.Random.Range(0, _introDialogueLines.Count)] : 
            _menuCloseDialogueLines[UnityEngine.Random.Range(0, _menuCloseDialogueLines.Count)];

        _uiManager.ShowDialogueWidget(_currentMerchantActor, dialogue);
    }
    
    /// <summary>
    /// Splits the database dialogues into merchant intro and close pools by substring match on the
    /// id.
    /// </summary>
    private void InitializeDialogueLines()
    {
        List<TranspositionDialogue> allTranspositionDialogues = _gameDataDatabase.GetTranspositionDialogues();

        _introDialogueLines =
            allTranspositionDialogues.FindAll(x => x.Id.Contains("Merchant_Intro")).ToList();
        _menuCloseDialogueLines =
            allTranspositionDialogues.FindAll(x => x.Id.Contains("Merchant_Close")).ToList();
    }
    
    #endregion
    
    #region UTILS

    /// <summary>
    /// Halves the base chance for each merchant already spawned: a base of 0.4 gives 0.4, then 0.2,
    /// then 0.1 after two spawns.
    /// </summary>
    private float GetMerchantSpawnChance(RoomType roomType)
    {
        float chance = _procGenSo.GetMerchantSpawnChance(roomType);
        for (int i = 0; i < _spawnCountThisTransposition; i++)
        {
            chance *= .5f;
        }

        return chance;
    }
    
    /// <summary>
    /// Reports a pending depth FTUE. It is true when the unlocked depth is 2 or 3 and the matching
    /// entry event is not yet completed, and false when no FTUE events are completed at all.
    /// </summary>
    private bool AreThereEventOverlaps()
    {
        if (_gameState.progressionState.completedFTUEEvents.NullOrEmpty()) return false;
        if (_gameState.progressionState.unlockedTranspositionDepth == 2 && !_gameState.progressionState.completedFTUEEvents.Contains("Entered transposition with depth 2"))
            return true;
        if (_gameState.progressionState.unlockedTranspositionDepth == 3 && !_gameState.progressionState.completedFTUEEvents.Contains("Entered transposition with depth 3"))
            return true;

        return false;
    }
    
    #endregion
    
    #region CALLBACK OBSERVER INTERFACE
    
    public void Attach(ICallbackObserver observer) => callbackObserver = observer;
    /// <summary>
    /// Clears the single observer whatever argument is passed.
    /// </summary>
    public void Detach(ICallbackObserver observer) => callbackObserver = null;
    /// <summary>
    /// Without an attached observer nothing happens, and the callback is never invoked.
    /// </summary>
    public void CallbackNotify(string tag, object subject, Action callback = null) => callbackObserver?.Update(tag, subject, callback);
    
    #endregion
    
    #region OBSERVER INTERFACE

    /// <summary>
    /// Created on the first Attach.
    /// </summary>
    private List<IObserver> observers;
    public void Attach(IObserver observer)
    {
        observers ??= new List<IObserver>();

        observers.Add(observer);
    }

    public void Detach(IObserver observer) => observers.Remove(observer);

    public void Notify(string tag, object obj = null)
    {
        foreach (IObserver observer in observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }
    
    #endregion
    
}
