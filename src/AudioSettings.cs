/// <summary>
/// The game's audio settings class: ProgressionTreeMenu imports it with using static and calls
/// none of its members.
/// </summary>
public static class AudioSettings
{
}
