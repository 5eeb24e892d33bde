/// <summary>
/// Kinds of progression tree node, including LOCK, which also appears in
/// ProgressionTreeNodeImportance.
/// </summary>
public enum ProgressionTreeNodeType
{
    ATTRIBUTE,
    SKILL_SLOT,
    LOCK,
    PASSIVE_EFFECT,
    TRINKET_SLOT
}
