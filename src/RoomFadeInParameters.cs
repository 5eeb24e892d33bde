using System.Collections.Generic;
using Mitevel.Transposition;

/// <summary>
/// Carries what has to be ready before a room fades in; the constructor stores the lists as given,
/// so callers keep sharing them and any may be null.
/// </summary>
public class RoomFadeInParameters {
    public MapRoom.Exits exitDir;
    // Storytelling events that must be PREPPED before the room is entered.
    public List<InTranspoEvent> preRoomEnterStorytellingEvents;
    // Any entities that the user has never encountered before that need to be preseeded.
    public List<TranspositionEntity> firstTimeEncounterEntities;
    // Transpo events, such as entity morphs, that need to be synced to the player.
    public List<string> notifyEvents;

    // Whether we have any preroom events to play before entering the room
    public bool HasStorytellingEvents =>
        preRoomEnterStorytellingEvents != null && preRoomEnterStorytellingEvents.Count > 0;

    /// <summary>
    /// No list is copied or checked here; HasStorytellingEvents is the only member that guards
    /// against a null list.
    /// </summary>
    public RoomFadeInParameters(MapRoom.Exits exitDir, List<InTranspoEvent> preRoomEnterStorytellingEvents,
        List<TranspositionEntity> firstTimeEncounterEntities, List<string> notifyEvents) {
        this.exitDir = exitDir;
        this.preRoomEnterStorytellingEvents = preRoomEnterStorytellingEvents;
        this.firstTimeEncounterEntities = firstTimeEncounterEntities;
        this.notifyEvents = notifyEvents;
    }
}
