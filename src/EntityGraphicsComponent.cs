/*
 * Holds an entity's display settings: sprite height, widget and line renderer offsets, asset, skin
 * and portrait ids, animation timescale, and VFX and SFX ids. It is built either from a serialized
 * EntityGraphicsComponentData, with the portrait sprite looked up through the icons asset, or from
 * explicit values, which Clone uses to make a copy. Only sprite height, asset id, skin id and the
 * spawn VFX override have setters; every other value is fixed after construction.
 */
using UnityEngine;

public class EntityGraphicsComponent
{
    /// <summary>
    /// Scales SpriteHeight by CONVERSION_FACTOR; with the factor at 1, a height of 2.5 gives 2.5.
    /// </summary>
    public float ConvertedSpriteHeight => SpriteHeight * CONVERSION_FACTOR;
    public float SpriteHeight { get; private set; }
    public float WidgetXOffset { get; private set; }
    public float LineRendererYOffset { get; private set; }
    public string AssetId { get; private set; }
    public string PortraitId { get; private set; }
    public string SkinId { get; private set; }
    public string OnDeathParticles { get; private set; }
    public float BaseAnimationTimescale { get; private set; }
    public string SpawnVfxOverride { get; private set; }
    public string TeleportInVfxOverride { get; private set; }
    public string TeleportOutVfxOverride { get; private set; }
    public string DeathSfxId { get; private set; }
    public string TurnStartSfxId { get; private set; }
    public string BossAmbientSfxId { get; private set; }
    public string BossMusicOverrideId { get; private set; }
    public bool PlayIntroSfxBeforeAnimation { get; private set; }
    public string OutOfFocusMarkIconId { get; private set; }

    private readonly float CONVERSION_FACTOR = 1f;

    /// <summary>
    /// These four setters are the only way to change the component after construction; every other
    /// property has a private setter that only the constructors assign.
    /// </summary>
    public void SetSpriteHeight(float value) => SpriteHeight = value;
    public void SetAssetId(string value) => AssetId = value;
    public void SetSkinId(string value) => SkinId = value;
    public void OverrideSpawnVfxOverride(string newOverride) => SpawnVfxOverride = newOverride;
    public Sprite PortraitSprite { get; private set; }

    /// <summary>
    /// Copies every property through the explicit constructor. Strings and the Sprite reference are
    /// shared with the original rather than duplicated, so both instances point at the same
    /// portrait sprite.
    /// </summary>
    public EntityGraphicsComponent Clone()
    {

        return new EntityGraphicsComponent(
            SpriteHeight,
            WidgetXOffset,
            LineRendererYOffset,
            AssetId,
            PortraitId,
            SkinId,
            PortraitSprite,
            OnDeathParticles,
            BaseAnimationTimescale,
            SpawnVfxOverride,
            TeleportInVfxOverride,
            TeleportOutVfxOverride,
            DeathSfxId,
            TurnStartSfxId,
            BossAmbientSfxId,
            BossMusicOverrideId,
            PlayIntroSfxBeforeAnimation,
            OutOfFocusMarkIconId);
    }

    /// <summary>
    /// The parameter order differs from the data class: portraitSprite comes right after skinId, so
    /// positional calls must follow this list.
    /// </summary>
    public EntityGraphicsComponent(float spriteHeight,
    float widgetXOffset,
    float lineRendererYOffset,
    string assetId,
    string portraitId,
    string skinId,
    Sprite portraitSprite,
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
    string outOfFocusMarkIconId)
    {
        SpriteHeight = spriteHeight;
        WidgetXOffset = widgetXOffset;
        LineRendererYOffset = lineRendererYOffset;
        AssetId = assetId;
        PortraitId = portraitId;
        SkinId = skinId;
        OnDeathParticles = onDeathParticles;
        BaseAnimationTimescale = baseAnimationTimescale;
        PortraitSprite = portraitSprite;
        SpawnVfxOverride = spawnVfxOverride;
        TeleportInVfxOverride = teleportInVfxOverride;
        TeleportOutVfxOverride = teleportOutVfxOverride;
        DeathSfxId = deathSfxId;
        TurnStartSfxId = turnStartSfxId;
        BossAmbientSfxId = bossAmbientSfxId;
        BossMusicOverrideId = bossMusicOverrideId;
        PlayIntroSfxBeforeAnimation = playIntroSfxBeforeAnimation;
        OutOfFocusMarkIconId = outOfFocusMarkIconId;
    }

    /// <summary>
    /// Converts serialized data into the runtime component; iconsSo must be non-null because the
    /// portrait is resolved through it.
    /// </summary>
    public EntityGraphicsComponent(EntityGraphicsComponentData graphicsData, IconsScriptableObject iconsSo)
    {
        AssetId = graphicsData.assetId;
        PortraitId = graphicsData.portraitId;
        SkinId = graphicsData.skinId;
        SpriteHeight = graphicsData.spriteHeight;
        OnDeathParticles = graphicsData.onDeathParticles;
        WidgetXOffset = graphicsData.widgetXOffset;
        LineRendererYOffset = graphicsData.lineRendererYOffset;
        // This runs after PortraitId is assigned above, because the lookup reads the property
        // rather than graphicsData; moved earlier, it would look up a null id.
        PortraitSprite = iconsSo.GetEntityPortrait(PortraitId);
        BaseAnimationTimescale = graphicsData.baseAnimationTimescale;
        SpawnVfxOverride = graphicsData.spawnVfxOverride;
        TeleportInVfxOverride = graphicsData.teleportInVfxOverride;
        TeleportOutVfxOverride = graphicsData.teleportOutVfxOverride;
        DeathSfxId = graphicsData.deathSfxId;
        TurnStartSfxId = graphicsData.turnStartSfxId;
        BossAmbientSfxId = graphicsData.bossAmbientSfxId;
        BossMusicOverrideId = graphicsData.bossMusicOverrideId;
        PlayIntroSfxBeforeAnimation = graphicsData.playIntroSfxBeforeAnimation;
        // The data field is named outOfFocusMarkId, while the property adds Icon to the name; both
        // hold the same value.
        OutOfFocusMarkIconId = graphicsData.outOfFocusMarkId;
    }
}
