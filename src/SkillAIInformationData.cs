/*
 * The serializable counterpart of SkillAIInformation's settings, stored as public fields. It has
 * no priority or casting conditions, since the runtime constructor takes the priority separately
 * and leaves the conditions unset. Clone copies every field and clones the heuristic when present.
 * The parameterless constructor gives neutral defaults: flags false, floats zero, an empty sound
 * id and no heuristic.
 */
using System;

[Serializable]
public class SkillAIInformationData
{
    public AIGoal skillAiGoal;
    public bool lockedWhileUnaware;
    public float delayOverrideBetweenEffects;
    public bool centerCameraOnCasterOnSkillAnouncement;
    public SkillAIInformation.SkillSfxPlayTime sfxPlayTime;
    public string sfxId;
    public float skillPreparationTimescaleOverride;
    public TileTargetingHeuristics tileTargetingHeuristics;
    public bool unannounced;
    public bool unusableIfAlly;

    public SkillAIInformationData Clone()
    {
        // A null heuristic stays null in the copy; every other field is a value type or an
        // immutable string.
        return new SkillAIInformationData(skillAiGoal, lockedWhileUnaware, delayOverrideBetweenEffects, centerCameraOnCasterOnSkillAnouncement, sfxPlayTime, sfxId, skillPreparationTimescaleOverride, tileTargetingHeuristics?.Clone(), unannounced, unusableIfAlly);
    }

    public SkillAIInformationData()
    {
        skillAiGoal = AIGoal.KILL_ENEMY;
        // This is false here, while SkillAIInformation's short constructor sets its
        // LockedWhileUnaware to true.
        lockedWhileUnaware = false;
        delayOverrideBetweenEffects = 0;
        centerCameraOnCasterOnSkillAnouncement = false;
        sfxPlayTime = SkillAIInformation.SkillSfxPlayTime.none;
        sfxId = "";
        skillPreparationTimescaleOverride = 0;
        tileTargetingHeuristics = null;
        unannounced = false;
        unusableIfAlly = false;
    }

    /// <summary>
    /// The heuristic is stored by reference, so the caller and this object share it.
    /// </summary>
    public SkillAIInformationData(AIGoal skillAiGoal, bool lockedWhileUnaware, float delayOverrideBetweenEffects, bool centerCameraOnCasterOnSkillAnouncement, SkillAIInformation.SkillSfxPlayTime sfxPlayTime, string sfxId, float skillPreparationTimescaleOverride, TileTargetingHeuristics tileTargetingHeuristics, bool unannounced, bool unusableIfAlly)
    {
        this.skillAiGoal = skillAiGoal;
        this.lockedWhileUnaware = lockedWhileUnaware;
        this.delayOverrideBetweenEffects = delayOverrideBetweenEffects;
        this.centerCameraOnCasterOnSkillAnouncement = centerCameraOnCasterOnSkillAnouncement;
        this.sfxPlayTime = sfxPlayTime;
        this.sfxId = sfxId;
        this.skillPreparationTimescaleOverride = skillPreparationTimescaleOverride;
        this.tileTargetingHeuristics = tileTargetingHeuristics;
        this.unannounced = unannounced;
        this.unusableIfAlly = unusableIfAlly;
    }
}
