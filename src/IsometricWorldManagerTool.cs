/*
 * Builds and queries an isometric tile world in the editor. InstantiateIsoMatrix clears the parent
 * and then places one object for each named prefab on each tile, using the list index as a height
 * layer. CoordinatesToIsometricPos maps grid cells to world positions and
 * IsometricPosToCoordinates maps them back. GetDynamicZSorting returns a z that grows with x + y
 * and drops by 3 per layer. All of these share the sizes set in OnEnable and the grid size stored
 * by the last InstantiateIsoMatrix call.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Basics;

[ExecuteInEditMode]
public class IsometricWorldManagerTool : MonoBehaviour
{
    [SerializeField] public GameObject isoTileTemplate;
    public const int TILE_WIDTH = 512;
    public const int TILE_HEIGHT = 256;
    public float halfTileWidth;
    public float halfTileHeight;
    public const int LAYER_OFFSET = 256;
    public const float DEPTH_SORTING_UNIT = 10f;
    public const float LAYER_DEPTH_SORTING_UNIT = 3f;
    public const int PPU = 256;

    public float convertedHalfTileWidth;            //converted values for PPU
    public float convertedHalfTileHeight;
    public float convertedLayerOffset;

    private int gridWidth, gridHeight;

    public List<GameObject>[,] isometricTileMatrix;

    /// <summary>
    /// With these constants, halfTileWidth 256 and halfTileHeight 128 become 1 and 0.5 world units;
    /// LAYER_OFFSET / PPU is integer division, 256 / 256 = 1.
    /// </summary>
    private void OnEnable()
    {
        halfTileWidth = TILE_WIDTH / 2;
        halfTileHeight = TILE_HEIGHT / 2;
        convertedHalfTileWidth = halfTileWidth / PPU;
        convertedHalfTileHeight = halfTileHeight / PPU;
        convertedLayerOffset = LAYER_OFFSET / PPU;

    }

    public void InstantiateIsoMatrix(TileData[,] gridData, Dictionary<string, GameObject> prefabsByName, Transform parent)
    {
        // Every child of parent is destroyed first, and isometricTileMatrix is then replaced, so
        // no earlier entry is reused.
        DestroyIsometricWorld(parent);
        gridWidth = gridData.GetLength(0);
        gridHeight = gridData.GetLength(1);
        isometricTileMatrix = new List<GameObject>[gridWidth, gridHeight];

        for (int x = 0; x < gridWidth; x++)
        {
            for (int y = 0; y < gridHeight; y++)
            {
                var tileData = gridData[x, y];
                if(tileData == null)
                {
                    tileData = new TileData();
                }
                var decorationCount = tileData.prefabNames.Count;
                for (var i = 0; i < decorationCount; i++)
                {
                    GameObject decorationPrefab = null;
                    var prefabName = tileData.prefabNames[i];
                    // Empty names are skipped, so index i still means layer i for the names after
                    // them; an unknown name throws KeyNotFoundException from the dictionary.
                    if (!string.IsNullOrEmpty(prefabName))
                    {
                        WLog.Log(prefabName, WLog.LogLevel.fundamental);
                        decorationPrefab = prefabsByName[prefabName];
                        SetIsometricTile(new Position2D(x, y), i, decorationPrefab, parent);
                    }
                }
            }
        }
    }

    public void SetIsometricTile(Position2D pos, int layer, GameObject prefab, Transform parent)
    {
        if (isometricTileMatrix[pos.x, pos.y] == null)
        {
            isometricTileMatrix[pos.x, pos.y] = new List<GameObject>();
        }

        // An object already on this layer is destroyed before it is replaced or cleared; the
        // matrix must exist and pos must lie inside it.
        if(isometricTileMatrix[pos.x, pos.y].Count > layer && isometricTileMatrix[pos.x, pos.y][layer] != null)
        {
            DestroyImmediate(isometricTileMatrix[pos.x, pos.y][layer]);
        }

        if (prefab != null)
        {
            var decor = InstantiateDecor(prefab, pos.x, pos.y, "_", layer, parent);

            if (isometricTileMatrix[pos.x, pos.y].Count > layer)
            {
                isometricTileMatrix[pos.x, pos.y][layer] = decor;
            }
            else
            {
                // Pads with nulls up to the layer: with Count 1 and layer 3, nulls go in at 1 and
                // 2 and then decor at 3.
                var undefinedLayersCount = isometricTileMatrix[pos.x, pos.y].Count;
                for(int i = undefinedLayersCount; i != layer; i++)
                {
                    isometricTileMatrix[pos.x, pos.y].Add(null);
                }
                isometricTileMatrix[pos.x, pos.y].Add(decor);
            }
        }
        else
        {
            if (isometricTileMatrix[pos.x, pos.y].Count > layer)
            {
                isometricTileMatrix[pos.x, pos.y][layer] = null;
            }
        }
    }

    public void DestroyIsometricWorld(Transform parent)
    {
        // DestroyImmediate removes the child at once, so childCount drops and the loop ends;
        // isometricTileMatrix is left untouched.
        while (parent.childCount > 0)
        {
            DestroyImmediate(parent.GetChild(0).gameObject);
        }

    }

    public GameObject InstantiateDecor(GameObject template, int xCoords, int yCoords, string objectName, int renderingLayer, Transform parent)
    {
        Vector2 roomPos = CoordinatesToIsometricPos(xCoords, yCoords, renderingLayer);
        GameObject newInstance = Instantiate(template, roomPos, Quaternion.Euler(0, 0, 0));
        // The z comes from the instance's own position, and GetDynamicZSorting subtracts the layer
        // offset that CoordinatesToIsometricPos added.
        newInstance.transform.position += new Vector3(0, 0, GetDynamicZSorting(newInstance.transform.position, renderingLayer));
        newInstance.transform.SetParent(parent);
        newInstance.name = objectName;
        // Layer 0 gets sorting order 0 and every higher layer gets 10; the template must carry a
        // SpriteRenderer.
        newInstance.GetComponent<SpriteRenderer>().sortingOrder = renderingLayer == 0 ? 0 : (int)DEPTH_SORTING_UNIT;
        return newInstance;
    }

    public float GetDynamicZSorting(Vector3 position, int layer)
    {
        // Example on a 4x4 grid: tile (2, 1) on layer 0 sits at (1, 1.5), inverts to x 2 and y 1,
        // and yields 16 + 3 × 10 − 0 = 46.
        position -= new Vector3(0, layer * convertedLayerOffset, 0);
        float x, y;
        x = ((position.x / convertedHalfTileWidth) + (position.y / convertedHalfTileHeight)) / 2;
        y = (position.y / convertedHalfTileHeight - position.x / convertedHalfTileWidth) / 2;
        return (gridWidth * gridHeight) + (x + y) * DEPTH_SORTING_UNIT - layer * LAYER_DEPTH_SORTING_UNIT;
    }

    public Vector2 CoordinatesToIsometricPos(float x, float y, int layer)
    {
        Vector2 vec = Vector2.zero;
        // Tile (2, 1) on layer 1 gives x = (2 − 1) × 1 = 1 and y = 3 × 0.5 + 1 = 2.5.
        vec.x = (x - y) * convertedHalfTileWidth;
        vec.y = (x + y) * convertedHalfTileHeight + layer * convertedLayerOffset;
        return vec;
    }

    public Position2D IsometricPosToCoordinates(Vector2 position, int layer)
    {
        // This is the inverse of CoordinatesToIsometricPos for a known layer: (1, 2.5) on layer 1
        // becomes (1, 1.5), then x 2 and y 1, rounded to the nearest cell.
        position -= new Vector2(0, layer * convertedLayerOffset);
        float x, y;
        x = ((position.x / convertedHalfTileWidth) + (position.y / convertedHalfTileHeight)) / 2;
        y = (position.y / convertedHalfTileHeight - position.x / convertedHalfTileWidth) / 2;
        return new Position2D(Mathf.RoundToInt(x), Mathf.RoundToInt(y));
    }
}
