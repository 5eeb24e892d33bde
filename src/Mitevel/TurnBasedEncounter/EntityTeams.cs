namespace Mitevel.TurnBasedEncounter
{
    /// <summary>
    /// The team numbers that IEntity.Team holds, as PlayerEntityAccessor, MapManager and
    /// EntitySpawner set them: 0 the player's side, 1 the enemies, 2 the entities on neither side
    /// (props, memories).
    /// </summary>
    public static class EntityTeams
    {
        public const int PLAYER = 0;
        public const int ENEMY = 1;
        public const int SELECTABLE_ALLY = 2;
    }
}
