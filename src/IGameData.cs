/// <summary>
/// Game data with a settable Id and a Clone that returns another IGameData.
/// </summary>
public interface IGameData
{
    string Id { get; set; }
    IGameData Clone();
}
