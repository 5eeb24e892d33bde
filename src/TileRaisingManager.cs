/*
 * Raises random empty floor tiles of an isometric grid into obstacles that block movement and line
 * of sight, animates them with DOTween, and later lowers them back. Initialize must run first,
 * since it sets the collaborators and creates both collections. On each "New turn" notification in
 * combat, a count is drawn from the current instability level's range. That many tiles are raised
 * away from exits, entities and room-forbidden spots, and the previous instability set is lowered.
 * _raisedTiles holds each raised tile's tweens and coroutine so lowering can stop them. After each
 * change, observers are told to refresh detection zones, line of sight and pending skill action
 * positions.
 */
#define ENABLE_LOGS
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Extensions;
using Mitevel.Interfaces;
using Mitevel.Patterns;
using Mitevel.Patterns.Observer;
using Mitevel.Patterns.ServiceProvider;
using Mitevel.Tiles;
using Mitevel.Transposition;
using Mitevel.Transposition.Traits;
using Action = System.Action;

/// <summary>
/// Receives turn notifications as an observer, and pushes visual events to at most one attached
/// callback observer.
/// </summary>
public class TileRaisingManager : MonoBehaviour, IObserver, ICallbackSubject
{
    /// <summary>
    /// Set only by Initialize and null before it is called.
    /// </summary>
    private GridFunctions _gridFunctions;
    private PatientStabilityManager _patientStabilityManager;
    private TurnBasedEncounterManager _tbeManager;
    private ActionBuilder _actionBuilder;
    private MapManager _mapManager;
    
    [SerializeField] private float _raisePrepMovementDuration = 1.5f;
    [SerializeField] private float _raisedScale = 0.9f;
    /// <summary>
    /// Bounds for a random downward dip before the rise, used only when raising with prep.
    /// </summary>
    [SerializeField] private Vector2 _raisePrepMovementMinHeightRange = new Vector2(0.3f, 0.6f);
    /// <summary>
    /// Bounds for the random upward offset of a raised tile.
    /// </summary>
    [SerializeField] private Vector2 _raiseMovementMaxHeightRange = new Vector2(0.5f, 0.75f);
    [SerializeField] private float _raiseMovementDuration = 0.2f;
    /// <summary>
    /// Parameters for the looping shake that runs while a tile stays raised.
    /// </summary>
    [SerializeField] private float _raisedShakeDur = 10f;
    [SerializeField] private float _raisedShakeStr = 2f;
    [SerializeField] private int _raisedShakeVib = 1;
    [SerializeField] private float _raisedShakeRand = 50f;
    [SerializeField] private Ease _raisePrepEase = Ease.Linear;
    [SerializeField] private Ease _raiseEase = Ease.Linear;
    [SerializeField] private float _unraiseMovementDuration = 1f;
    /// <summary>
    /// Fractions of _unraiseMovementDuration to wait before restoring visuals and sorting order;
    /// the second is used for tiles pushed away from the grid center.
    /// </summary>
    [SerializeField] private float _unraiseMovementLayerSwapThreshold = 0.5f;
    [SerializeField] private float _unraiseMovementLayerSwapThresholdWithCenterPosOffset = 0.9f;
    [SerializeField] private Ease _unraiseEase = Ease.Linear;
    
    /// <summary>
    /// Used for debug raising and UpdateInstability; the "New turn" path always passes true
    /// instead.
    /// </summary>
    [SerializeField] private bool _requireFreeAdjacent = false;
    
    [SerializeField] private bool _debug = false;
    [SerializeField] private float _debugDistToCenter = 5f;
    
    /// <summary>
    /// Every tile currently raised or annihilated, keyed by grid position; Dictionary.Add throws if
    /// a position is raised twice without being lowered.
    /// </summary>
    private Dictionary<Position2D, RaisedTileCache> _raisedTiles;
    /// <summary>
    /// Only tiles raised by instability; the instability lowering methods draw from this list
    /// alone.
    /// </summary>
    private List<Position2D> _instabilityRaised;
    
