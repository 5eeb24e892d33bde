/*
 * Runtime AI and presentation settings for one skill, filled by one of three constructors. There
 * is a full constructor, a short one that supplies fixed defaults, and one that reads a
 * SkillAIInformationData and takes the priority separately. After construction, the setters can
 * change only the goal, priority, conditions and unannounced flag. Clone deep-copies the casting
 * conditions and the tile heuristic when they are present and copies the rest by value.
 */
using Mitevel.Basics;

public class SkillAIInformation
{
    public AIGoal SkillAiGoal { get; private set; }
    public AIPriority AIPriority { get; private set; }
    public AISkillCastingConditions AIConditions { get; private set; }
    public bool LockedWhileUnaware { get; private set; }
    public bool UnusableIfAlly { get; private set; }
    public float DelayOverrideBetweenEffects { get; private set; }
    public bool CenterCameraOnCasterOnSkillAnouncement { get; private set; }
    /// <summary>
    /// Lists points in a skill's flow that a sound can be tied to. none is the value used by the
    /// short constructor and by the data class's defaults.
    /// </summary>
    public enum SkillSfxPlayTime
    {
        none,
        skillAnnouncement,
        skillAnimStart,
        skillCast,
        delayedSkillPrep
    }
    public SkillSfxPlayTime SfxPlayTime { get; private set; }
    public string SfxId { get; private set; }
    public float SkillPreparationTimescaleOverride { get; private set; }
    public bool Unannounced { get; private set; }
    public TileTargetingHeuristics TileTargetingHeuristic { get; private set; }

    public void SetAIGoal(AIGoal newGoal)
    {
        this.SkillAiGoal = newGoal;
    }

    public void SetAIPriority(AIPriority newPriority)
    {
        this.AIPriority = newPriority;
    }

    public void SetConditions(AISkillCastingConditions aiConditions)
    {
        this.AIConditions = aiConditions;
    }

    public void SetUnannounced(bool state)
    {
        this.Unannounced = state;
    }

    /// <summary>
    /// The null-conditional calls leave a null conditions object or heuristic as null in the copy
    /// instead of throwing.
    /// </summary>
    public SkillAIInformation Clone()
    {
        return new SkillAIInformation(this.SkillAiGoal, this.AIPriority, this.AIConditions?.Clone(), this.LockedWhileUnaware, this.DelayOverrideBetweenEffects, this.CenterCameraOnCasterOnSkillAnouncement, this.SfxPlayTime, this.SfxId, this.SkillPreparationTimescaleOverride, this.TileTargetingHeuristic?.Clone(), this.Unannounced, this.UnusableIfAlly);
    }
        
    public SkillAIInformation(AIGoal skillAiGoal, AIPriority aIPriority, AISkillCastingConditions aIConditions, bool lockedWhileUnaware, float delayOverrideBetweenEffects, bool centerCameraOnCasterOnSkillAnouncement, SkillSfxPlayTime sfxPlayTime, string sfxId, float skillPreparationTimescaleOverride, TileTargetingHeuristics tileTargetingHeuristic, bool unannounced, bool unusableIfAlly)
    {
        SkillAiGoal = skillAiGoal;
        this.AIPriority = aIPriority;
        AIConditions = aIConditions;
        LockedWhileUnaware = lockedWhileUnaware;
        DelayOverrideBetweenEffects = delayOverrideBetweenEffects;
        CenterCameraOnCasterOnSkillAnouncement = centerCameraOnCasterOnSkillAnouncement;
        SfxPlayTime = sfxPlayTime;
        SfxId = sfxId;
        SkillPreparationTimescaleOverride = skillPreparationTimescaleOverride;
        TileTargetingHeuristic = tileTargetingHeuristic;
        Unannounced = unannounced;
        UnusableIfAlly = unusableIfAlly;
    }

    /// <summary>
    /// LockedWhileUnaware is true here, but SkillAIInformationData defaults it to false. Objects
    /// built through the two paths therefore differ on this flag unless the data sets it.
    /// </summary>
    public SkillAIInformation(AIGoal skillAiGoal, AIPriority aIPriority, AISkillCastingConditions aIConditions, TileTargetingHeuristics tileTargetingHeuristic, bool unannounced)
    {
        SkillAiGoal = skillAiGoal;
        this.AIPriority = aIPriority;
        AIConditions = aIConditions;
        TileTargetingHeuristic = tileTargetingHeuristic;
        Unannounced = unannounced;
        LockedWhileUnaware = true;
        DelayOverrideBetweenEffects = 0;
        CenterCameraOnCasterOnSkillAnouncement = false;
        SfxPlayTime = SkillSfxPlayTime.none;
        SfxId = "";
        SkillPreparationTimescaleOverride = 0;
        UnusableIfAlly = false;
    }

    /// <summary>
    /// The data has no casting conditions, so AIConditions stays null until SetConditions is
    /// called. The heuristic is taken by reference rather than cloned, so edits through either
    /// object are visible in the other.
    /// </summary>
    public SkillAIInformation(SkillAIInformationData data, AIPriority aIPriority)
    {
        SkillAiGoal = data.skillAiGoal;
        LockedWhileUnaware = data.lockedWhileUnaware;
        this.AIPriority = aIPriority;
        DelayOverrideBetweenEffects = data.delayOverrideBetweenEffects;
        CenterCameraOnCasterOnSkillAnouncement = data.centerCameraOnCasterOnSkillAnouncement;
        SfxPlayTime = data.sfxPlayTime;
        SfxId = data.sfxId;
        SkillPreparationTimescaleOverride = data.skillPreparationTimescaleOverride;
        TileTargetingHeuristic = data.tileTargetingHeuristics;
        Unannounced = data.unannounced;
        UnusableIfAlly = data.unusableIfAlly;
    }
}
