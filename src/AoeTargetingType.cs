public enum AoeTargetingType
{
    /// <summary>
    /// AoeTargetingTypeEnum.inner
    /// Inner exclusively targets any entities that are on the cast
    /// position, ignoring all tile checking logic
    /// </summary>
    inner,
    /// <summary>
    /// Enum values are stored as integers by default, so adding or reordering members here changes
    /// the values of those that follow.
    /// </summary>
    targeted,
    wave,
    meteor3,
    meteor5,
    meteor7,
    inline,
    tripeInline,
    twinHeaded,
    targetedWave,
    other,
    totem,
    automatonMelee,
    totemDelayed,
    automatonRanged,
    melee,
    random
}
