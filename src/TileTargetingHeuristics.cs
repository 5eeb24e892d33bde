/*
 * Holds tile-choice requirements as plain fields. Three enums pick line-of-sight,
 * relative-distance and special-override modes, two Position2D fields are named as distance
 * ranges, and booleans switch further requirements on. An optional position list and a tile-effect
 * id complete the set. The parameterless constructor leaves every mode at None, both ranges at
 * zero, the booleans false, the list null and the effect id empty; Clone copies the list into a
 * new one.
 */
using System;
using System.Collections.Generic;
using Mitevel.Basics;

[Serializable]
public class TileTargetingHeuristics
{
    /// <summary>
    /// Each of the three enums has None as its first member (value 0), which is also what the
    /// parameterless constructor assigns.
    /// </summary>
    public enum LoSRequirement
    {
        None,
        LoS,
        Unblocked
    }

    public enum RelativeDistanceToTarget
    {
        None,
        Closer,
        Further
    }

    public enum SpecialTargetOverride
    {
        None,
        ClosestToRoomCenter,
        PositionList
    }

    public SpecialTargetOverride specialTargetOverride;
    public RelativeDistanceToTarget reqRelativeDistanceToTarget;
    public Position2D reqDistanceRangeFromCurrentPos;
    public Position2D reqDistanceRangeToAiTarget;
    public LoSRequirement reqLoSFromCurrentPos;
    public LoSRequirement reqLosToAiTarget;
    public bool requiresWalkable;
    public bool requiresPathToAiTarget;
    public bool avoidTileEffects;
    public bool requiresInline;
    public List<Position2D> specificPermittedPositions;
    public string requiredTargetTileEffect;

    /// <summary>
    /// A null position list becomes an empty list in the clone, so the copy can differ from the
    /// original in being empty rather than null. The elements themselves are added as-is.
    /// </summary>
    public TileTargetingHeuristics Clone()
    {
        List<Position2D> positions = new List<Position2D>();
        if (this.specificPermittedPositions != null)
        {
            foreach (var position in this.specificPermittedPositions)
            {
                positions.Add(position);
            }
        }

        return new TileTargetingHeuristics(specialTargetOverride, reqRelativeDistanceToTarget, reqDistanceRangeFromCurrentPos, reqDistanceRangeToAiTarget, reqLoSFromCurrentPos, reqLosToAiTarget, requiresWalkable, requiresPathToAiTarget, avoidTileEffects, requiresInline, positions, requiredTargetTileEffect);
    }

    public TileTargetingHeuristics()
    {
        specialTargetOverride = SpecialTargetOverride.None;
        reqRelativeDistanceToTarget = RelativeDistanceToTarget.None;
        reqDistanceRangeFromCurrentPos = Position2D.zero;
        reqDistanceRangeToAiTarget = Position2D.zero;
        reqLoSFromCurrentPos = LoSRequirement.None;
        reqLosToAiTarget = LoSRequirement.None;
        requiresWalkable = false;
        requiresPathToAiTarget = false;
        avoidTileEffects = false;
        requiresInline = false;
        specificPermittedPositions = null;
        requiredTargetTileEffect = "";
    }

    /// <summary>
    /// The position list is stored by reference, so later changes to the caller's list show up
    /// here.
    /// </summary>
    public TileTargetingHeuristics(SpecialTargetOverride specialTargetOverride, RelativeDistanceToTarget reqRelativeDistanceToTarget, Position2D reqDistanceRangeFromCurrentPos, Position2D reqDistanceRangeToAiTarget, LoSRequirement reqLoSFromCurrentPos, LoSRequirement reqLosToAiTarget, bool requiresWalkable, bool requiresPathToAiTarget, bool avoidTileEffects, bool requiresInline, List<Position2D> specificPermittedPositions, string requiredTargetTileEffect)
    {
        this.specialTargetOverride = specialTargetOverride;
        this.reqRelativeDistanceToTarget = reqRelativeDistanceToTarget;
        this.reqDistanceRangeFromCurrentPos = reqDistanceRangeFromCurrentPos;
        this.reqDistanceRangeToAiTarget = reqDistanceRangeToAiTarget;
        this.reqLoSFromCurrentPos = reqLoSFromCurrentPos;
        this.reqLosToAiTarget = reqLosToAiTarget;
        this.requiresWalkable = requiresWalkable;
        this.requiresPathToAiTarget = requiresPathToAiTarget;
        this.avoidTileEffects = avoidTileEffects;
        this.requiresInline = requiresInline;
        this.specificPermittedPositions = specificPermittedPositions;
        this.requiredTargetTileEffect = requiredTargetTileEffect;
    }
}
