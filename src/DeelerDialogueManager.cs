/*
 * Picks a random localized line for a given shop event (opening, buying or selling) and plays it
 * through a text animator, allowing one line at a time. Starting a line sets an in-progress flag.
 * A listener on the animator's onTextShowed event, registered in the constructor, clears that flag
 * again. While the flag is set, further triggers are ignored, and each trigger otherwise fires
 * only by chance against _dialogueProbability.
 */
using Febucci.UI;
using Febucci.UI.Core;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Patterns;

public class DeelerDialogueManager
{
    public enum DeelerTextType
    {
        onOpen,
        onBuy,
        onSell
    }

    private TextAnimatorPlayer _deelerTextAnimator;
    private float _dialogueProbability;
    private bool _isDialogueInProgress;

    private Dictionary<DeelerTextType, List<string>> _dialogueLines = new()
    {
        {DeelerTextType.onOpen,
            new List<string>
            {
                "deelerDialogueOnOpen_01",
                "deelerDialogueOnOpen_02",
                "deelerDialogueOnOpen_03",
                "deelerDialogueOnOpen_04"
            }
        },
        {DeelerTextType.onBuy,
            new List<string>
            {
                "deelerDialogueOnBuy_01",
                "deelerDialogueOnBuy_02",
                "deelerDialogueOnBuy_03"
            }
        },
        {DeelerTextType.onSell,
            new List<string>
            {
                "deelerDialogueOnSell_01",
                "deelerDialogueOnSell_02",
                "deelerDialogueOnSell_03"
            }
        }
    };

    public void TriggerDealerDialogue(DeelerTextType type)
    {
        // Random.value lies in [0, 1], so with a probability of 0.5 about half of the calls return
        // here without showing anything.
        if (_isDialogueInProgress || Random.value > _dialogueProbability) { return; }

        _isDialogueInProgress = true;

        var dialogueList = _dialogueLines[type];
        // The integer Random.Range excludes its upper bound, so for onOpen's four ids the index is
        // 0 to 3.
        var lineId = dialogueList[Random.Range(0, dialogueList.Count)];
        // The list holds localization keys, which are resolved to display text before the animator
        // shows them.
        _deelerTextAnimator.ShowText(LocUtility.Instance.GetLocStringText(lineId));
    }

    private void DialogueOver()
    {
        _isDialogueInProgress = false;
    }

    public DeelerDialogueManager(TextAnimatorPlayer deelerTextAnimator)
    {
        _deelerTextAnimator = deelerTextAnimator;
        // Without this listener the flag would never reset, and after the first line every later
        // trigger would be ignored.
        _deelerTextAnimator.onTextShowed.AddListener(DialogueOver);

        _dialogueProbability = 0.5f;
    }
}
