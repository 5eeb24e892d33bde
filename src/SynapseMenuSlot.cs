/*
 * Wraps one synapse slot's UI around a draggable item, with the slot's type, index and visual
 * parts. The constructor works from the draggable's parent transform: it finds the named Visual
 * children, records the base position and scale, and marks the draggable as a slot item. Synapse
 * and ItemId read through to the draggable's current item. Hover, tab-highlight and drag-highlight
 * methods toggle those cached visuals.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class SynapseMenuSlot
{
    public SynapseItemDraggable synapseItemDraggable;
    public SynapseType slotType;
    public int index;
    public CanvasGroup cg;

    /// <summary>
    /// Null when the slot holds no item.
    /// </summary>
    public Synapse Synapse
    {
        get
        {
            if (synapseItemDraggable.Item != null) {
               return synapseItemDraggable.Item.StoredData;
            } else
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Empty string rather than null when the slot is empty.
    /// </summary>
    public string ItemId
    {
        get
        {
            if (synapseItemDraggable.Item != null) {
               return synapseItemDraggable.Item.ItemId;
            } else
            {
                return "";
            }
        }

    }

    public Tween shakePositionTween;

    private Vector3 _hoverScale;
    private Vector3 _baseScale;

    public RectTransform rt;
    public Vector2 baseAnchoredPos;

    public SkillIconComponent skillIcon;
    public RectTransform skillIconRt;

    public Image forgeAnimationPulseGlow;

    Image _backgroundImage;
    Image _highlightGlow;
    Image _dragGlow;

    Tween _hoverScaleTween;
    /// <summary>
    /// True starts a 0.2 second scale-up unless a hover tween is active; true while one is active
    /// falls through, kills it and snaps back to base scale, as false does.
    /// </summary>
    public void SetProperHoverFeedback(bool state)
    {
        if (state)
        {
            if (!_hoverScaleTween.IsActive())
            {
                _hoverScaleTween = rt.DOScale(_hoverScale, 0.2f);
                return;
            }
        }

        if (_hoverScaleTween.IsActive())
            _hoverScaleTween.Kill(false);

        // Restores base scale instantly, without a tween.
        rt.localScale = _baseScale;
    }

    public void SetBackgroundColor(Color color)
    {
        _backgroundImage.color = color;
    }

    public void ResetAnchoredPos()
    {
        rt.anchoredPosition = baseAnchoredPos;
    }

    public void SetTabHighlight(bool state)
    {
        _highlightGlow.gameObject.SetActive(state);
    }

    /// <summary>
    /// The highlight state is read from the glow object itself; there is no separate flag.
    /// </summary>
    public bool IsTabHighlighted()
    {
        return _highlightGlow.gameObject.activeSelf;
    }

    public void SetDragHighlight(bool state)
    {
        _dragGlow.gameObject.SetActive(state);
    }

    public SynapseMenuSlot(SynapseItemDraggable synapseItemDraggable, SynapseType slotType, int index)
    {
        this.synapseItemDraggable = synapseItemDraggable;
        this.slotType = slotType;
        this.index = index;

        synapseItemDraggable.DisableQualityFeedback();

        // The slot is the draggable's parent, and all later lookups are relative to it.
        rt = synapseItemDraggable.RT.parent.GetComponent<RectTransform>();


        // Children are found by exact names; Transform.Find returns null when a name is missing.
        var visual = rt.Find("Visual");
        _backgroundImage = visual.Find("Background").GetComponent<Image>();
        _highlightGlow = visual.Find("Highlight glow").GetComponent<Image>();
        _dragGlow = visual.Find("Drag glow").GetComponent<Image>();
        forgeAnimationPulseGlow = visual.Find("Forge pulse glow").GetComponent<Image>();

        // Captured once so ResetAnchoredPos can return the slot to its layout position.
        baseAnchoredPos = rt.anchoredPosition;

        cg = rt.GetComponent<CanvasGroup>();

        // Only FORM slots have a skill icon; for other types skillIcon and skillIconRt stay null.
        if (slotType == SynapseType.FORM)
        {
            skillIcon = rt.GetComponentInChildren<SkillIconComponent>();
            skillIconRt = skillIcon.GetComponent<RectTransform>();
        }

        synapseItemDraggable.SetIsSlotDraggable();

        _baseScale = rt.localScale;
        // Hover is 5% larger than base, so a base of (1,1,1) gives (1.05,1.05,1.05).
        _hoverScale = rt.localScale * 1.05f;
    }
}
