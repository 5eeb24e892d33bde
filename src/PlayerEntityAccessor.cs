/*
 * Keeps the player's actor and its entity ID on one shared instance; SetPlayerEntity must run
 * before GetAddedMaxInstability, which reads the stored actor.
 */
using Mitevel.Patterns;
using Mitevel.Transposition;

public class PlayerEntityAccessor : Singleton<PlayerEntityAccessor>
{
    private EntityID _playerId;
    private TranspositionActor _playerEntity;
    public bool isPlayerResurrecting;

    protected PlayerEntityAccessor()
    {
    }

    public void SetPlayerEntity(TranspositionActor playerEntity)
    {
        _playerEntity = playerEntity;
        _playerEntity.SetTeam(0);
        // The ID is taken from the actor itself, so both fields describe the same entity.
        SetPlayerId(playerEntity.EID);
    }

    private void SetPlayerId(EntityID playerId)
    {
        _playerId = playerId;
    }

    public EntityID GetPlayerEid()
    {
        return _playerId;
    }

    public TranspositionActor GetPlayerEntity()
    {
        return _playerEntity;
    }

    /// <summary>
    /// A missing attribute yields 0.
    /// </summary>
    public int GetAddedMaxInstability() =>
        (int)(_playerEntity.TryGetAttribute("Added max instability")?.CurrentValue ?? 0L);
}