    #region Initialization
    
    public void Initialize(GridFunctions gridFunctions, PatientStabilityManager patientStabilityManager,
        TurnBasedEncounterManager tbeManager, ActionBuilder actionBuilder,
        MapManager mapManager)
    {
        _gridFunctions = gridFunctions;
        _patientStabilityManager = patientStabilityManager;
        _tbeManager = tbeManager;
        _actionBuilder = actionBuilder;
        _mapManager = mapManager;
        
        _raisedTiles = new Dictionary<Position2D, RaisedTileCache>();
        _instabilityRaised = new List<Position2D>();
    }
    
    #endregion

    private void Update()
    {
        // Debug hotkeys run only in the editor with _debug on.
        if (!_debug || !Application.isEditor)
        {
            return;
        }

        var keyboard = Keyboard.current;

        if (keyboard.rKey.wasPressedThisFrame)
        {
            // R raises one random empty tile, pushed outward by _debugDistToCenter. It is not
            // added to _instabilityRaised, so instability lowering never touches it.
            Position2D pos = _gridFunctions.ReturnRandomEmptyPos(requireEmptyAdjacent: _requireFreeAdjacent);
            if (pos != Position2D.invalid)
            {
                RaiseTile(pos, _debugDistToCenter);
            }

            WLog.Log(pos + " - raised pos count = " + _raisedTiles.Count, WLog.LogLevel.fundamental);
        }
        else if (keyboard.uKey.wasPressedThisFrame)
        {
            // U lowers whichever key enumerates first. The break is required because UnraiseTile
            // removes the key, and continuing the enumeration afterwards would throw.
            foreach (var pos in _raisedTiles.Keys)
            {
                UnraiseTile(pos);
                break;
            }
        }
    }

