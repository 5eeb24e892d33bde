/// <summary>
/// Room exit states; INVALID is zero and therefore what default yields.
/// </summary>
public enum PlayerRoomExitState
{
    INVALID,
    UNREACHABLE_DEPTH,
    MAX_INSTABILITY,
    VALID
}
