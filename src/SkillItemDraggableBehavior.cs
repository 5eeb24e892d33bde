/// <summary>
/// Two draggable behaviours for skill items: SKILL_MENU and FORGE_MENU.
/// </summary>
public enum SkillItemDraggableBehavior
{
    SKILL_MENU,
    FORGE_MENU
}
