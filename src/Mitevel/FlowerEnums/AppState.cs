namespace Mitevel.FlowerEnums
{
    /// <summary>
    /// The forge's tabs, by the index that "Opened neural shaping submenu" carries (the same index
    /// as ForgeAndSkillMenu.SwitchSubMenu).
    /// </summary>
    public enum AppState
    {
        SYNAPSE_FORGE = 0
    }
}
