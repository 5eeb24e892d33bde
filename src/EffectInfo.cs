/*
 * Describes one effect type's presentation and behaviour flags for Json.NET loading, with three
 * label keys built from Id each time they are read rather than stored.
 */
using System;
using Mitevel.Transposition;
using Newtonsoft.Json;

public class EffectInfo : IGameData
{
    public string Id { get; set; }
    /// <summary>
    /// Each label is a fixed prefix plus Id with spaces removed, so Id "Burn Over Time" gives
    /// "effectInfoLabel_BurnOverTime" here; a null Id makes these getters throw.
    /// </summary>
    [JsonIgnore] public string effectLabel { get { return "effectInfoLabel_" + Id.Replace(" ", ""); } }
    [JsonIgnore] public string persistentEffectLabel { get { return "effectInfoPersLabel_" + Id.Replace(" ", ""); } }
    [JsonIgnore] public string displayedTranspoLabel { get { return "effectInfoTranspoLabel_" + Id.Replace(" ", ""); } }
    public EntityHighlightManager.HighlightType highlightType;
    public TextSpawningManager.TextType textType;
    public bool appliesOnHitFeedback;
    public bool hideTickText;
    public Mitevel.Transposition.EffectAlignment alignment;
    public bool canBeSimulated;
    public TileVisualEffectManager.TileEffectType tileEffectFeedbackType;
    public TranspositionIconDisplayManager.TranspoIconType iconType;

    /// <summary>
    /// Json.NET matches constructor parameters to JSON properties by name, so it does not matter
    /// that the parameter order differs from the field order.
    /// </summary>
    [JsonConstructor]
    public EffectInfo(string Id, EntityHighlightManager.HighlightType highlightType, TextSpawningManager.TextType textType, TileVisualEffectManager.TileEffectType tileEffectFeedbackType, TranspositionIconDisplayManager.TranspoIconType iconType, Mitevel.Transposition.EffectAlignment alignment, bool appliesOnHitFeedback, bool hideTickText, bool canBeSimulated)
    {
        this.Id = Id;
        this.highlightType = highlightType;
        this.textType = textType;
        this.alignment = alignment;
        this.appliesOnHitFeedback = appliesOnHitFeedback;
        this.hideTickText = hideTickText;
        this.tileEffectFeedbackType = tileEffectFeedbackType;
        this.iconType = iconType;
        this.canBeSimulated = canBeSimulated;
    }

    public EffectInfo()
    {
        hideTickText = false;
        appliesOnHitFeedback = false;
        canBeSimulated = false;
    }

    /// <summary>
    /// Returns this same instance, not a copy, so changes made through the result reach the
    /// original.
    /// </summary>
    public IGameData Clone()
    {
        return this;
    }
}
