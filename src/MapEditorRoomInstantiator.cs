/*
 * Shows map-editor feedback over a room. For each tile position it keeps one wrapper object in
 * _tileFeedback, holding an entity icon sprite and one child sprite per tile effect. Initialize
 * must run first to set the world manager, find the IconsSoSingleton and create the dictionary.
 * UpdateEntityDb must supply the entity database before any tile holding an entity is shown.
 * UpdateAllTileDataFeedback rebuilds everything, while UpdateTileDataFeedback refreshes a single
 * tile and reuses its wrapper.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Transposition;
using Mitevel.Transposition.MapEditor;

public class MapEditorRoomInstantiator : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private GameObject _tileFeedbackWrapperTemplate;
    [SerializeField] private GameObject _tileFeedbackTemplate;
    [SerializeField] private Transform _parent;
    [Header("Parameters")]
    [SerializeField] private Vector2 _entityFeedbackOffset;
    [SerializeField] private int _entityFeedbackSortingOrder;
    [SerializeField] private int _tileEffectFeedbackSortingOrder;

    private IsometricWorldManagerTool _worldManager;
    private IconsSoSingleton _iconsSoSingleton;
    private Database<TranspositionEntityData> _entityDb;

    private Dictionary<Position2D, TileDataFeedback> _tileFeedback;

    public void Initialize(IsometricWorldManagerTool worldManager)
    {
        _worldManager = worldManager;
        _iconsSoSingleton = FindObjectOfType<IconsSoSingleton>();

        _tileFeedback = new Dictionary<Position2D, TileDataFeedback>();
    }

    public void UpdateEntityDb(Database<TranspositionEntityData> entityDb)
    {
        _entityDb = entityDb;
    }

    public void UpdateAllTileDataFeedback(Dictionary<Position2D, MinimalRoomTileData> tileData, Vector2 roomOffset)
    {
        // All wrappers are destroyed first, so positions missing from tileData lose their
        // feedback.
        DeleteAllTileDataFeedback();

        foreach(var position in tileData.Keys)
        {
            UpdateTileDataFeedback(position, tileData[position], roomOffset);
        }
    }

    public void UpdateTileDataFeedback(Position2D position, MinimalRoomTileData tileData, Vector2 roomOffset)
    {
        //Selects existing feedback game object or instantiates a new one if there is none
        TileDataFeedback currentTileDataFeedback;
        if (!_tileFeedback.ContainsKey(position))
        {
            // A new wrapper sits at the tile's layer-1 isometric position shifted by roomOffset;
            // an existing wrapper keeps its first position even if roomOffset later changes.
            GameObject fbWrapper = Instantiate(_tileFeedbackWrapperTemplate,
                                               _worldManager.CoordinatesToIsometricPos(position.x, position.y, 1) + roomOffset,
                                               Quaternion.identity,
                                               _parent);
            _tileFeedback.Add(position, new TileDataFeedback(fbWrapper));
        }
        currentTileDataFeedback = _tileFeedback[position];
        // Clearing destroys the previous effect sprites and empties tileEffectGos before they are
        // rebuilt below.
        currentTileDataFeedback.ClearFeedback();

        //Updates data feedback
        if (tileData.heldEntity != null)
        {
            var entityData = _entityDb.GetData(tileData.heldEntity.entityId);
            // The memory tag is checked first, so a destructible memory entity shows the Memory
            // icon; other entities fall back to the entity's portrait.
            if (entityData.tags.HasFlag(TranspositionEntity.EntityTags.memory))
            {
                currentTileDataFeedback.entitySr.sprite = _iconsSoSingleton.GetEntityTypeIcon("Memory");
            }
            else if (tileData.heldEntity.isDestructible)
            {
                currentTileDataFeedback.entitySr.sprite = _iconsSoSingleton.GetEntityTypeIcon("Destructible");
            }
            else
            {
                currentTileDataFeedback.entitySr.sprite = _iconsSoSingleton.GetEntityPortrait(entityData.graphicsComponent.portraitId);
            }
            currentTileDataFeedback.entitySr.sortingOrder = _entityFeedbackSortingOrder;
            currentTileDataFeedback.entitySr.transform.localPosition = _entityFeedbackOffset;
        }
        else
        {
            currentTileDataFeedback.entitySr.sprite = null;
        }
        
        if (tileData.heldTileEffects != null)
        {
            foreach(var effect in tileData.heldTileEffects)
            {
                // Instantiating with a parent keeps world position zero, so localPosition is reset
                // to put the sprite on the wrapper's origin.
                var col = Instantiate(_tileFeedbackTemplate, Vector3.zero, Quaternion.identity, currentTileDataFeedback.go.transform).GetComponent<SpriteRenderer>();
                col.transform.localPosition = Vector3.zero;
                col.sortingOrder = _tileEffectFeedbackSortingOrder;
                col.sprite = _iconsSoSingleton.GetEffectIcon(effect);
                
                // Only the first object for each effect id is recorded in tileEffectGos.
                if (!currentTileDataFeedback.tileEffectGos.ContainsKey(effect))
                {
                    currentTileDataFeedback.tileEffectGos.Add(effect, col.gameObject);
                }
            }
            // Keys are gathered into a list and removed afterwards because a Dictionary cannot be
            // changed while its Keys are being enumerated.
            var obsoleteEffects = new List<string>();
            foreach(var effect in currentTileDataFeedback.tileEffectGos.Keys)
            {
                if (!tileData.heldTileEffects.Contains(effect))
                {
                    obsoleteEffects.Add(effect);
                }
            }
            foreach(var obsoleteEffect in obsoleteEffects)
            {
                DestroyImmediate(currentTileDataFeedback.tileEffectGos[obsoleteEffect]);
                currentTileDataFeedback.tileEffectGos.Remove(obsoleteEffect);
            }
        }
        else
        {
            // With no effect list, every effect sprite on the tile is destroyed.
            currentTileDataFeedback.ClearTileEffects();
        }
    }

    public void DeleteAllTileDataFeedback()
    {
        // Clear runs after the loop, so the dictionary is not modified while it is being
        // enumerated.
        foreach(var position in _tileFeedback.Keys)
        {
            DestroyImmediate(_tileFeedback[position].go);
        }
        _tileFeedback.Clear();
    }

    /// <summary>
    /// Wraps one feedback wrapper object. The constructor expects a child named "Entity feedback"
    /// with a SpriteRenderer; without one, Find returns null and the GetComponent call throws.
    /// </summary>
    public class TileDataFeedback
    {
        public GameObject go;
        public SpriteRenderer entitySr;
        public Dictionary<string, GameObject> tileEffectGos;

        public TileDataFeedback(GameObject go)
        {
            this.go = go;
            entitySr = go.transform.Find("Entity feedback").GetComponent<SpriteRenderer>();
            tileEffectGos = new Dictionary<string, GameObject>();
        }

        public void ClearFeedback()
        {
            entitySr.sprite = null;
            ClearTileEffects();
        }

        public void ClearTileEffects()
        {
            // A null dictionary is replaced so that the destroy loop can run.
            if (tileEffectGos == null)
            {
                tileEffectGos = new Dictionary<string, GameObject>();
            }

            foreach (var col in tileEffectGos.Values)
            {
                DestroyImmediate(col);
            }
            tileEffectGos.Clear();
        }
    }
}
