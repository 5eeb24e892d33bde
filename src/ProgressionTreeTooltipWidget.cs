/*
 * Fills a progression tree node tooltip with localized text: a title, a description, an ownership
 * line and a type line, and then calls AutoPose. The constructor caches four text fields, found by
 * child name under the given RectTransform, and starts the tooltip toggled off. After that,
 * DisplayTooltipInternal only writes text. LOCK nodes take a separate path that reports seal
 * status instead of ownership and importance.
 */
using TMPro;
using UnityEngine;
using Mitevel.Patterns;

public class ProgressionTreeTooltipWidget : TooltipWidget<ProgressionTreeNode>
{
    private DescriptionParser _descriptionParser;
    private TextMeshProUGUI _titleText;
    private TextMeshProUGUI _descriptionText;
    private TextMeshProUGUI _ownershipStatusText;
    private TextMeshProUGUI _typeText;
    
    protected override void DisplayTooltipInternal(ProgressionTreeNode item)
    { 
        // Localization keys are built by appending the node's data title to a fixed prefix, so the
        // same title selects both the name key and the description key.
        _titleText.text = Singleton<LocUtility>.Instance.GetLocStringText("progressionTreeNodeName_"+item.data.title);
        int nbModifiers = item.data.modifiers.Count;
        // A non-empty localized description wins. When the lookup returns null or empty, the text
        // is built from the node's modifiers instead.
        if(!string.IsNullOrEmpty(Singleton<LocUtility>.Instance.GetLocStringText("progressionTreeNodeDesc_"+item.data.title)))
        {
            _descriptionText.text = Singleton<LocUtility>.Instance.GetLocStringText("progressionTreeNodeDesc_"+item.data.title);
        }
        else
        {
            string desc = "";
            // Modifiers are joined by newlines with no trailing one, so three modifiers give text,
            // newline, text, newline, text. A node with no modifiers gets an empty description.
            for (int i = 0; i < nbModifiers; i++)
            {
                var passiveModifier = item.data.modifiers[i];
                desc += _descriptionParser.ParsePassiveModifier(passiveModifier);
                if (i < nbModifiers - 1)
                {
                    desc += "\n";
                }
            }

            _descriptionText.text = desc;
        }

        if (item.data.type != ProgressionTreeNodeType.LOCK)
        {
            string ownership = "";
            // A node state not listed here leaves ownership empty, and that empty string still
            // goes into the ownership field and the type template below.
            switch (item.nodeState)
            {
                case ProgressionTreeMenu.NodeState.AVAILABLE:
                    ownership = Singleton<LocUtility>.Instance.GetLocStringText("mindTreeOwnership_Available");
                    break;

                case ProgressionTreeMenu.NodeState.LOCKED:
                    ownership = Singleton<LocUtility>.Instance.GetLocStringText("mindTreeOwnership_locked");
                    break;

                case ProgressionTreeMenu.NodeState.UNLOCKED:
                    ownership = Singleton<LocUtility>.Instance.GetLocStringText("mindTreeOwnership_Learned");
                    break;
            }

            this._ownershipStatusText.text = ownership;

            string importance = "";
            // An importance value not listed here leaves the {importance} placeholder replaced by
            // an empty string.
            switch (item.data.importance)
            {
                case ProgressionTreeNodeImportance.TRANSITION:
                    importance = Singleton<LocUtility>.Instance.GetLocStringText("mindTreeDataImportance_fleeting");
                    break;

                case ProgressionTreeNodeImportance.MINOR:
                    importance = Singleton<LocUtility>.Instance.GetLocStringText("mindTreeDataImportance_minor");
                    break;

                case ProgressionTreeNodeImportance.MAJOR:
                    importance = Singleton<LocUtility>.Instance.GetLocStringText("mindTreeDataImportance_inspirational");
                    break;

                case ProgressionTreeNodeImportance.KEY:
                    importance = Singleton<LocUtility>.Instance.GetLocStringText("mindTreeDataImportance_epiphanic");
                    break;
            }

            // The type line is a localized template whose {ownership} and {importance}
            // placeholders are replaced with the strings picked above.
            _typeText.text = Singleton<LocUtility>.Instance.GetLocStringText("mindTreeLockStatus").Replace("{ownership}", ownership).Replace("{importance}", importance);
        }
        else
        {
            // For LOCK nodes, AVAILABLE and LOCKED both read as locked. Only UNLOCKED gives the
            // unlocked text, and any other state gives an empty string. The same value fills both
            // the ownership field and the seal template.
            string sealStatus = item.nodeState switch
            {
                ProgressionTreeMenu.NodeState.AVAILABLE => Singleton<LocUtility>.Instance.GetLocStringText("mindTreeOwnership_locked"),
                ProgressionTreeMenu.NodeState.LOCKED => Singleton<LocUtility>.Instance.GetLocStringText("mindTreeOwnership_locked"),
                ProgressionTreeMenu.NodeState.UNLOCKED => Singleton<LocUtility>.Instance.GetLocStringText("mindTreeOwnership_Unlocked"),
                _ => ""
            };
            _ownershipStatusText.text = sealStatus;
            _typeText.text = Singleton<LocUtility>.Instance.GetLocStringText("mindTreeSealStatus").Replace("{ownership}", sealStatus);

        }
        
        AutoPose();
        
    }

    public ProgressionTreeTooltipWidget(RectTransform rectTransform, DescriptionParser descriptionParser, Vector2 hBounds, Vector2 vBounds) : base(rectTransform, hBounds, vBounds)
    {
        _descriptionParser = descriptionParser;
        // Each Find looks up a child by name; if a child is missing, GetComponent is called on
        // null and throws before the field is set.
        _titleText = rectTransform.Find("Title").GetComponent<TextMeshProUGUI>();
        _descriptionText = rectTransform.Find("Description").GetComponent<TextMeshProUGUI>();
        _typeText = rectTransform.Find("Type").GetComponent<TextMeshProUGUI>();
        _ownershipStatusText = rectTransform.Find("Ownership").GetComponent<TextMeshProUGUI>();

        ToggleTooltip(false);
    }
}
