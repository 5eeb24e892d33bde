/*
 * Tracks the memory entities spawned during an encounter, counts down the turns until the unstable
 * ones fade, and shows a banner about them. PopulateMemories or SpawnRandomMemoryFromEntity fill
 * the shared memory list. Each in-combat "New turn" notification calls PassTurn, which lowers the
 * countdown and runs PassTurnRoutine to either warn about the unstable memories that can still be
 * interacted with or kill them. A "Room completed post pulse" notification runs
 * FadeOutAllMemories, which kills the remaining unstable ones, empties the list, strips the memory
 * holder effect and notifies observers. Initialize must run before the turn, spawn and fade paths,
 * since they use the injected managers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Utilities;

public class PatientMemoryManager : MonoBehaviour, IObserver, ISubject
{
    public const int MEMORY_PROWESS_VALUE = 0;
    private const string MEMORY_FADE_AWAY_EFFECT = "Memory fade away";

    public const string UNSTABLE_MEMORY = "Memory_Unstable";
    public const string UNAWARE_MEMORY = "Memory_Dormant";

    /// <summary>
    /// Countdown value restored by PopulateMemories. With the default of 4, the fourth PassTurn
    /// after it brings the countdown to 0 and kills the unstable memories.
    /// </summary>
    [SerializeField] private int _baseTurnsUntilFadeAway = 4;
    [SerializeField] private ProceduralGenerationScriptableObject _procGenSo;
    [SerializeField] private BiomeScriptableObject _biomeSo;

    [Header("UI")]
    [SerializeField] private TextMeshProUGUI _textMesh;
    [SerializeField] private CanvasGroup _cg;
    [SerializeField] private float _cgFadeDuration = 0.5f;
    [SerializeField] private float _cgDuration = 2.5f;

    private DeathManager _deathManager;
    private TurnBasedEncounterManager _tbeManager;
    private EffectInterpreter _effectInterpreter;
    private GameDataDatabase _gameDataDb;
    private GameState _gameState;
    private AudioManager _audioManager;
    private MapManager _mapManager;

    private EntitySpawner _entitySpawner;
    private GridFunctions _gridFunctions;

    /// <summary>
    /// Shared by the turn routine, the fade-out and spawning. Entities that fail the
    /// unstable-memory filter are left in it by PassTurnRoutine.
    /// </summary>
    private List<TranspositionEntity> _memoryEntities;
    /// <summary>
    /// Decremented once per PassTurn. Only a value above 0 warns and only exactly 0 kills, so once
    /// it drops below 0, passing turns do nothing until PopulateMemories resets it.
    /// </summary>
    private int _turnsUntilFadeAway = 0;

    /// <summary>
    /// The banner tween and the turn routine are kept so PassTurn can kill or break them before
    /// starting the next turn's banner.
    /// </summary>
    private Tween _tweenInProgress = null;
    private IEnumerator _routineInProgress = null;

    /// <summary>
    /// True from PopulateMemories until FadeOutAllMemories runs.
    /// </summary>
    public bool isInstabilityActive = false;

    /// <summary>
    /// Lazily created by Attach. Notify does nothing while it is null.
    /// </summary>
    private List<IObserver> observers;

    /// <summary>
    /// Stores the collaborators. It must be called before PassTurn, the spawn methods or
    /// FadeOutAllMemories, which dereference them.
    /// </summary>
    public void Initialize(DeathManager deathManager,
        TurnBasedEncounterManager tbeManager,
        EffectInterpreter effectInterpreter,
        GameDataDatabase gameDataDb,
        MapManager mapManager,
        EntitySpawner entitySpawner,
        GridFunctions gridFunctions,
        GameState gameState,
        AudioManager audioManager)
    {
        _deathManager = deathManager;
        _tbeManager = tbeManager;
        _effectInterpreter = effectInterpreter;
        _gameDataDb = gameDataDb;
        _mapManager = mapManager;

        _entitySpawner = entitySpawner;
        _gridFunctions = gridFunctions;

        _gameState = gameState;
        _audioManager = audioManager;
    }

    /// <summary>
    /// Starts an instability phase: marks it active, tracks the given memories and resets the
    /// countdown to _baseTurnsUntilFadeAway.
    /// </summary>
    public void PopulateMemories(List<TranspositionEntity> memories)
    {
        isInstabilityActive = true;
        // The caller's list object itself is stored, so later RemoveAt and Clear calls here also
        // change that list.
        _memoryEntities = memories;
        _turnsUntilFadeAway = _baseTurnsUntilFadeAway;
    }

    public void PassTurn()
    {
        // With no tracked memories there is no countdown, and the turn counter is not decremented
        // either.
        if (_memoryEntities is null || _memoryEntities.Count <= 0)
        { return; }

        // Cutting off the previous banner's tween and routine keeps two banners from fading the
        // same CanvasGroup at once.
        if (_tweenInProgress.IsActive())
        { _tweenInProgress.Kill(); }
        if (_routineInProgress != null)
        { CoroutineManager.Instance.BreakCoroutine(_routineInProgress); }

        // The decrement happens before the routine starts, so the warning shows the turns left
        // after this one; for example, 4 becomes 3 on the first turn.
        _turnsUntilFadeAway--;
        _routineInProgress = CoroutineManager.Instance.CallCoroutine(PassTurnRoutine());
    }

    /// <summary>
    /// Runs once per turn. While turns remain it warns about unstable memories, and on the turn the
    /// countdown reaches exactly 0 it kills them.
    /// </summary>
    private IEnumerator PassTurnRoutine()
    {
        if (_turnsUntilFadeAway > 0)
        {
            int activeMemories = 0;
            foreach (TranspositionEntity entity in _memoryEntities)
            {
                // An entity counts as an active unstable memory only if it is alive, has an
                // interaction that has not reached its trigger limit, carries the memory tag, and
                // has an Id containing UNSTABLE_MEMORY. The kill and fade-out loops use the same
                // filter.
                if (entity.IsDead
                    || !entity.Interaction.HasInteraction
                    || entity.Interaction.HasReachedTriggerLimit
                    || (entity.Tags & TranspositionEntity.EntityTags.memory) == 0
                    || !entity.Id.Contains(UNSTABLE_MEMORY))
                { continue; }

                activeMemories++;
                // The fading effect is applied with duration 4 the first time a memory is seen.
                // The lookup after this block then indexes ActiveLastingEffects by "temp_Fading
                // away" and shortens that effect by 1 on this and every later turn.
                if (!entity.StatusComponent.ActiveLastingEffects.ContainsKey("temp_Fading away"))
                {
                    Effect fadeAwayEffect = _gameDataDb.GetEffectInstance(MEMORY_FADE_AWAY_EFFECT);
                    fadeAwayEffect.SetDuration(4);
                    _effectInterpreter.InterpretEffect(fadeAwayEffect, _effectInterpreter.defaultEffectCasterEnemyTeam, entity, false, true, null, null);
                }
                entity.StatusComponent.ActiveLastingEffects["temp_Fading away"].Parameters.Effect.DecreaseDurationBy(1);
            }

            if (activeMemories > 0)
            {
                // Both placeholders are filled in the localized warning, for example 2 active
                // memories with 3 turns left.
                _textMesh.text = LocUtility.Instance.GetLocStringText("memoryManager_burstWarning").Replace("{activeMemories}", activeMemories.ToString()).Replace("{turnsUntilFadeAway}", _turnsUntilFadeAway.ToString());
                _audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Time bomb kill");
                // Banner timing: fade in over _cgFadeDuration, wait for the fade plus _cgDuration
                // (3 s with the defaults 0.5 and 2.5), then fade out.
                _tweenInProgress = _cg.DOFade(1, _cgFadeDuration);
                yield return new WaitForSeconds(_cgFadeDuration + _cgDuration);
                _tweenInProgress = _cg.DOFade(0, _cgFadeDuration);
            }
        }
        else if (_turnsUntilFadeAway == 0)
        {
            int memoriesLost = 0;
            // An index loop lets killed memories be removed while iterating. The i-- keeps the
            // next element, which has shifted into slot i, from being skipped.
            for (int i = 0; i < _memoryEntities.Count; i++)
            {
                TranspositionEntity entity = _memoryEntities[i];

                if (entity.IsDead
                    || !entity.Interaction.HasInteraction
                    || entity.Interaction.HasReachedTriggerLimit
                    || (entity.Tags & TranspositionEntity.EntityTags.memory) == 0
                    || !entity.Id.Contains(UNSTABLE_MEMORY))
                { continue; }

                WLog.Log("Identified memory " + entity.Name + "_" + entity.EID.Value.ToString(), WLog.LogLevel.verbose);
                // The memory is killed and then dropped from tracking. Entities that fail the
                // filter stay in the list.
                _deathManager.KillEntity(entity);
                memoriesLost++;

                _memoryEntities.RemoveAt(i);
                i--;
            }

            if (memoriesLost > 0)
            {
                // The plural text takes the count, while a single loss uses a fixed text.
                if (memoriesLost > 1)
                {
                    _textMesh.text = LocUtility.Instance.GetLocStringText("memoryManager_memoriesLost").Replace("{memoriesLost}", memoriesLost.ToString());
                }
                else
                {
                    _textMesh.text = LocUtility.Instance.GetLocStringText("memoryManager_memoryLost");
                }
                _tweenInProgress = _cg.DOFade(1, _cgFadeDuration);
                yield return new WaitForSeconds(_cgFadeDuration + _cgDuration);
                _tweenInProgress = _cg.DOFade(0, _cgFadeDuration);
            }
        }
    }

    /// <summary>
    /// Ends the instability phase. It kills every tracked entity that passes the unstable filter
    /// and empties the tracked list. It shows a banner if any died, removes the memory holder
    /// effect from entities whose status flags it, and then notifies observers with the kill count.
    /// </summary>
    public IEnumerator FadeOutAllMemories()
    {
        isInstabilityActive = false;
        // Allows a fade-out before any memory was populated or spawned.
        _memoryEntities ??= new List<TranspositionEntity>();

        int memoriesLost = 0;
        foreach (TranspositionEntity entity in _memoryEntities)
        {
            if (entity.IsDead
                || !entity.Interaction.HasInteraction
                || entity.Interaction.HasReachedTriggerLimit
                || (entity.Tags & TranspositionEntity.EntityTags.memory) == 0
                || !entity.Id.Contains(UNSTABLE_MEMORY))
            { continue; }

            _deathManager.KillEntity(entity);
            memoriesLost++;
        }

        // Stable and already-spent memories are dropped from tracking too, not only the ones just
        // killed.
        _memoryEntities.Clear();

        if (memoriesLost > 0)
        {
            if (memoriesLost > 1)
            {
                _textMesh.text = LocUtility.Instance.GetLocStringText("memoryManager_memoriesFaded").Replace("{memoriesLost}", memoriesLost.ToString());
            }
            else
            {
                _textMesh.text = LocUtility.Instance.GetLocStringText("memoryManager_memoryFaded");
            }

            _tweenInProgress = _cg.DOFade(1, _cgFadeDuration);
            yield return new WaitForSeconds(_cgFadeDuration + _cgDuration);
            _tweenInProgress = _cg.DOFade(0, _cgFadeDuration);
        }

        /// REMOVE MEMORY HOLDER EFFECT
        Effect memoryHolderEffect = _gameDataDb.GetEffectInstance("Memory holder");
        // memoryHolderEffect is fetched only for its Tag. ToList takes a snapshot of the holders
        // before their effects are removed.
        List<TranspositionEntity> memoryHolders = _tbeManager.GetAllEntities().Where(x => x.StatusComponent.MemoryHolderValue).ToList();
        foreach(TranspositionEntity memoryHolder in memoryHolders)
        {
            memoryHolder.StatusComponent.RemoveLastingEffect(memoryHolderEffect.Tag, false, false);
        }

        // Sent after the banner wait, with the number of memories killed, which may be 0.
        Notify("Memories fade out", memoriesLost);
    }

    /// <summary>
    /// Spawns one stable memory for an entity. After a short delay, and only in combat, it rolls a
    /// memory id from the biome's tier weights and builds the memory through SetupMemory. It then
    /// summons it at the position from PositionMemory and adds it to the tracked list.
    /// </summary>
    public IEnumerator SpawnRandomMemoryFromEntity(Position2D entityPos, TranspositionEntity entity)
    {
        yield return new WaitForSeconds(0.1f);

        if (_tbeManager.IsOutOfCombat)
        { yield break; }

        // Observers hear of the spawn before the position check, so they are notified even when no
        // tile is found and nothing is summoned.
        Notify("Memories spawn", 1);

        MapRoom mapRoom = _mapManager.GetCurrentRoom();
        MindMap mindMap = _mapManager.GetMap();
        BiomeData biomeData = _biomeSo.GetBiomeData(mindMap.MapBiome);
        Dictionary<string, float> memoryWeights = biomeData.GetMemoryWeights(mindMap.MapTier);
        float summonedMemoryProbability = biomeData.GetMemoryProbability(mapRoom.RoomType).probability;

        Position2D position = PositionMemory(entityPos, entity);

        // PositionMemory returns invalid when the entity summons on death and no tile could be
        // picked within range 5.
        if (position == Position2D.invalid)
        { yield break; }

        string entityId = _procGenSo.RollWithProbability(memoryWeights);
        // Rerolls until the id is not an unstable memory, so this path only spawns stable ones.
        while (entityId.Contains(UNSTABLE_MEMORY))
        {
            entityId = _procGenSo.RollWithProbability(memoryWeights);
        }

        MapInformationData mapInformationData = _gameState.transpositionData?.patient?.MapData;
        // Fallback map data when no patient map is set. SetMemoryInteraction reads only its
        // averageRewardScore and bonusItemRarity.
        if (mapInformationData == null)
        {
            mapInformationData = new MapInformationData(Mitevel.Transposition.MapEditor.MapLayoutDataOld.MapSize.SMALL, Biome.DesolateNightmares, SubBiome.DeadSlums, Faction.Conclave,
                5, 5, 5, null, "", 0, new MapObjective(), 0f, 0f, 0f, false, false, null, 0,
                false, false, false, false, false, false, false, null, 0, false, null, -1f, false, Position2D.invalid);
        }

        TranspositionEntity mem = SetupMemory(entityId, mindMap.MapTier, mapInformationData, biomeData);
        // The spawn flag and the real position are set before SummonEntities, replacing the
        // invalid position that SetMemoryInteraction assigned.
        mem.StatusComponent.SetIsSpawnInProgress(true);
        mem.SetPosition(position);
        mem.AddTag(TranspositionEntity.EntityTags.memory);

        _entitySpawner.SummonEntities(new List<TranspositionEntity>() { mem }, 2, true, false);

        // The list may still be null if no PopulateMemories or fade-out has run yet.
        _memoryEntities ??= new List<TranspositionEntity>();
        _memoryEntities.Add(mem);
    }

    /// <summary>
    /// Prepares a memory that an effect has already summoned. It gives the memory its biome
    /// interaction and reward, and if its Id marks it unstable, applies the fading effect with
    /// duration 4 right away.
    /// </summary>
    public void SetupMemorySummonedFromEffect(TranspositionEntity entity)
    {
        MindMap mindMap = _mapManager.GetMap();
        BiomeData biomeData = _biomeSo.GetBiomeData(mindMap.MapBiome);
        InteractibleData interactibleData = biomeData.GetMemoryData(entity.Id);

        MapInformationData mapInformationData = _gameState.transpositionData?.patient?.MapData;
        if (mapInformationData == null)
        {
            mapInformationData = new MapInformationData(Mitevel.Transposition.MapEditor.MapLayoutDataOld.MapSize.SMALL, Biome.DesolateNightmares, SubBiome.DeadSlums, Faction.Conclave,
                5, 5, 5, null, "", 0, new MapObjective(), 0f, 0f, 0f, false, false, null, 0,
                false, false, false, false, false, false, false, null, 0, false, null, -1f, false, Position2D.invalid);
        }

        SetMemoryInteraction(entity, mindMap.MapTier, mapInformationData, biomeData, interactibleData);
        if (entity.Id.Contains(UNSTABLE_MEMORY))
        {
            Effect fadeAwayEffect = _gameDataDb.GetEffectInstance(MEMORY_FADE_AWAY_EFFECT);
            fadeAwayEffect.SetDuration(4);
            _effectInterpreter.InterpretEffect(fadeAwayEffect, _effectInterpreter.defaultEffectCasterEnemyTeam, entity, false, true, null, null);
        }
    }

    /// <summary>
    /// Builds the memory's single interaction from its InteractibleData type.
    /// UtilityExplodeStayAlive casts the skill named by interactionString, and
    /// InteractibleApplyEffect applies each ';'-separated effect name in it. Any other type gets an
    /// effect interaction with no effects.
    /// </summary>
    private void SetMemoryInteraction(TranspositionEntity memory, Tier mapTier, MapInformationData mapInformationData, BiomeData biomeData, InteractibleData interactibleData)
    {
        memory.AddTag(TranspositionEntity.EntityTags.memory);

        EntityInteractionComponent memoryIC = null;
        switch (interactibleData.interatibleType)
        {
            case InteractibleData.InteractibleType.UtilityExplodeStayAlive:
                Skill preserveSkill = _gameDataDb.GetSkillInstance(interactibleData.interactionString);
                memoryIC = new EntityInteractionComponent("interaction_preserve", InteractionTriggerConditions.interaction, true, true, 1, 0, true, new List<Effect>(), preserveSkill, InteractionType.CAST);
                break;
            case InteractibleData.InteractibleType.InteractibleApplyEffect:
                List<Effect> statusEffects = new();
                // For example, "A;B" yields two effect instances, in that order.
                string[] effectStrings = interactibleData.interactionString.Split(';');
                foreach (string effectString in effectStrings)
                {
                    statusEffects.Add(_gameDataDb.GetEffectInstance(effectString));
                }
                memoryIC = new EntityInteractionComponent("interaction_preserve", InteractionTriggerConditions.interaction, true, true, 1, 0, true, statusEffects, null, InteractionType.EFFECT);
                break;
            case InteractibleData.InteractibleType.InteractibleGiveReward:
            default:
                memoryIC = new EntityInteractionComponent("interaction_preserve", InteractionTriggerConditions.interaction, true, true, 1, 0, true, new List<Effect>(), null, InteractionType.EFFECT);
                break;
        }

        // When the new component has no reward, a currency reward is generated from the map tier
        // and the map data's reward score and bonus rarity.
        if (memoryIC.Reward is null)
        {
            Reward reward = new Reward(_procGenSo.GenerateItemRewards(mapTier, mapInformationData.averageRewardScore, 1,
                GenericItem.eItemType.currencyItem, -1, 0, mapInformationData.bonusItemRarity, null, null, null, false, false), 0, 0, 0);
            memoryIC.SetReward(reward);
        }

        memory.AddTag(TranspositionEntity.EntityTags.memory);
        // The position is reset to invalid, and SpawnRandomMemoryFromEntity sets the real one
        // afterwards.
        memory.SetPosition(Position2D.invalid);
        memory.SetNewInteraction(memoryIC);
        memoryIC?.SetEntity(memory);
        memory.SetTeam(2);
    }

    /// <summary>
    /// Picks the actor or plain entity factory by the memory data's isActor flag, then attaches the
    /// interaction.
    /// </summary>
    private TranspositionEntity SetupMemory(string entityId, Tier mapTier, MapInformationData mapInformationData, BiomeData biomeData)
    {
        InteractibleData data = biomeData.GetMemoryData(entityId);
        TranspositionEntity memory = data.isActor ? _gameDataDb.GetActorInstance(entityId) : _gameDataDb.GetEntityInstance(entityId);

        SetMemoryInteraction(memory, mapTier, mapInformationData, biomeData, data);
        return memory;
    }

    /// <summary>
    /// If the entity has no on-death skill, or the skill holds no "Summoning" or "Summon random"
    /// effect, the memory goes on the entity's own tile. Otherwise a random tile is taken from the
    /// first range, 1 to 5, that returns any tiles. For example, if range 1 is empty and range 2
    /// returns eight tiles, one of those eight is used; if all five ranges are empty, invalid is
    /// returned.
    /// </summary>
    private Position2D PositionMemory(Position2D center, TranspositionEntity entity)
    {
        Skill deathSkill = string.IsNullOrEmpty(entity.OnDeathSkillId) ? null : _gameDataDb.GetSkillInstance(entity.OnDeathSkillId);
        if (deathSkill is null || deathSkill.Effects.Find(x => x.MethodName == "Summoning" || x.MethodName == "Summon random") is null)
        { return center; }

        Position2D memPos = Position2D.invalid;
        int range = 1;
        while (memPos == Position2D.invalid && range < 6)
        {
            List<Position2D> tilesInRange = _gridFunctions.ReturnTilesInRange(center, range);
            if (tilesInRange is null || tilesInRange.Count == 0)
            {
                range++;
                continue;
            }
            int i = UnityEngine.Random.Range(0, tilesInRange.Count);
            memPos = tilesInRange[i];
        }
        return memPos;
    }

    /// <summary>
    /// "New turn" advances the countdown only in combat, and "Room completed post pulse" starts the
    /// fade-out as a coroutine. Other tags are ignored.
    /// </summary>
    public void ReceiveNotification(string tag, object subject)
    {
        switch(tag)
        {
            case "New turn":
                if (!_tbeManager.IsOutOfCombat)
                { PassTurn(); }
                break;
            case "Room completed post pulse":
                CoroutineManager.Instance.CallCoroutine(FadeOutAllMemories());
                break;
        }
    }

    public void Attach(IObserver observer)
    {
        // The list is created lazily. An observer attached twice is notified twice.
        observers ??= new List<IObserver>();
        observers.Add(observer);
    }

    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }

    /// <summary>
    /// Does nothing until an observer has been attached, then calls each one in attach order.
    /// </summary>
    public void Notify(string tag, object obj)
    {
        if (observers is null)
        { return; }
        
        foreach (var o in observers)
        {
            o.ReceiveNotification(tag, obj);
        }
    }
}
