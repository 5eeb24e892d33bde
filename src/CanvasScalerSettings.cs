/*
 * Sets the CanvasScaler reference height from a three-entry preset table indexed by the HUD
 * scaling setting, keeping the reference width. Initialize reads the index from the supplied game
 * state. The parameterless SetScale reads it again, finding GameState in the scene if none was
 * supplied.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasScaler))]
public class CanvasScalerSettings : MonoBehaviour
{
    private GameState _gameState;

    /// <summary>
    /// Index 0 gives 1080 and index 2 gives 980; an index outside 0–2 throws
    /// IndexOutOfRangeException.
    /// </summary>
    public float[] PRESET_SETTINGS_BY_SCALE = { 1080f, 1030f, 980f };

    public void Initialize(GameState gameState)
    {
        _gameState = gameState;
        var canvasScaler = GetComponent<CanvasScaler>();
        canvasScaler.referenceResolution = new Vector2(canvasScaler.referenceResolution.x, PRESET_SETTINGS_BY_SCALE[_gameState.settingsState.hudScaling]);
    }

    public void SetScale(int scale)
    {
        if (_gameState == null)
        {
            _gameState = FindObjectOfType<GameState>(true);
        }

        var canvasScaler = GetComponent<CanvasScaler>();
        
        canvasScaler.referenceResolution = new Vector2(canvasScaler.referenceResolution.x, PRESET_SETTINGS_BY_SCALE[scale]); ;
    }

    public void SetScale()
    {
        if (_gameState == null)
        {
            _gameState = FindObjectOfType<GameState>(true);
        }

        var canvasScaler = GetComponent<CanvasScaler>();

        canvasScaler.referenceResolution = new Vector2(canvasScaler.referenceResolution.x, PRESET_SETTINGS_BY_SCALE[_gameState.settingsState.hudScaling]); ;

    }
}
