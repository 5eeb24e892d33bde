/*
 * Holds one spoken line: a primary and an optional second speaker, the text, a glitch flag, an
 * unknown-speaker flag and ids for a storytelling event, a sound effect and a voice-over, filled
 * by Newtonsoft.Json through the marked constructor.
 */
using Newtonsoft.Json;

[System.Serializable]
public class DialogueLine
{
  public DialogueSpeaker speaker;
  public DialogueSpeaker secondSpeaker;
  public EnhancedText enhancedText;
  public bool glitched;
  public bool unknownSpeaker;
  public string storytellingEventId;
  public string sfxId;

  public string voiceOverId;

  [JsonConstructor]
  public DialogueLine(DialogueSpeaker speaker, DialogueSpeaker secondSpeaker, EnhancedText enhancedText, bool glitched, bool unknownSpeaker, string storytellingEventId, string sfxId, string voiceOverId)
  {
    this.speaker = speaker;
    this.secondSpeaker = secondSpeaker;
    this.enhancedText = enhancedText;
    this.glitched = glitched;
    this.unknownSpeaker = unknownSpeaker;
    this.storytellingEventId = storytellingEventId;
    this.sfxId = sfxId;
    this.voiceOverId = voiceOverId;
  }

  /// <summary>
  /// The speaker objects are shared by reference with the copy; only the text goes through its own
  /// Clone.
  /// </summary>
  public DialogueLine Clone()
  {
    return new DialogueLine(speaker, secondSpeaker, enhancedText.Clone(), glitched, unknownSpeaker, storytellingEventId, sfxId, voiceOverId);
  }
}
