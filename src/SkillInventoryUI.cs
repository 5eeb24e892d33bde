using System.Collections.Generic;
using UnityEngine;
using Mitevel.Transposition;

/// <summary>
/// The skill menu's inventory: every skill item of the current skill set, to drag into the
/// equipped skill slots.
/// </summary>
public class SkillInventoryUI : InventoryUI<SkillItem, SkillItemDraggable>
{
    private SkillSubMenu _skillMenu;
    private NeuralShapingSubMenu _neuralShapingMenu;

    public void Initialize(IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager)
    {
        InitializeInternal(iconsSo, uiGraphicsSo, audioManager);
        _skillMenu = FindObjectOfType<SkillSubMenu>(true);
        _neuralShapingMenu = FindObjectOfType<NeuralShapingSubMenu>(true);
    }

    protected override IEnumerable<SkillItem> GetItems()
    {
        return _skillMenu.GameState.characterState.skillInventory.ItemList;
    }

    protected override void InitializeDraggable(GameObject draggableObject, SkillItemDraggable draggable)
    {
        draggable.InitializeObject(draggableObject, _skillMenu, _neuralShapingMenu, _iconsSo, _uiGraphicsSo, _audioManager);
        draggable.DraggableBehavior = SkillItemDraggableBehavior.SKILL_MENU;
    }

    /// <summary>
    /// The skill item of the current skill set, or of skillSet when one is given; null when the
    /// set has no item of that id.
    /// </summary>
    public SkillItem GetSkillItem(string itemId, SkillInventoryState skillSet = null)
    {
        SkillInventoryState inventory = skillSet ?? _skillMenu.GameState.characterState.skillInventory;
        return inventory.ItemsPerItemId.TryGetValue(itemId, out SkillItem skillItem) ? skillItem : null;
    }
}
