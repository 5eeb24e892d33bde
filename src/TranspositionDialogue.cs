/*
 * Holds one dialogue as data: an ordered list of text lines and a delay before the first line,
 * identified through IGameData's Id. Clone builds a new dialogue whose list holds fresh copies of
 * each line, so changing the copy's lines leaves this one untouched.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public class TranspositionDialogue : IGameData
{
    public List<TranspositionDialogueText> textLines;
    public float preTextDelay;

    public string Id { get; set; }

    public IGameData Clone()
    {
        var displayTextCopy = new List<TranspositionDialogueText>();
        // A null list clones to an empty list rather than to null.
        if (textLines != null)
        {
            foreach (var text in textLines)
            {
                displayTextCopy.Add(text.Clone());
            }
        }
        return new TranspositionDialogue(Id, displayTextCopy, preTextDelay);
    }
    
    [JsonConstructor]
    public TranspositionDialogue(string Id, List<TranspositionDialogueText> textLines, float preTextDelay)
    {
        this.Id = Id;
        this.textLines = textLines;
        this.preTextDelay = preTextDelay;
    }

    public TranspositionDialogue()
    {
        Id = "";
        textLines = new List<TranspositionDialogueText>();
        preTextDelay = 0f;
    }
}
