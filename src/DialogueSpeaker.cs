/*
 * Speaker reference that cannot change: an id plus a pose index into that speaker's sprites.
 */
using Newtonsoft.Json;

[System.Serializable]
public class DialogueSpeaker
{
  public readonly string Id;
  public readonly int pose;

  [JsonConstructor]
  public DialogueSpeaker(string Id, int pose)
  {
    this.Id = Id;
    this.pose = pose;
  }
}
