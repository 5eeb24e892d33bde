/*
 * Holds two inspector lists, sprites and prefab path strings, with no methods of its own.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.UI;

[ExecuteInEditMode]
public class UIImageSceneTransitioner : MonoBehaviour
{
    public List<Sprite> uiSpriteSheetSprites;
    public List<string> prefabPaths;
}
