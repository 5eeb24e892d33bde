/// <summary>
/// Importance levels of progression tree nodes, numbered from TRANSITION at 0 to MASTER at 5.
/// </summary>
public enum ProgressionTreeNodeImportance
{
    TRANSITION,
    MINOR,
    MAJOR,
    KEY,
    LOCK,
    MASTER
}
