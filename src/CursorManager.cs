/*
 * Sets the hardware cursor from a texture array indexed by CursorType, skips repeat requests for
 * the current type, and reapplies the cursor when the window gains focus.
 */
using Mitevel.Utility;
using UnityEngine;

public class CursorManager : MonoBehaviour
{
    [SerializeField] private Texture2D[] _cursorTextures;

    private GameState _gameState;
    private CursorType _currentCursorType;
    public CursorType CurrentCursorType => _currentCursorType;

    private void Awake()
    {
        _gameState = FindObjectOfType<GameState>();

        // Confined only in builds with the setting on; the editor always gets None.
        Cursor.lockState = _gameState.settingsState.cursorConstrainedToGameWindow && !Application.isEditor
            ? CursorLockMode.Confined
            : CursorLockMode.None;

        _currentCursorType = CursorType.Default;
        Cursor.SetCursor(_cursorTextures[0], Vector2.zero, CursorMode.Auto);
    }

    public enum CursorType
    {
        Default,
        Move,
        Interact,
        OffenseSkill,
        MixedSkill,
        MoveSlow,
        MoveHaste,
        MoveRoot,
        MoveBleed,
        Resistance,
        MoveDetection,
        ExitRoom,
        MoveHarmful,
        Examine
    }

    public void SwapToCursor(CursorType type, bool overrideTypeCheck = false)
    {
        if (_currentCursorType == type && !overrideTypeCheck)
            return;

        _currentCursorType = type;

        // The enum value is the array index, so textures must be listed in enum order.
        var tex = _cursorTextures[(int)type];
        var hotspot = Vector2.zero;

        switch (type)
        {
            case CursorType.OffenseSkill:
                // Only OffenseSkill is centred, e.g. a 32 by 32 texture gives (16, 16); others use
                // the top-left.
                hotspot = new Vector2(tex.width * 0.5f, tex.height * 0.5f);
                break;
        }

        Cursor.SetCursor(tex, hotspot, CursorMode.Auto);
    }
    /// <summary>
    /// A track focus is required by Unity's CursorLockMode.Confined (and by extension Windows), otherwise
    /// no cursor is visible.
    /// </summary>
    private void OnApplicationFocus()
    {
        // The override is needed because the type is unchanged and the early return would
        // otherwise skip the reset.
        SwapToCursor(_currentCursorType, true);
    }
}
