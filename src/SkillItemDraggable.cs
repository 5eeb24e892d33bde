/*
 * A draggable UI element for a skill whose behaviour depends on DraggableBehavior. In FORGE_MENU
 * mode, hovering shows the neural shaping tooltip and highlights the synapse items the skill is
 * made from, and clicking opens the skill for editing. In the other mode it works with the skill
 * sub-menu: hover shows tooltips, dragging can drop onto skill or dismantle slots, and clicking
 * equips or edits. Dragging uses the sub-menu's shared DraggedItemIcon, which follows the cursor,
 * and a 2D point raycast against SnappingLayers decides the drop. InitializeObject must run before
 * AssignNewObject or any event, because it sets the menu references and finds the feedback
 * children.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using Mitevel.Transposition;
using Mitevel.InputManaging;
using Mitevel.Collections;


public class SkillItemDraggable : ItemDraggable<SkillItem>
{
    // Constants
    private const string MASK = "Skill slot";
    private const string DISMANTLE_MASK = "Dismantle slot";
    private const string EDIT_TAG = "Edit";
    private const string IGNORE_RAYCAST_TAG = "Ignore Raycast";

    // Custom properties
    public SkillItemDraggableBehavior DraggableBehavior { get; set; }

    // Private variables
    private GameObject _isEquippedFeedback, _awarenessFeedback, _autoAttackFeedback, _newFeedback, _invalidityFeedback;
    private SkillSubMenu _skillMenu;
    private NeuralShapingSubMenu _neuralShapingMenu;
    private GameObject _hoveredObj;
    private bool _isEquippedDraggable;


	#region Events

    protected override void OnPointerEnter()
    {
        // If the FTUE lock is active, hovering does nothing, so the New flag is not cleared
        // either.
        if(FTUEActionManager.IsFtueActionLocked(new FTUEActionCheckParam("Equipped skill", Item.equippedSlot != -1)))
            return;

        // The first allowed hover marks the item data as seen and hides its badge.
        if(Item.IsNew)
		{
            Item.IsNew = false;
            _newFeedback?.SetActive(false);
        }

        if(DraggableBehavior == SkillItemDraggableBehavior.FORGE_MENU)
        {
            _neuralShapingMenu.DisplaySkillTooltip(this);

            foreach (string id in Item.composingSynapseItemIds)
                _neuralShapingMenu.HighlightCollection(id, true);
        }
        else
        {
            _skillMenu.DisplaySkillTooltip(this);
            _skillMenu.SetSkillDiscRaycast(this);
        }
    }

    protected override void OnPointerExit()
    {
        if(DraggableBehavior == SkillItemDraggableBehavior.FORGE_MENU)
        {
            _neuralShapingMenu.HideSkillTooltip(this);

            foreach (string id in Item.composingSynapseItemIds)
                _neuralShapingMenu.HighlightCollection(id, false);
        }
        else
        {
            _skillMenu.HideSkillTooltip(this, false);
            _skillMenu.HideSkillDraggingFeedback();
        }
    }

    // Drag functions
    protected override void OnBeginDrag()
    {
        if(DraggableBehavior == SkillItemDraggableBehavior.FORGE_MENU)
            return;
        if(FTUEActionManager.IsFtueActionLocked(new FTUEActionCheckParam("Equipped skill", Item.equippedSlot != -1)))
            return;
        
        // An equipped item (equippedSlot other than -1) cannot be dragged until the "Unequipping"
        // progression is completed. The check reads game state through _neuralShapingMenu even in
        // skill menu mode, so that reference must be set.
        if(Item.equippedSlot != -1 && !_neuralShapingMenu.GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping"))
            return;

        // While this flag is set, OnPointerUpInternal returns early, so letting go after a drag
        // does not also count as a click. OnDrop clears the flag.
        _skillMenu.IsDraggingItem = true;

        ToggleOnDragFeedback(true);
        _skillMenu.SetSkillDraggingFeedback(this);
    }
    protected override void OnDrag()
    {
        _skillMenu.DraggedItemIcon.transform.position = InputManager.CursorWorldPosition + DRAG_ICON_OFFSET;

        // A zero direction makes this a point test at the offset icon position.
        RaycastHit2D raycastHit = Physics2D.Raycast(InputManager.CursorWorldPosition + DRAG_ICON_OFFSET, Vector2.zero, Mathf.Infinity, SnappingLayers);
        if(raycastHit.collider != null)
        {
            // Feedback is refreshed only when the cursor enters a different dismantle slot,
            // identified by the parent of its collider. The Edit tag picks which feedback variant
            // is shown.
            if(_hoveredObj != raycastHit.collider.transform.parent.gameObject && LayerMask.LayerToName(raycastHit.collider.gameObject.layer) == DISMANTLE_MASK)
            {
                _skillMenu.SetDismantleSlotHoverFeedback(raycastHit.collider.gameObject.CompareTag(EDIT_TAG));
                _hoveredObj = raycastHit.collider.transform.parent.gameObject;
            }
        }
        else if(_hoveredObj != null)
        {
            // Once the cursor is over no collider, the remembered slot is cleared and the
            // dismantle feedback is hidden.
            _hoveredObj = null;
            _skillMenu.HideDismantleSlotHoverFeedback(false);
        }
    }
    protected override void OnDrop()
    {
        // These guards match OnBeginDrag, so a drop is ignored whenever the drag could not have
        // started.
        if(DraggableBehavior == SkillItemDraggableBehavior.FORGE_MENU)
            return;
        if(FTUEActionManager.IsFtueActionLocked(new FTUEActionCheckParam("Equipped skill", Item.equippedSlot != -1)))
            return;

        if(Item.equippedSlot != -1 && !_neuralShapingMenu.GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping"))
            return;

        _hoveredObj = null;
        _skillMenu.IsDraggingItem = false;
        _skillMenu.HideSkillDraggingFeedback();

        // Unlike OnDrag, this test uses the bare cursor position with no icon offset.
        RaycastHit2D raycastHit = Physics2D.Raycast(InputManager.CursorWorldPosition, Vector2.zero, Mathf.Infinity, SnappingLayers);
        if(raycastHit.collider != null)
        {
            // A dismantle slot dismantles the skill, and the Edit tag is passed on. A skill slot
            // equips the skill through the slot's parent transform. Any other hit layer, or empty
            // space, unequips the skill. A hit on the Ignore Raycast layer leaves the skill
            // unchanged.
            if(LayerMask.LayerToName(raycastHit.collider.gameObject.layer) == DISMANTLE_MASK)
                _skillMenu.DismantleSkill(this, raycastHit.collider.gameObject.CompareTag(EDIT_TAG));
            else if(LayerMask.LayerToName(raycastHit.collider.gameObject.layer) == MASK)
            {
                _skillMenu.FindAndUpdateEquippedSkill(raycastHit.collider.transform.parent, this);
            }
            else if(LayerMask.LayerToName(raycastHit.collider.gameObject.layer) != IGNORE_RAYCAST_TAG)
            {
                _skillMenu.UnequipSkillItem(this);
                _skillMenu.HideSkillTooltip(this, false);
            }
        }
        else
        {
            _skillMenu.UnequipSkillItem(this);
            _skillMenu.HideSkillTooltip(this, false);
        }

        // Runs after every drop that passes the guards, and hides the shared drag icon.
        ToggleOnDragFeedback(false);
    }
    protected override void ToggleOnDragFeedback(bool state)
    {
        Image iconImage = IconComponent.GetMainImage(GenericItem.eItemType.skill);

        // Only one drag icon is shared by all skills, so its active state is what is tracked.
        // Asking for the state it already has does nothing, which also leaves this item's icon
        // colour as it was.
        if(_skillMenu.DraggedItemIcon.gameObject.activeInHierarchy == state)
            return;

        if(state)
        {
            iconImage.color = Color.grey;
            _skillMenu.DraggedItemIcon.sprite = iconImage.sprite;
            _skillMenu.DraggedItemIcon.gameObject.SetActive(true);
            _skillMenu.DraggedItemIcon.transform.position = InputManager.CursorWorldPosition + DRAG_ICON_OFFSET;
        }
        else
        {
            iconImage.color = Color.white;
            _skillMenu.DraggedItemIcon.gameObject.SetActive(false);
        }
    }

    protected override void OnPointerUpInternal(PointerEventData eventData)
    {
        // While a drag is in progress, a pointer release is ignored.
        if(_skillMenu.IsDraggingItem)
            return;

        if(DraggableBehavior == SkillItemDraggableBehavior.FORGE_MENU)
        {
            if(FTUEActionManager.IsFtueActionLocked(new FTUEActionCheckParam("Edit skill from forge", null)))
                return;

            _neuralShapingMenu.EditSkillItem(Item, true, true);

            // The forge notification is sent only for skills that list composing synapse items.
            if(!CollectionsUtility.NullOrEmpty<string>(Item.composingSynapseItemIds))
                _neuralShapingMenu.Notify("Edit skill from forge", Item);
        }
        else
        {
            if(FTUEActionManager.IsFtueActionLocked(new FTUEActionCheckParam("Equipped skill", Item.equippedSlot != -1)))
                return;
            if(Item.equippedSlot != -1 && !_neuralShapingMenu.GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping"))
                return;

            // No click action runs while the drag icon is still showing.
            if(_skillMenu.DraggedItemIcon.gameObject.activeInHierarchy)
                return;

            // A left click equips the skill and a right click opens its edit panel; other buttons
            // do nothing.
            if(eventData.button == PointerEventData.InputButton.Left)
                _skillMenu.InputSkillEquip(this);
            else if(eventData.button == PointerEventData.InputButton.Right)
                _skillMenu.EditSkillDisplayPanel(this);
        }
    }

    #endregion

    #region Public methods

    public void InitializeObject(GameObject gameObject, SkillSubMenu skillMenu, NeuralShapingSubMenu neuralShapingSubMenu, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager)
    {
        InitializeObjectInternal(gameObject, iconsSo, uiGraphicsSo, audioManager);

        DRAG_ICON_OFFSET = new Vector2(0.08f, 0.08f);
        DRAG_COLOR = new Color(1, 1, 1, 0.5f);
        // Ignore Raycast is part of the mask so that hits on it are detected, and OnDrop then
        // leaves the skill alone.
        SnappingLayers = LayerMask.GetMask(MASK, DISMANTLE_MASK, IGNORE_RAYCAST_TAG);

        _skillMenu = skillMenu;

        // Each named child must exist under BaseGameObject; if Find returns null, reading
        // .gameObject throws.
        _isEquippedFeedback = BaseGameObject.transform.Find("Equipped").gameObject;
        _awarenessFeedback = BaseGameObject.transform.Find("Awareness").gameObject;
        _autoAttackFeedback = BaseGameObject.transform.Find("Auto-attack").gameObject;
        _newFeedback = BaseGameObject.transform.Find("New").gameObject;

        _invalidityFeedback = BaseGameObject.transform.Find("Invalidity").gameObject;

        _neuralShapingMenu = neuralShapingSubMenu;

        _isEquippedFeedback.SetActive(false);
    }

    public override void AssignNewObject(SkillItem item)
	{
        AssignNewItemInternal(GenericItem.eItemType.skill, item);

        BaseGameObject.name = item.StoredData.Id + "_" + item.ItemId;
        _skillMenu.UpdateSkillDraggableStatus(this);

        _awarenessFeedback.SetActive(item.StoredData.awarenessCost > 0);
        _autoAttackFeedback.SetActive(item.ItemId == "Auto-attack");
        // The New badge is never shown on equipped-slot draggables. ToggleIsEquippedDraggable
        // therefore has to be called before this method for that rule to take effect.
        _newFeedback.SetActive(item.IsNew && !_isEquippedDraggable);
        
        _invalidityFeedback.SetActive(item.IsInvalid);
    }

    public void ToggleIsEquipped(bool state)
    {
        // Forge draggables have no equipped state, so this does nothing for them.
        if(DraggableBehavior == SkillItemDraggableBehavior.FORGE_MENU)
            return;

        _isEquippedFeedback.SetActive(state);
        IsInSlot = state;

        // Equipping a skill hides its New badge, but unequipping does not bring it back.
        if(state)
            _newFeedback?.SetActive(false);
    }
    public void ToggleIsEquippedDraggable(bool state)
        => _isEquippedDraggable = state;

    public void UpdateIcon() => IconComponent.Display(GenericItem.eItemType.skill, Item, _iconsSo);

    #endregion
}
