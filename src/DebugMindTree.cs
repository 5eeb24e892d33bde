/*
 * Debug controls for the mind tree that refund points, add a point, or reset available points to
 * the character's level. Each action changes the current tree state, rewrites the points summary
 * in the debug panel, and mostly also refreshes the tree menu.
 */
using UnityEngine;
public class DebugMindTree : MonoBehaviour
{
    private GameState _gameState;
    private ProgressionTreeMenu _progressionTreeMenu;
    
    private DebugPanel _debugPanel;

    void Awake()
    {
        _gameState = FindObjectOfType<GameState>();
        _progressionTreeMenu = FindObjectOfType<ProgressionTreeMenu>();
    }

    public void UpdateDebugPanelPoints()
    {
        // The panel is looked up lazily on first use rather than in Awake.
        if (_debugPanel == null)
        {
            _debugPanel = FindObjectOfType<DebugPanel>();
        }

        // One unlock entry is left out of the count, so five entries show as 4 allocated; a null
        // list shows 0.
        int allocated = _gameState.characterState.CurrentTreeState.progressionTreeUnlocks == null ? 0 : _gameState.characterState.CurrentTreeState.progressionTreeUnlocks.Count - 1;
        string txt = "Allocated: " + allocated +
                "\nAvailable: " + _gameState.characterState.CurrentTreeState.availablePoints;
        _debugPanel.UpdateMindTreePointsText(txt);
    }

    public void RefundAll()
    {
        _progressionTreeMenu.RefundAllPoints();
        UpdateDebugPanelPoints();
    }

    public void AddPoint()
    {
        _gameState.characterState.AddProgressionPoint();
        UpdateDebugPanelPoints();
        _progressionTreeMenu.DebugUpdatePoints();
    }

    public void ResetToLevel()
    {
        RefundAll();
        // This overwrites whatever the refund returned: a level 10 character ends with 9 available
        // points.
        _gameState.characterState.CurrentTreeState.availablePoints = 
            _gameState.characterState.characterData.LevelData.Level - 1;
        UpdateDebugPanelPoints();
        _progressionTreeMenu.DebugUpdatePoints();
    }
}
