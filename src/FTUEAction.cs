/*
 * Describes one FTUE step as serializable data: an ID naming the kind of step, how many matching
 * events are needed to finish it, a running count, and four typed parameters that narrow which
 * event or input counts as a match.
 */
using UnityEngine;

[System.Serializable]
public class FTUEAction
{
    #region ConstraintIds

    /// <summary>
    /// Input constraint IDs, which IsFtueActionLocked compares against FTUEActionCheckParam entries
    /// to decide whether an input is allowed.
    /// </summary>
    public const string MOVE_TO_POSITION = "FTUE Move to position";

    #endregion
    
    #region ClosureIds

    /// <summary>
    /// Closure event IDs; Notify ignores any incoming event id that differs from the current
    /// closure event's ID.
    /// </summary>
    public const string CAST_SPECIFIC_SKILL_ON_POSITION = "FTUE Cast specific skill on position";
    public const string END_TURN = "FTUE End turn";
    public const string INTERACT_WITH_ENTITY = "FTUE Interact with entity";
    public const string HOVER_ENTITY = "FTUE Hover entity";
    public const string EXAMINE_ENTITY = "FTUE Examine entity";
    public const string EXIT_ROOM = "FTUE Exit room";
    public const string MOVE_CAMERA = "FTUE Move camera";

    #endregion
    
    [field:SerializeField]
    public string ID { get; private set; }
    
    /// <summary>
    /// Number of matching events needed; Notify finishes on the first match when this is 1 or less.
    /// </summary>
    [field:SerializeField]
    public int ValidationRequiredCount { get; private set; }
    
    /// <summary>
    /// Runtime progress, not serialized; zeroed here and again by SetCurrentAction.
    /// </summary>
    public int CurrentCount { get; set; }
    
    #region Parameters

    /// <summary>
    /// Which parameter matters depends on ID; Notify and DoesParamMatch pick the one to compare.
    /// </summary>
    [field:SerializeField]
    public string StringParameter { get; private set; }
    [field:SerializeField]
    public int IntParameter { get; private set; }
    [field:SerializeField]
    public bool BoolParameter { get; private set; }
    [field:SerializeField]
    public Vector3 Vector3Parameter { get; private set; }

    #endregion
    
    public FTUEAction(string iD, int validationRequiredCount,
        string stringParameter, int intParameter, bool boolParameter, Vector3 vector3Parameter)
    {
        ID = iD;
        ValidationRequiredCount = validationRequiredCount;
        CurrentCount = 0;

        StringParameter = stringParameter;
        IntParameter = intParameter;
        BoolParameter = boolParameter;
        Vector3Parameter = vector3Parameter;
    }
}
