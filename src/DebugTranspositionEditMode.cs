/*
 * Debug level editor that lets clicks on the grid repaint tiles, place or clear obstacles, and
 * summon or kill entities. Awake locates the database, tile raising manager and cursor raycaster,
 * and starts loading tile and obstacle prefabs through Addressables. Initialize must then supply
 * the grid, spawner, death and encounter managers before clicks are handled. The brush type and
 * brush object id, both set from outside, decide what OnClick does at the raycasted cursor
 * position; an empty id means delete for the obstacle and entity brushes. The on-screen text
 * tracks brush state only while edit mode is on.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.ResourceManagement.AsyncOperations;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Extensions;
using Mitevel.Patterns;
using Mitevel.Tiles;
using Mitevel.Transposition;

public class DebugTranspositionEditMode : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _editModeWatermarkTm;
    [SerializeField] private TextMeshProUGUI _currentEditModeTm;
    
    private bool _editModeEnabled;
    public bool EditModeEnabled { get { return _editModeEnabled; } }
    
    private GameDataDatabase _gameDataDb;
    private GridFunctions _gridFunctions;
    private TileRaisingManager _tileRaisingManager;
    private TranspositionCursorRaycaster _cursorRaycaster;
    private EntitySpawner _entitySpawner;
    private DeathManager _deathManager;
    private TurnBasedEncounterManager _tbeManager;

    /// <summary>
    /// Load handles kept per TileBrushType name; the prefab dictionaries below are filled by
    /// per-asset callbacks as loading completes.
    /// </summary>
    private Dictionary<string, AsyncOperationHandle<IList<GameObject>>> _loadedTilesHandle;
    private Dictionary<string, GameObject> _tilePrefabs;
    private Dictionary<string, GameObject> _obstaclePrefabs;

    public enum EditModeBrushType { none, tile, obstacle, enemy, destructible }
    private EditModeBrushType _brushType;
    /// <summary>
    /// Null or empty means no object selected; OnClick decides what that does for each brush.
    /// </summary>
    private string _currentBrushObjectId;

    public void Initialize(GridFunctions gridFunctions, EntitySpawner entitySpawner, DeathManager deathManager, TurnBasedEncounterManager tbeManager)
    {
        _gridFunctions = gridFunctions;
        _entitySpawner = entitySpawner;
        _deathManager = deathManager;
        _tbeManager = tbeManager;
    }

    private void Awake()
    {
        _gameDataDb = FindObjectOfType<GameDataDatabase>();
        _tileRaisingManager = FindObjectOfType<TileRaisingManager>();
        _cursorRaycaster = FindObjectOfType<TranspositionCursorRaycaster>();

        InitializeTileAndObstaclePrefabs();
    }

    private void Update()
    {
        if (!_editModeEnabled) return;
        
        var bt = Keyboard.current;
        
        // Ctrl+Q adds decor at the cursor, named by a random key of the tile prefab dictionary,
        // independent of the current brush.
        if (_cursorRaycaster.RaycastedPosition != Position2D.invalid)
        {
            if (bt.leftCtrlKey.isPressed && bt.qKey.wasPressedThisFrame)
                AddObstacleToTile(_cursorRaycaster.RaycastedPosition, _tilePrefabs.GetRandomKey());
        }
    }

    public void OnClick()
    {
        // Clicks off the grid do nothing, whatever the brush.
        if (_cursorRaycaster.RaycastedPosition == Position2D.invalid) return;
        switch (_brushType)
        {
            case EditModeBrushType.none:
                return;
            
            // With no id the tile brush does nothing, because it has no delete action.
            case EditModeBrushType.tile:
                if (!string.IsNullOrEmpty(_currentBrushObjectId))
                    ReplaceTileGraphics(_cursorRaycaster.RaycastedPosition, _currentBrushObjectId);
                break;
            
            case EditModeBrushType.obstacle:
                if (string.IsNullOrEmpty(_currentBrushObjectId))
                    ClearTileObstacles(_cursorRaycaster.RaycastedPosition);
                else AddObstacleToTile(_cursorRaycaster.RaycastedPosition, _currentBrushObjectId);
                break;
            
            case EditModeBrushType.enemy:
                if (string.IsNullOrEmpty(_currentBrushObjectId))
                    KillEntity(_cursorRaycaster.RaycastedPosition);
                else SummonEnemy(_cursorRaycaster.RaycastedPosition, _currentBrushObjectId);
                break;
            
            case EditModeBrushType.destructible:
                if (string.IsNullOrEmpty(_currentBrushObjectId))
                    KillEntity(_cursorRaycaster.RaycastedPosition);
                else SummonDestructible(_cursorRaycaster.RaycastedPosition, _currentBrushObjectId);
                break;
        }
    }
    
    public void ChangeBrushType(EditModeBrushType type)
    {
        _brushType = type;
        // Switching brush clears the selected id, so the obstacle and entity brushes start in
        // delete mode until an id is chosen.
        _currentBrushObjectId = "";
        // The text is only refreshed while edit mode is on; ToggleEditMode refreshes it when the
        // mode changes.
        if (_editModeEnabled) UpdateEditModeText();
    }

    public void ChangeBrushObjectId(string id)
    {
        _currentBrushObjectId = id;
        if (_editModeEnabled) UpdateEditModeText();
    }

    public void ToggleEditMode(bool on)
    {
        _editModeEnabled = on;
        if (on) _editModeWatermarkTm.transform.parent.gameObject.SetActive(true);
        else _editModeWatermarkTm.transform.parent.gameObject.SetActive(false);
        UpdateEditModeText();
    }

    /// <summary>
    /// Keys come from the asynchronous loads started in Awake, so the array may be incomplete until
    /// those loads finish.
    /// </summary>
    public string[] GetTilePrefabNames()
    {
        return _tilePrefabs.Keys.ToArray();
    }

    public string[] GetObstaclePrefabNames()
    {
        return _obstaclePrefabs.Keys.ToArray();
    }

    public void AddObstacleToTile(Position2D pos, string decorName)
    {
        var tile = _gridFunctions.GetTilePublic(pos);
        // Tiles holding a real entity are left unchanged, so an obstacle is never placed under a
        // unit.
        if (tile.HeldEntity.IsReal())
        {
            return;
        }
        // The tile becomes untraversable before pending actions are recomputed, so the
        // recomputation sees the new state.
        tile.SetTraversable(false);
        _tileRaisingManager.UpdatePendingActions();
        
        Singleton<IsometricWorldManager>.Instance.DebugEditModeAddDecor(pos, decorName);
    }

    public void ClearTileObstacles(Position2D pos)
    {
        // Unlike adding, clearing does not check for a held entity and does not update the tile
        // raising manager.
        _gridFunctions.GetTilePublic(pos).SetTraversable(true);
        Singleton<IsometricWorldManager>.Instance.DebugEditModeClearDecor(pos);
    }

    public void ReplaceTileGraphics(Position2D pos, string tileName)
    {
        Singleton<IsometricWorldManager>.Instance.DebugEditModeReplaceTileGO(pos, tileName);
    }
    
    public void SummonEnemy(Position2D pos, string entityId)
    {
        // The target tile must pass the walkability check; otherwise no actor is created.
        if (!_gridFunctions.GetTilePublic(pos).IsWalkable(false, false, true)) return;
        // The new actor is placed at the clicked position and handed to the spawner as a
        // single-entity list.
        TranspositionEntity entity = _gameDataDb.GetActorInstance(entityId);
        entity.SetPosition(pos);
        _entitySpawner.SummonEntities(new List<TranspositionEntity> { entity }, 1, false, false, null, null);
    }

    public void SummonDestructible(Position2D pos, string entityId)
    {
        if (!_gridFunctions.GetTilePublic(pos).IsWalkable(false, false, true)) return;
        // Same flow as SummonEnemy, but the instance comes from GetEntityInstance and the spawner
        // receives 2 instead of 1 as its second argument.
        TranspositionEntity entity = _gameDataDb.GetEntityInstance(entityId);
        entity.SetPosition(pos);
        _entitySpawner.SummonEntities(new List<TranspositionEntity> { entity }, 2, false, false, null, null);
    }

    public void KillEntity(Position2D pos)
    {
        var tile = _gridFunctions.GetTilePublic(pos);
        // Empty tiles (fake id) and the player are never killed by the brush.
        if (tile.HeldEntity == EntityID.fake || tile.HeldEntity == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid()) return;
        var entity = _tbeManager.GetEntity(tile.HeldEntity);
        _deathManager.KillEntity(entity);
    }
    
    private void InitializeTileAndObstaclePrefabs()
    {
        var _tileEnum = typeof(TileBrushType);
        _tilePrefabs = new Dictionary<string, GameObject>();
        _obstaclePrefabs = new Dictionary<string, GameObject>();
        _loadedTilesHandle = new Dictionary<string, AsyncOperationHandle<IList<GameObject>>>();
        foreach (var name in System.Enum.GetNames(_tileEnum))
        {
            // Marker is skipped; every other TileBrushType name serves as the Addressables key for
            // one load.
            if (name == nameof(TileBrushType.Marker)) continue;
            var list = new List<string>() { name };
            _loadedTilesHandle.Add(name, 
                Addressables.LoadAssetsAsync<GameObject>(list, (obj) =>
                {
                    // Assets loaded under Traversable become tile brushes and those under
                    // Untraversable become obstacles. Assets under any other name load but go into
                    // neither dictionary. Dictionary.Add throws if two assets share a name.
                    if (name == nameof(TileBrushType.Traversable))
                        _tilePrefabs.Add(obj.name, obj);
                    else if (name == nameof(TileBrushType.Untraversable))
                        _obstaclePrefabs.Add(obj.name, obj);
                }, Addressables.MergeMode.Union, false));
        }
    }

    /// <summary>
    /// Builds a two-line label for every brush except none. An empty id shows as None for the tile
    /// brush and as a deleting message for the others.
    /// </summary>
    private void UpdateEditModeText()
    {
        var text = "";
        switch (_brushType)
        {
            case EditModeBrushType.none:
                text += "Mode: None";
                break;
            case EditModeBrushType.tile:
                text += "Mode: Replace tile\n" +
                        "Replace with: " + (string.IsNullOrEmpty(_currentBrushObjectId) ? "None" : _currentBrushObjectId);
                break;
            case EditModeBrushType.obstacle:
                text += "Mode: Add/Edit obstacle\n";
                text += string.IsNullOrEmpty(_currentBrushObjectId) ? "Deleting obstacles" : "Adding obstacle: " + _currentBrushObjectId;
                break;
            case EditModeBrushType.enemy:
                text += "Mode: Add enemy\n";
                text += string.IsNullOrEmpty(_currentBrushObjectId) ? "Deleting entities" : "Adding enemy: " + _currentBrushObjectId;
                break;
            case EditModeBrushType.destructible:
                text += "Mode: Add destructible/interactable\n";
                text += string.IsNullOrEmpty(_currentBrushObjectId) ? "Deleting entities" : "Adding destructible: " + _currentBrushObjectId;
                break;
        }
        _currentEditModeTm.text = text;
    }
}
