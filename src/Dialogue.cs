/*
 * Describes one dialogue as data: an id, fade-in and fade-out durations and the ordered lines,
 * which Newtonsoft.Json builds through the marked constructor and which Clone copies line by line
 * into a new list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

[System.Serializable]
public class Dialogue : IGameData
{
  public string Id { get; set; }
  public float fadeInTime;
  public float fadeOutTime;
  public List<DialogueLine> dialogueLines;

  [JsonConstructor]
  public Dialogue(string Id, float fadeInTime, float fadeOutTime, List<DialogueLine> dialogueLines)
  {
    this.Id = Id;
    this.fadeInTime = fadeInTime;
    this.fadeOutTime = fadeOutTime;
    this.dialogueLines = dialogueLines;
  }

  public Dialogue()
  {
    this.Id = "";
    this.fadeInTime = 0f;
    this.fadeOutTime = 0f;
    this.dialogueLines = new();
  }

  /// <summary>
  /// A null line list clones to an empty list rather than to null.
  /// </summary>
  public IGameData Clone()
  {
    List<DialogueLine> newDialogueLines = new();
    if (dialogueLines != null)
    {
      foreach (DialogueLine line in dialogueLines)
      {
        newDialogueLines.Add(line.Clone());
      }
    }
    return new Dialogue(Id, fadeInTime, fadeOutTime, newDialogueLines);
  }
}
