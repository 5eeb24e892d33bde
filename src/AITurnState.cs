/*
 * Tracks one AI's per-turn state: the turn number and a casting goal string, plus an optional
 * target list override and a flag. SetCastingGoal sets the goal, override and flag together, and
 * ResetCastingGoal returns them to an empty string, null and false.
 */
using System.Collections.Generic;
using UnityEngine.Events;
using Mitevel.Transposition;
using static ActorTurnManager;

public class AITurnState
{
    public int Turn { get; private set; }
    public string CurrentCastingGoal { get; private set; }
    public List<TranspositionEntity> TargetListOverride { get; private set; }
    public bool IgnoreMostEntityChecks { get; private set; }


    public void SetTurn(int turn)
    {
        this.Turn = turn;
    }

    /// <summary>
    /// Both optional arguments are overwritten on every call, so leaving them out clears any
    /// override or flag set by an earlier call.
    /// </summary>
    public void SetCastingGoal(string s, List<TranspositionEntity> targetListOverride = null, bool ignoreMostEntityChecks = false)
    {
        this.CurrentCastingGoal = s;
        this.TargetListOverride = targetListOverride;
        this.IgnoreMostEntityChecks = ignoreMostEntityChecks;
    }

    public void ResetCastingGoal()
    {
        this.CurrentCastingGoal = "";
        this.TargetListOverride = null;
        this.IgnoreMostEntityChecks = false;
    }

    /// <summary>
    /// The override starts null and the flag false, which matches the state ResetCastingGoal
    /// produces.
    /// </summary>
    public AITurnState(int turn)
    {
        this.Turn = turn;
        this.CurrentCastingGoal = "";
    }
}
