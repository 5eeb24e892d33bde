/*
 * Handles pointer hover and click on one room exit door. SetDoor must run first to supply the
 * tooltip, cursor, map, highlight and encounter objects; when it marks the door disabled, every
 * method returns at once. Hover shows the exit tooltip, switches to the exit cursor and highlights
 * the door, and leaving reverses these. A click exits the room only while the exit cursor is
 * shown, and asks for confirmation while a memory or chest entity remains.
 */
using System.Linq;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Patterns;
using UnityEngine;

/// <summary>
/// A class that allows controlling exit option visuals,
/// exit highlight and swap exit.
/// </summary>
public class DoorPointerHandler : MonoBehaviour
{
    /// <summary>
    /// Stays invalid until SetDoor runs; tooltip and exit calls are skipped while it is invalid.
    /// </summary>
    private Position2D _doorTilePosition = Position2D.invalid;
    private RoomExitAudioVisualState _roomExitAVS;
    private CursorManager _cursorManager;
    private MapManager _mapManager;
    private EntityAudioVisualState _doorAVS;
    private TurnBasedEncounterManager _turnBasedEncounterManager;
    private bool _disabled;

    public void SetDoor(RoomExitAudioVisualState avs, CursorManager cursorManager, MapManager mapManager, EntityAudioVisualState doorAVS, Position2D doorTilePosition, bool disabled, TurnBasedEncounterManager tbeManager)
    {
        _doorTilePosition = doorTilePosition;
        _roomExitAVS = avs;
        _cursorManager = cursorManager;
        _mapManager = mapManager;
        _doorAVS = doorAVS;
        _disabled = disabled;
        _turnBasedEncounterManager = tbeManager;
    }

    public void DisplayTooltip()
    {
        if (_disabled)
        {
            return;
        }
        
        if (_roomExitAVS != null && _doorTilePosition != Position2D.invalid)
        {
            _roomExitAVS.TryDisplayExitTooltip(_doorTilePosition,true);
            _cursorManager.SwapToCursor(CursorManager.CursorType.ExitRoom, true);
            _doorAVS.SetEntityHighlight(EntityHighlightManager.HighlightType.DoorHover);
        }
    }

    /// <summary>
    /// Reapplies the exit cursor and highlight if the cursor fell back to Default during hover. If
    /// another cursor type took over, the highlight is removed; with the exit cursor already shown,
    /// nothing changes.
    /// </summary>
    public void OnTooltipHover()
    {
        if (_disabled)
        {
            return;
        }
        
        if (_roomExitAVS != null)
        {
            if (_cursorManager.CurrentCursorType == CursorManager.CursorType.Default)
            {
                _cursorManager.SwapToCursor(CursorManager.CursorType.ExitRoom, true);
                if (!_doorAVS.HasActiveHighlight(EntityHighlightManager.HighlightType.DoorHover))
                {
                    _doorAVS.SetEntityHighlight(EntityHighlightManager.HighlightType.DoorHover);
                }
            }
            else if (_cursorManager.CurrentCursorType != CursorManager.CursorType.ExitRoom)
            {
                _doorAVS.DisableEntityHighlight(EntityHighlightManager.HighlightType.DoorHover);
            }
        }
    }

    public void HideTooltip()
    {
        if (_disabled)
        {
            return;
        }
        
        if (_roomExitAVS != null && _doorTilePosition != Position2D.invalid)
        {
            _roomExitAVS.HideExitTooltip(_doorTilePosition,true, true);
            _doorAVS.DisableEntityHighlight(EntityHighlightManager.HighlightType.DoorHover);
        }
        // Resets the cursor only if it is still the exit cursor, so a cursor set elsewhere is
        // kept; this step runs even when no exit tooltip was wired.
        if (_cursorManager.CurrentCursorType == CursorManager.CursorType.ExitRoom)
        {
            _cursorManager.SwapToCursor(CursorManager.CursorType.Default, true);
        }
    }

    public void SwapRoom()
    {
        if (_disabled)
        {
            return;
        }
        // The exit cursor doubles as the hover gate: a click counts only after DisplayTooltip or
        // OnTooltipHover set it, and only while input is at most UNLOCKED.
        if (_doorTilePosition != Position2D.invalid && _cursorManager.CurrentCursorType == CursorManager.CursorType.ExitRoom && GameFlowManager.Instance.InputLockLevel <= InputLockLevel.UNLOCKED)
        {
            var allEntities = _turnBasedEncounterManager.GetAllEntities();
            // A null or empty entity list leaves the room without asking.
            if (!CollectionsUtility.NullOrEmpty(allEntities))
            {
                // Any entity whose tags include memory or chest triggers the popup.
                var memoryInRoom = allEntities.Count(x => x.Tags.HasFlag(Mitevel.Transposition.TranspositionEntity.EntityTags.memory)) > 0;
                var treasureInRoom = allEntities.Count(x => x.Tags.HasFlag(Mitevel.Transposition.TranspositionEntity.EntityTags.chest)) > 0;
                if (memoryInRoom || treasureInRoom)
                {
                    //Display a confirmation popup and dont exit room if exiting cancelled
                    ExitRoomConfirmationPopup.Instance.Display(() => _mapManager.ProcessPlayerRoomExitInput(_doorTilePosition));
                    return;
                }
            }

            _mapManager.ProcessPlayerRoomExitInput(_doorTilePosition);
        }
    }
}
