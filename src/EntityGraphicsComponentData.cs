/*
 * A serializable plain-field form of an entity's graphics settings. It has a full-value
 * constructor, a parameterless constructor that fills defaults, and a Clone that copies every
 * field into a new instance through the full constructor. EntityGraphicsComponent reads these
 * fields when it builds its runtime form.
 */
using System;


[Serializable]
public class EntityGraphicsComponentData
{
    public string assetId;
    public string portraitId;
    public string skinId;
    public string onDeathParticles;
    public float spriteHeight;
    public float widgetXOffset;
    public float lineRendererYOffset;
    public float baseAnimationTimescale;
    public string spawnVfxOverride;
    public string teleportInVfxOverride;
    public string teleportOutVfxOverride;
    public string deathSfxId;
    public string turnStartSfxId;
    public string bossAmbientSfxId;
    public string bossMusicOverrideId;
    public bool playIntroSfxBeforeAnimation;
    public string outOfFocusMarkId;

    /// <summary>
    /// A field-for-field copy; since every field is a string, float or bool, the copy shares no
    /// mutable state with the original.
    /// </summary>
    public EntityGraphicsComponentData Clone()
    {
        return new EntityGraphicsComponentData(
            this.assetId,
            this.portraitId,
            this.skinId,
            this.spriteHeight,
            this.widgetXOffset,
            this.lineRendererYOffset,
            this.onDeathParticles,
            this.baseAnimationTimescale,
            this.spawnVfxOverride,
            this.teleportInVfxOverride,
            this.teleportOutVfxOverride,
            this.deathSfxId,
            this.turnStartSfxId,
            this.bossAmbientSfxId,
            this.bossMusicOverrideId,
            this.playIntroSfxBeforeAnimation,
            this.outOfFocusMarkId);
    }

    /// <summary>
    /// The parameter order puts the three floats after skinId and onDeathParticles after them,
    /// unlike the field order, so positional calls must match this signature.
    /// </summary>
    public EntityGraphicsComponentData(
        string assetId,
        string portraitId,
        string skinId,
        float spriteHeight,
        float widgetXOffset,
        float lineRendererYOffset,
        string onDeathParticles,
        float baseAnimationTimescale,
        string spawnVfxOverride,
        string teleportInVfxOverride,
        string teleportOutVfxOverride,
        string deathSfxId,
        string turnStartSfxId,
        string bossAmbientSfxId,
        string bossMusicOverrideId,
        bool playIntroSfxBeforeAnimation,
        string outOfFocusMarkId)
    {
        this.assetId = assetId;
        this.portraitId = portraitId;
        this.skinId = skinId;
        this.spriteHeight = spriteHeight;
        this.widgetXOffset = widgetXOffset;
        this.lineRendererYOffset = lineRendererYOffset;
        this.onDeathParticles = onDeathParticles;
        this.baseAnimationTimescale = baseAnimationTimescale;
        this.spawnVfxOverride = spawnVfxOverride;
        this.teleportInVfxOverride = teleportInVfxOverride;
        this.teleportOutVfxOverride = teleportOutVfxOverride;
        this.deathSfxId = deathSfxId;
        this.turnStartSfxId = turnStartSfxId;
        this.bossAmbientSfxId = bossAmbientSfxId;
        this.bossMusicOverrideId = bossMusicOverrideId;
        this.playIntroSfxBeforeAnimation = playIntroSfxBeforeAnimation;
        this.outOfFocusMarkId = outOfFocusMarkId;
    }

    /// <summary>
    /// Gives a usable default: every assigned string is empty rather than null, and the timescale
    /// is 1.
    /// </summary>
    public EntityGraphicsComponentData()
    {
        // Empty strings mean that a component built from these defaults carries empty ids instead
        // of null ones.
        assetId = "";
        portraitId = "";
        skinId = "";
        onDeathParticles = "";
        spriteHeight = 0f;
        widgetXOffset = 0f;
        // This is the only non-zero numeric default; lineRendererYOffset is not assigned here and
        // keeps the float default of 0.
        baseAnimationTimescale = 1f;
        spawnVfxOverride = "";
        teleportInVfxOverride = "";
        teleportOutVfxOverride = "";
        deathSfxId = "";
        turnStartSfxId = "";
        bossAmbientSfxId = "";
        bossMusicOverrideId = "";
        playIntroSfxBeforeAnimation = false;
        outOfFocusMarkId = "";
    }
}