    /// <summary>
    /// Moves the instability count toward a new random target instead of replacing the set.
    /// Example: range (2,4) draws 2 to 4 because the int overload of Random.Range excludes its
    /// upper bound, hence the +1. Drawing 3 with 5 raised gives -2, so two tiles are lowered. A
    /// result of 0 lowers nothing.
    /// </summary>
    public void UpdateInstability()
    {
        if (_tbeManager.IsOutOfCombat)
        {
            return;
        }
        
        InstabilityLevelParameters parameters = _patientStabilityManager.GetCurrentInstabilityLevelParameters();
        int raisedTileCountToAdd = UnityEngine.Random.Range(parameters.raisedTileRange.x, parameters.raisedTileRange.y + 1)
                                   - _instabilityRaised.Count;

        if (raisedTileCountToAdd > 0)
        {
            List<Position2D> newRaised = InstabilityRaiseTiles(raisedTileCountToAdd, _requireFreeAdjacent);

            _instabilityRaised.AddRange(newRaised);
        }
        else
        {
            InstabilityUnraiseTiles(Mathf.Abs(raisedTileCountToAdd));
        }
        
        // Update FoV/LoS of entities that can move
        foreach (TranspositionActor enemyActor in _tbeManager.GetEnemyActors())
        {
            CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ENTITY_DETECTION_ZONE, enemyActor, null);
        }
        CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ALL_LINE_OF_SIGHT, null, null);
        // Raised or lowered tiles can change where queued skills land, so their positioning is
        // rebuilt.
        UpdatePendingActions();
    }

    /// <summary>
    /// Returns the positions it tried to raise, which may be fewer than count when no empty
    /// position is found.
    /// </summary>
    private List<Position2D> InstabilityRaiseTiles(int count, bool requireFreeAdjacents)
    {
        List<Position2D> addedPositions = new List<Position2D>();
        
        
        // ForbiddenTilePositions
        MapRoom room = _mapManager.GetCurrentRoom();
        // Exits and every tile within range 1 of them are excluded, so raised tiles never sit on
        // or beside a room exit.
        List<Position2D> allExits = room.GetAllExitTiles();
        List<Position2D> forbiddenPositions = new List<Position2D>();
        forbiddenPositions.AddRange(allExits);
        foreach (Position2D exitPos in allExits)
        {
            List<Position2D> aroundExit = _gridFunctions.ReturnTilesInRange(exitPos, 1);
            foreach (Position2D aroundExitPos in aroundExit)
            {
                // This check only prevents duplicates among exit neighbours; entity and room
                // positions are appended without it, which is harmless for an avoid list.
                if (!forbiddenPositions.Contains(aroundExitPos))
                {
                    forbiddenPositions.Add(aroundExitPos);
                }
            }
        }
        // Tiles occupied by any entity are avoided so nothing is raised under an actor.
        foreach (TranspositionEntity entity in _tbeManager.GetAllEntities())
        {
            forbiddenPositions.Add(entity.Position);
        }

        if (!room.ForbiddenTileRaisingPositions.NullOrEmpty())
        {
            forbiddenPositions.AddRange(room.ForbiddenTileRaisingPositions);
        }
        
        for (int i = 0; i < count; i++)
        {
            Position2D pos = _gridFunctions.ReturnRandomEmptyPos(requireEmptyAdjacent: requireFreeAdjacents,
                positionsToAvoid: forbiddenPositions);
            // A position is recorded even when RaiseTile returns early; UnraiseTile later skips it
            // because it is not in _raisedTiles.
            if (pos != Position2D.invalid)
            {
                RaiseTile(pos, withPrep: true);
                addedPositions.Add(pos);
            }
        }

        return addedPositions;
    }

    /// <summary>
    /// Lowers up to count random instability tiles and stops early once the list is empty.
    /// </summary>
    private void InstabilityUnraiseTiles(int count)
    {
        for (int i = 0; i < count; i++)
        {
            if (_instabilityRaised.Count == 0)
            {
                return;
            }
            
            Position2D pos = _instabilityRaised[UnityEngine.Random.Range(0, _instabilityRaised.Count)];
            UnraiseTile(pos);
            _instabilityRaised.Remove(pos);
        }
    }

    /// <summary>
    /// UnraiseTile does not modify _instabilityRaised, so iterating and then clearing it is valid.
    /// </summary>
    private void InstabilityUnraiseAllTiles()
    {
        foreach (Position2D pos in _instabilityRaised)
        {
            UnraiseTile(pos);
        }
        _instabilityRaised.Clear();
    }

    /// <summary>
    /// A non-zero distanceAwayFromCenter pushes the tile outward from the grid center, and withPrep
    /// adds a slow dip before the rise.
    /// </summary>
    private void RaiseTile(Position2D pos, float distanceAwayFromCenter = 0, bool withPrep = false)
    {
        Tile tile = _gridFunctions.GetTilePublic(pos);
        // Only tiles that are walkable terrain qualify; entity presence is ignored here.
        if (!tile.IsWalkable(enemyCheck: false, playerCheck: false, ignoreFootingTiles: true))
        {
            return;
        }
        
        SpriteRenderer tileRenderer = IsometricWorldManager.Instance.GetTileSpriteRenderer(pos);
        if (tileRenderer == null)
        {
            return;
        }

        // Set traversable to false so player can't move to the tile
        tile.SetTraversable(traversable: false);
        // The raised tile also hides what lies behind it.
        tile.SetBlocksLoS(blocksLos: true);

        RaisedTileCache raisedTileCache = new RaisedTileCache();
        // Recorded so lowering waits the longer layer-swap threshold for tiles that travelled
        // further.
        raisedTileCache.hasCenterOffset = distanceAwayFromCenter != 0;
        _raisedTiles.Add(pos, raisedTileCache);
        
        // The tile's effect visual is hidden and its LoS feedback shown; UnraiseTileRoutine
        // reverses both.
        CallbackNotify(AudioVisualEventOrchestrator.TOGGLE_TILE_EFFECT_VISUAL, new TileEffectVisualToggleParams(pos, false), callback: null);
        CallbackNotify(AudioVisualEventOrchestrator.TOGGLE_TILE_LOS_FEEDBACK, new TileEffectVisualToggleParams(pos, true), callback: null);
        // The routine is stored so KillAll can break it mid-animation if the tile is lowered
        // early.
        raisedTileCache.coroutine = CoroutineManager.Instance.CallCoroutine(RaiseTileRoutine(tileRenderer,
            raisedTileCache, distanceAwayFromCenter, withPrep));
    }
    
    /// <summary>
    /// With the defaults and prep, the tile dips 0.3 to 0.6 units and scales to 0.9 over 1.5 s,
    /// then rises 0.5 to 0.75 units over 0.2 s. Without prep, scaling runs alongside the rise.
    /// </summary>
    private IEnumerator RaiseTileRoutine(SpriteRenderer tileRenderer, RaisedTileCache raisedTileCache, 
        float distanceAwayFromCenter, bool withPrep)
    {
        Transform t = tileRenderer.transform;
        Vector3 initialPos = t.position;
        
        if (withPrep)
        {
            // Prepare Movement
            Vector3 prepHeight = new Vector3(initialPos.x, 
                initialPos.y - UnityEngine.Random.Range(_raisePrepMovementMinHeightRange.x, _raisePrepMovementMinHeightRange.y),
                initialPos.z);
            raisedTileCache.AddTween(t.DOMove(prepHeight, _raisePrepMovementDuration).SetEase(_raisePrepEase));
            raisedTileCache.AddTween(t.DOScale(_raisedScale, _raisePrepMovementDuration));
            yield return new WaitForSeconds(_raisePrepMovementDuration);
        }
        else
        {
            raisedTileCache.AddTween(t.DOScale(_raisedScale, _raiseMovementDuration));
        }
        
        // Raise Movement
        Vector3 raisedHeight = new Vector3(initialPos.x, 
            initialPos.y + UnityEngine.Random.Range(_raiseMovementMaxHeightRange.x, _raiseMovementMaxHeightRange.y),
            initialPos.z);
        // The offset points from the grid center's isometric position through the tile, with
        // length distanceAwayFromCenter. Its z is zeroed so depth sorting stays unchanged; e.g. 5
        // moves the tile 5 units outward.
        if (distanceAwayFromCenter != 0)
        {
            Vector2 centerPos = _gridFunctions.ReturnCenterPos();
            Vector2 centerIsoPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(centerPos.x, centerPos.y, 0);
            Vector3 awayFromCenter = (initialPos - (Vector3)centerIsoPos).normalized * distanceAwayFromCenter;
            awayFromCenter.z = 0;
            raisedHeight += awayFromCenter;
        }
        raisedTileCache.AddTween(
            t.DOMove(raisedHeight, _raiseMovementDuration).SetEase(_raiseEase));
        yield return new WaitForSeconds(_raiseMovementDuration * 0.5f);
        
        // Layering
        tileRenderer.sortingOrder = 10;
        yield return new WaitForSeconds(_raiseMovementDuration * 0.5f);
        
        // Persisting shake
        raisedTileCache.AddTween(t.DOShakePosition(_raisedShakeDur, 
            _raisedShakeStr, _raisedShakeVib, _raisedShakeRand).SetLoops(-1));
    }

    private void UnraiseTile(Position2D pos)
    {
        // Positions that were never raised, or were already lowered, are ignored.
        if (!_raisedTiles.ContainsKey(pos))
        {
            return;
        }
        
        SpriteRenderer tileRenderer = IsometricWorldManager.Instance.GetTileSpriteRenderer(pos);
        if (tileRenderer == null)
        {
            return;
        }
        
        // Set traversable to true so player can move to the tile
        Tile tile = _gridFunctions.GetTilePublic(pos);
        tile.SetTraversable(traversable: true);
        tile.SetBlocksLoS(blocksLos: false);

        // The cache is read before removal because the routine needs it to stop the raise
        // animations.
        RaisedTileCache raisedTileCache = _raisedTiles[pos];
        _raisedTiles.Remove(pos);
        
        CoroutineManager.Instance.CallCoroutine(UnraiseTileRoutine(pos, tileRenderer, raisedTileCache));
    }
    
    private IEnumerator UnraiseTileRoutine(Position2D pos, SpriteRenderer tileRenderer, RaisedTileCache raisedTileCache)
    {
        Transform t = tileRenderer.transform;
        
        // Prepare some stuff so tile seamlessly transitions back to its normal proper states
        Vector3 isoPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(pos.x, pos.y);
        isoPos.z = IsometricWorldManager.Instance.GetDynamicZSorting(isoPos, (int)SortingLayerManager.Level.background);
        
        // Stopping the raise tweens and the looping shake first keeps them from fighting the
        // return tweens, which are not tracked in any cache.
        raisedTileCache.KillAll();
        t.DOMove(isoPos, _unraiseMovementDuration).SetEase(_unraiseEase);
        t.DOScale(1f, _unraiseMovementDuration);

        // Example: 1 s × 0.5 restores visuals at 0.5 s, or at 0.9 s when the tile was pushed from
        // the center.
        if (raisedTileCache.hasCenterOffset)
        {
            yield return new WaitForSeconds(_unraiseMovementDuration * _unraiseMovementLayerSwapThresholdWithCenterPosOffset);
        }
        else
        {
            yield return new WaitForSeconds(_unraiseMovementDuration * _unraiseMovementLayerSwapThreshold);
        }
        CallbackNotify(AudioVisualEventOrchestrator.TOGGLE_TILE_EFFECT_VISUAL, new TileEffectVisualToggleParams(pos, true), callback: null);
        CallbackNotify(AudioVisualEventOrchestrator.TOGGLE_TILE_LOS_FEEDBACK, new TileEffectVisualToggleParams(pos, false), callback: null);
        
        // Unlayer
        tileRenderer.sortingOrder = (int)SortingLayerManager.Level.background;
    }

    /// <summary>
    /// The exact type comparison skips subclasses of SkillAction.
    /// </summary>
    public void UpdatePendingActions()
    {
        foreach (var actor in _tbeManager.EntitiesInTurnOrder)
        {
            var pendingAction = actor.Controller.GetPendingAction();
            if (pendingAction != null && pendingAction.GetType() == typeof(SkillAction))
            {
                SkillAction skillAction = (SkillAction)pendingAction;
                _actionBuilder.UpdateSkillActionPositioning(skillAction);
                CallbackNotify(AudioVisualEventOrchestrator.UPDATE_SKILl_ACTION_POS, skillAction, null);
            }
        }
    }
    #region Event Anims
    /// <summary>
    /// Drops a tile out of the grid permanently. There is no walkability check, and the tile blocks
    /// movement but not line of sight. It is added to _raisedTiles but not to _instabilityRaised,
    /// so instability lowering never restores it, and its routine is not stored for KillAll.
    /// </summary>
    public void AnnihilateTile(Position2D pos)
    {
        Tile tile = _gridFunctions.GetTilePublic(pos);
        
        SpriteRenderer tileRenderer = IsometricWorldManager.Instance.GetTileSpriteRenderer(pos);
        if (tileRenderer == null)
        {
            return;
        }

        // Set traversable to false so player can't move to the tile
        tile.SetTraversable(traversable: false);
        tile.SetBlocksLoS(blocksLos: false);

        RaisedTileCache raisedTileCache = new RaisedTileCache();
        _raisedTiles.Add(pos, raisedTileCache);
        
        CallbackNotify(AudioVisualEventOrchestrator.TOGGLE_TILE_EFFECT_VISUAL, new TileEffectVisualToggleParams(pos, false), callback: null);
        CallbackNotify(AudioVisualEventOrchestrator.TOGGLE_TILE_LOS_FEEDBACK, new TileEffectVisualToggleParams(pos, true), callback: null);
        CoroutineManager.Instance.CallCoroutine(AnnihilateTileRoutine(tileRenderer, raisedTileCache));
    }

    private IEnumerator AnnihilateTileRoutine(SpriteRenderer tileRenderer, RaisedTileCache raisedTileCache)
    {
        var t = tileRenderer.transform;
        Vector3 initialPos = t.position;
        
        // Shakes for 0.4 s at strength 0.1, then falls 5 units while fading to transparent over 1
        // s.
        raisedTileCache.AddTween(t.DOShakePosition(0.4f, 0.1f, 10, 90, false, true));
        yield return new WaitForSeconds(0.4f);

        Vector3 targetPos = new Vector3(initialPos.x,
            initialPos.y - 5f,
            initialPos.z);
        raisedTileCache.AddTween(t.DOMove(targetPos, 1f).SetEase(Ease.InCubic));
        raisedTileCache.AddTween(tileRenderer.DOFade(0f, 1f).SetEase(Ease.InCubic));
    }
    #endregion
    #region Interfaces
            /// <summary>
            /// "New turn" draws a full count rather than a difference, raises the new tiles while
            /// the old ones are still up, then lowers every previous instability tile before
            /// recording the new set. "Room completed pre pulse" only lowers the instability tiles.
            /// </summary>
            public void ReceiveNotification(string tag, object subject)
            {
                switch (tag)
                {
                    case "New turn":
                        if (_tbeManager.IsOutOfCombat)
                        {
                            return;
                        }
                        
                        InstabilityLevelParameters parameters = _patientStabilityManager.GetCurrentInstabilityLevelParameters();
                        // Example: range (1,3) yields 1, 2 or 3 tiles to raise.
                        int raisedTileCountToAdd = UnityEngine.Random.Range(parameters.raisedTileRange.x, parameters.raisedTileRange.y + 1);

                        List<Position2D> newRaised = InstabilityRaiseTiles(raisedTileCountToAdd, true);
                        
                        InstabilityUnraiseAllTiles();

                        _instabilityRaised.AddRange(newRaised);
                        
                        // Update FoV/LoS of entities that can move
                        foreach (TranspositionActor enemyActor in _tbeManager.GetEnemyActors())
                        {
                            CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ENTITY_DETECTION_ZONE, enemyActor, null);
                        }
                        CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ALL_LINE_OF_SIGHT, null, null);
                        UpdatePendingActions();
                        break;
                    case "Room completed pre pulse":
                        InstabilityUnraiseAllTiles();
                        break;
                }
            }

            public void Attach(ICallbackObserver observer)
            {
                // Only one observer is kept; attaching another replaces it.
                callbackObserver = observer;
            }

            public void Detach(ICallbackObserver observer)
            {
                // Clears the observer whatever argument is passed.
                callbackObserver = null;
            }

            private ICallbackObserver callbackObserver;

            public void CallbackNotify(string tag, object subject, Action callback)
            {
                // Events are silently dropped while no observer is attached.
                if (callbackObserver == null)
                {
                    return;
                }

                callbackObserver.Update(tag, subject, callback);
            }
    #endregion
}


/// <summary>
/// Tracks what must be stopped when a raised tile is lowered: its tweens, its animation coroutine,
/// and whether it was pushed from the center.
/// </summary>
public class RaisedTileCache
{
    public bool hasCenterOffset;
    public List<Tween> tweens;

    public IEnumerator coroutine;

    public RaisedTileCache()
    {
        tweens = new List<Tween>();
    }

    public void KillAll()
    {
        if (tweens != null)
        {
            foreach (var tween in tweens)
            {
                // Tweens that already finished or were killed are skipped, then the list is
                // emptied so the cache can be reused.
                if (tween.IsActive())
                {
                    tween.Kill();
                }
            }
            tweens.Clear();
        }

        if (coroutine != null)
        {
            // The coroutine field is left set after breaking, so a second call breaks it again.
            CoroutineManager.Instance.BreakCoroutine(coroutine);
        }
    }

    public void AddTween(Tween t)
    {
        tweens.Add(t);
    }
}
