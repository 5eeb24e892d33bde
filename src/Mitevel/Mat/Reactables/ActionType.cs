namespace Mitevel.Mat.Reactables
{
    /// <summary>
    /// Kind of action an interaction triggers; its value is what the interaction hands the action
    /// builder as the reference entity's instants.
    /// </summary>
    public enum ActionType
    {
        SKILL
    }
}
