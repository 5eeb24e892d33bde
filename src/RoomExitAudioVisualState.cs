/*
 * Drives the on-screen feedback for leaving a room: door animations and effects, arrow icons and
 * tile effects on exit tiles, and tooltips about the room behind an exit. SetExitTileRooms fills a
 * cache from each exit tile of the current room to its destination room. The tooltip methods only
 * act on tiles in that cache, so it must run before any tooltip can appear. ToggleDoors gives each
 * door's pointer handler a reference back to this object. DisplayExitTilesFeedback records icons
 * and a tile-effect id, which ReleaseExitTileFeedback returns to their managers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel;
using Mitevel.Audio;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class RoomExitAudioVisualState
{
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private UIManager _uiManager;
    private MapManager _mapManager;
    private TurnBasedEncounterManager _tbeManager;
    private AnimationManager _animationManager;
    private TileVisualEffectManager _tileVfxManager;
    private TranspositionIconDisplayManager _iconManager;
    private CursorManager _cursorManager;
    private AudioVisualEventOrchestrator _audioVisualEventOrchestrator;
    private TranspositionObjectivesManager _objectivesManager;
    private GameState _gameState;
    private GameDataDatabase _gameDataDatabase;

    /// <summary>
    /// Positions whose tooltip is shown, or hidden but still listed by HideExitTooltip with
    /// removeFromList false; while a position is listed, TryDisplayExitTooltip will not show it
    /// again.
    /// </summary>
    private List<Position2D> _displayedRoomExitAffixTooltips = new List<Position2D>();
    /// <summary>
    /// Maps every exit tile of the current room to the room it leads to; rebuilt from scratch by
    /// SetExitTileRooms.
    /// </summary>
    private Dictionary<Position2D, MapRoom> _cachedExitTiles;
    /// <summary>
    /// The one tooltip opened through a door's pointer handler; HideExitTooltipsExceptPos keeps it
    /// open, and Position2D.invalid means there is none.
    /// </summary>
    private Position2D _doorPointerHandledExitAffixTooltips = Position2D.invalid;

    /// <summary>
    /// One slot per door direction, in the same index order as MapManager.DoorEntities; a slot
    /// stays null when that door entity is null.
    /// </summary>
    private List<DoorVFX> _displayedDoorVFX;
    /// <summary>
    /// Handle from DisplayTileEffects; -1 means no exit-tile effect is currently held.
    /// </summary>
    private int _tileVfxId_exitTilesTileVfx = -1;
    private List<TranspoIcon> _iconObj_exitTilesArrowIcons;

    public RoomExitAudioVisualState(
        UIManager uiManager,
        MapManager mapManager,
        TurnBasedEncounterManager tbeManager,
        AnimationManager animationManager,
        UIGraphicsScriptableObject uiGraphicsSo,
        TileVisualEffectManager tileVfxManager,
        TranspositionIconDisplayManager iconManager,
        CursorManager cursorManager,
        AudioVisualEventOrchestrator audioVisualEventOrchestrator,
        TranspositionObjectivesManager objectivesManager,
        GameState gameState,
        GameDataDatabase gameDataDb
    )
    {
        _uiGraphicsSo = uiGraphicsSo;
        _uiManager = uiManager;
        _mapManager = mapManager;
        _tbeManager = tbeManager;
        _animationManager = animationManager;
        _tileVfxManager = tileVfxManager;
        _iconManager = iconManager;
        _cursorManager = cursorManager;
        _audioVisualEventOrchestrator = audioVisualEventOrchestrator;
        _objectivesManager = objectivesManager;
        _gameState = gameState;
        _gameDataDatabase = gameDataDb;

        _cachedExitTiles = new Dictionary<Position2D, MapRoom>();

        _displayedRoomExitAffixTooltips = new List<Position2D>();

        _iconObj_exitTilesArrowIcons = new List<TranspoIcon>();
    }

    /// <summary>
    /// Shows the destination-room details for an exit tile, once per position; pass
    /// useDoorPointerHandler when a door's pointer handler asks, so the tooltip survives
    /// HideExitTooltipsExceptPos.
    /// </summary>
    public void TryDisplayExitTooltip(Position2D pos, bool useDoorPointerHandler = false)
    {
        // Tiles that are not exits of the current room are ignored, and an already listed position
        // is not toggled twice.
        if (!_cachedExitTiles.ContainsKey(pos) || _displayedRoomExitAffixTooltips.Contains(pos))
        {
            return;
        }

        _uiManager.RoomExitTooltipWidget.ToggleDetails(_cachedExitTiles[pos], true);
        _displayedRoomExitAffixTooltips.Add(pos);
        if (useDoorPointerHandler)
        {
            _doorPointerHandledExitAffixTooltips = pos;
        }
    }

    /// <summary>
    /// Resets both tracking fields as well as the widget, so every later TryDisplayExitTooltip call
    /// starts from an empty list.
    /// </summary>
    public void HideAllExitTooltips()
    {
        _doorPointerHandledExitAffixTooltips = Position2D.invalid;
        _displayedRoomExitAffixTooltips.Clear();
        _uiManager.RoomExitTooltipWidget.DisableAll();
    }

    /// <summary>
    /// Closes every listed tooltip other than pos and the door-handled one; when checkCursorState
    /// is set and the cursor currently shows the exit-room type, nothing is closed.
    /// </summary>
    public void HideExitTooltipsExceptPos(Position2D pos, bool checkCursorState = false)
    {
        if (checkCursorState && _cursorManager.CurrentCursorType == CursorManager.CursorType.ExitRoom)
        {
            return;
        }

        for (int i = 0; i < _displayedRoomExitAffixTooltips.Count; ++i)
        {
            if (_displayedRoomExitAffixTooltips[i] != pos
                && _displayedRoomExitAffixTooltips[i] != _doorPointerHandledExitAffixTooltips)
            {
                HideExitTooltip(_displayedRoomExitAffixTooltips[i], true);
                // HideExitTooltip removed element i, shifting the rest down by one, so the same
                // index is checked again. For example, with [A, B, C] and pos B, A is removed, i
                // returns to 0, and B then C are checked.
                --i;
            }
        }
    }

    /// <summary>
    /// Does nothing for positions not in the displayed list; otherwise turns the widget's details
    /// for that destination room off.
    /// </summary>
    public void HideExitTooltip(Position2D pos, bool removeFromList, bool useDoorPointerHandler = false)
    {
        if (!_displayedRoomExitAffixTooltips.Contains(pos))
        {
            return;
        }

        _uiManager.RoomExitTooltipWidget.ToggleDetails(_cachedExitTiles[pos], false);
        // With removeFromList false the position stays listed, so it counts as displayed and
        // TryDisplayExitTooltip will not reopen it until the list is cleared.
        if (removeFromList)
        {
            _displayedRoomExitAffixTooltips.Remove(pos);
        }
        if (useDoorPointerHandler)
        {
            _doorPointerHandledExitAffixTooltips = Position2D.invalid;
        }
    }

    /// <summary>
    /// Only directions whose flag is set in RoomExits are read, and every exit tile on one side
    /// maps to that side's single destination room.
    /// </summary>
    public void SetExitTileRooms(MapRoom currentRoom)
    {
        _cachedExitTiles.Clear();

        if ((currentRoom.RoomExits & MapRoom.Exits.RIGHT_EXIT) != 0)
        {
            MapRoom toRoom = _mapManager.GetRoom(currentRoom.OutgoingExits[MapRoom.Exits.RIGHT_EXIT]);
            foreach (Position2D pos in currentRoom.RightExits)
            {
                // Dictionary.Add throws if a tile appears under two directions, because the cache
                // was cleared above and keys must be unique.
                _cachedExitTiles.Add(pos, toRoom);
            }
        }
        if ((currentRoom.RoomExits & MapRoom.Exits.TOP_EXIT) != 0)
        {
            MapRoom toRoom = _mapManager.GetRoom(currentRoom.OutgoingExits[MapRoom.Exits.TOP_EXIT]);
            foreach (Position2D pos in currentRoom.TopExits)
            {
                _cachedExitTiles.Add(pos, toRoom);
            }
        }
        if ((currentRoom.RoomExits & MapRoom.Exits.LEFT_EXIT) != 0)
        {
            MapRoom toRoom = _mapManager.GetRoom(currentRoom.OutgoingExits[MapRoom.Exits.LEFT_EXIT]);
            foreach (Position2D pos in currentRoom.LeftExits)
            {
                _cachedExitTiles.Add(pos, toRoom);
            }
        }
        if ((currentRoom.RoomExits & MapRoom.Exits.BOT_EXIT) != 0)
        {
            MapRoom toRoom = _mapManager.GetRoom(currentRoom.OutgoingExits[MapRoom.Exits.BOT_EXIT]);
            foreach (Position2D pos in currentRoom.BotExits)
            {
                _cachedExitTiles.Add(pos, toRoom);
            }
        }
    }

    /// <summary>
    /// Index 0 is the right door, 1 top, 2 left and 3 bottom; a door is opened only when out of
    /// combat and its exit is not in DisabledExits, otherwise it plays the inactive animation.
    /// </summary>
    public void ToggleDoors()
    {
        // Recreated on every call, so the four slots always match the door entities of the room
        // being toggled.
        _displayedDoorVFX = new List<DoorVFX>(4) { null, null, null, null };

        for (int i = 0; i < 4; ++i)
        {
            TranspositionEntity doorEntity = _mapManager.DoorEntities[i];
            bool disabled = false;
            switch (i)
            {
                case (0):
                    if ((_mapManager.GetCurrentRoom().DisabledExits & MapRoom.Exits.RIGHT_EXIT) != 0)
                    {
                        disabled = true;
                    }
                    break;
                case (1):
                    if ((_mapManager.GetCurrentRoom().DisabledExits & MapRoom.Exits.TOP_EXIT) != 0)
                    {
                        disabled = true;
                    }
                    break;
                case (2):
                    if ((_mapManager.GetCurrentRoom().DisabledExits & MapRoom.Exits.LEFT_EXIT) != 0)
                    {
                        disabled = true;
                    }
                    break;
                case (3):
                    if ((_mapManager.GetCurrentRoom().DisabledExits & MapRoom.Exits.BOT_EXIT) != 0)
                    {
                        disabled = true;
                    }
                    break;
            }
            if (doorEntity != null)
            {
                // Includes inactive children, so the effect is found even when its object is
                // switched off.
                _displayedDoorVFX[i] = Singleton<IsometricWorldManager>.Instance.GetEntityTransform(doorEntity.EID).GetTransform().GetComponentInChildren<DoorVFX>(true);

                // Send door info to the door's pointer handler
                DoorPointerHandler doorPosHandler = Singleton<IsometricWorldManager>.Instance.GetEntityTransform(doorEntity.EID).GetTransform().GetComponentInChildren<DoorPointerHandler>(true);
                if (doorPosHandler != null)
                {
                    List<Position2D> doorExitPositions = _mapManager.GetCurrentRoom().GetExitTiles(MapRoom.IndexToExitType(i));
                    EntityAudioVisualState doorStateScript = _audioVisualEventOrchestrator.GetEntityAVStatePublic(doorEntity.EID);
                    // The pointer handler receives only the first exit tile of its side, or
                    // Position2D.invalid when that side has no exit tiles.
                    if (doorExitPositions != null && doorExitPositions.Count > 0)
                    {
                        doorPosHandler.SetDoor(this,
                                               _cursorManager,
                                               _mapManager,
                                               doorStateScript,
                                               doorExitPositions[0],
                                               disabled,
                                               _tbeManager
                        );
                    }
                    else
                    {
                        doorPosHandler.SetDoor(this,
                                               _cursorManager,
                                               _mapManager,
                                               doorStateScript,
                                               Position2D.invalid,
                                               disabled,
                                               _tbeManager
                        );
                    }
                }

                ToggleDoor(i, doorEntity, _tbeManager.IsOutOfCombat && !disabled, MapRoom.IndexToExitType(i));
            }
        }
    }

    /// <summary>
    /// Plays the open or inactive animation without queueing and passes both room depths to the
    /// door effect; relies on ToggleDoors having filled the effect slot for this index.
    /// </summary>
    private void ToggleDoor(int index, TranspositionEntity doorEntity, bool state, MapRoom.Exits exitDir)
    {
        MapRoom toRoom = _mapManager.GetRoom(_mapManager.GetCurrentRoom().OutgoingExits[exitDir]);
        string toggle = state ? AnimationManager.DOOR_OPEN : AnimationManager.DOOR_INACTIVE;
        _animationManager.PlayAnimation(doorEntity.EID, toggle, true, queue: false);
        // Odd indices are the top and bottom doors, which get their entity axis switched.
        if (index % 2 != 0)
        {
            _animationManager.SetEntityAxis(doorEntity.EID, true);
        }
        _displayedDoorVFX[index].ToggleVFX(state, index, toRoom.RoomDepth, _mapManager.GetCurrentRoom().RoomDepth, _uiGraphicsSo, _gameState);
    }

    /// <summary>
    /// For each active exit tile, adds an arrow icon and exit-tile effect only when the destination
    /// is reachable, but always shows the destination tooltip.
    /// </summary>
    public void DisplayExitTilesFeedback(MapRoom room)
    {
        var exits = room.GetActiveExitTiles(false);
        var tilesToDisplayFeedbackOn = new List<Position2D>();
        foreach (Position2D pos in exits)
        {
            if (room.RightExits.Contains(pos))
            {
                MapRoom toRoom = _mapManager.GetRoom(room.OutgoingExits[MapRoom.Exits.RIGHT_EXIT]);
                // The unlocked depth defaults to 3 when there is no progression state. With
                // unlocked depth 2 and a destination of depth 3, the tile gets no icon or effect
                // but still gets a tooltip.
                if (((_gameState.progressionState?.unlockedTranspositionDepth) ?? 3) >= toRoom.RoomDepth)
                {
                    _iconObj_exitTilesArrowIcons.Add(_iconManager.DisplayIcon(pos, TranspositionIconDisplayManager.TranspoIconType.exit_right));
                    tilesToDisplayFeedbackOn.Add(pos);
                }
                // Each tooltip is anchored one tile beyond the exit in its direction: right uses
                // x+1, top y+1, left x-1 and bottom y-1.
                _uiManager.RoomExitTooltipWidget.DisplayTooltipOverride(room, toRoom, _objectivesManager, _gameState, _gameDataDatabase, Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(pos.x + 1, pos.y));
            }
            else if (room.TopExits.Contains(pos))
            {
                MapRoom toRoom = _mapManager.GetRoom(room.OutgoingExits[MapRoom.Exits.TOP_EXIT]);
                if (((_gameState.progressionState?.unlockedTranspositionDepth) ?? 3) >= toRoom.RoomDepth)
                {
                    _iconObj_exitTilesArrowIcons.Add(_iconManager.DisplayIcon(pos, TranspositionIconDisplayManager.TranspoIconType.exit_top));
                    tilesToDisplayFeedbackOn.Add(pos);
                }
                // The top and bottom sides pass reverseDoor, unlike right and left.
                _uiManager.RoomExitTooltipWidget.DisplayTooltipOverride(room, toRoom, _objectivesManager, _gameState, _gameDataDatabase, Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(pos.x, pos.y + 1), reverseDoor: true);
            }
            else if (room.LeftExits.Contains(pos))
            {
                MapRoom toRoom = _mapManager.GetRoom(room.OutgoingExits[MapRoom.Exits.LEFT_EXIT]);
                if (((_gameState.progressionState?.unlockedTranspositionDepth) ?? 3) >= toRoom.RoomDepth)
                {
                    _iconObj_exitTilesArrowIcons.Add(_iconManager.DisplayIcon(pos, TranspositionIconDisplayManager.TranspoIconType.exit_left));
                    tilesToDisplayFeedbackOn.Add(pos);
                }
                _uiManager.RoomExitTooltipWidget.DisplayTooltipOverride(room, toRoom, _objectivesManager, _gameState, _gameDataDatabase, Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(pos.x - 1, pos.y));
            }
            else if (room.BotExits.Contains(pos))
            {
                MapRoom toRoom = _mapManager.GetRoom(room.OutgoingExits[MapRoom.Exits.BOT_EXIT]);
                if (((_gameState.progressionState?.unlockedTranspositionDepth) ?? 3) >= toRoom.RoomDepth)
                {
                    _iconObj_exitTilesArrowIcons.Add(_iconManager.DisplayIcon(pos, TranspositionIconDisplayManager.TranspoIconType.exit_bot));
                    tilesToDisplayFeedbackOn.Add(pos);
                }
                _uiManager.RoomExitTooltipWidget.DisplayTooltipOverride(room, toRoom, _objectivesManager, _gameState, _gameDataDatabase, Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(pos.x, pos.y - 1), reverseDoor: true);
            }
        }

        // The single handle covers all reachable tiles at once; an empty list is still passed when
        // none qualify.
        _tileVfxId_exitTilesTileVfx = _tileVfxManager.DisplayTileEffects(tilesToDisplayFeedbackOn, TileVisualEffectManager.TileEffectType.EXIT_TILE);
    }

    /// <summary>
    /// Returns the tile effect and every arrow icon, then resets the handle to -1 and empties the
    /// list, so a second call does nothing.
    /// </summary>
    public void ReleaseExitTileFeedback()
    {
        if (_tileVfxId_exitTilesTileVfx >= 0)
        {
            _tileVfxManager.ReleaseTileEffects(_tileVfxId_exitTilesTileVfx);
            _tileVfxId_exitTilesTileVfx = -1;
        }

        foreach (TranspoIcon icon in _iconObj_exitTilesArrowIcons)
        {
            _iconManager.ReleaseObject(icon);
        }
        _iconObj_exitTilesArrowIcons.Clear();
    }
}
