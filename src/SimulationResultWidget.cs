/*
 * Shows the predicted outcome of an action above one entity as a stack of pooled text lines.
 * DisplaySimulationResult clears the previous lines and turns the worst-case result, plus the best
 * case when given, into lines for reflection, interruption, resisted and applied effects, healing,
 * damage and shield change. Values appear as "worst-best" ranges under the rules noted below.
 * AddText takes each line from the text factory and marks the widget as worth showing, and the
 * widget is shown only if at least one line was added. HideSimulationResult hides it and returns
 * the lines to the factory.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Mitevel.Patterns;
using Mitevel.Transposition;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Mitevel.Coroutines;
using Debug = System.Diagnostics.Debug;

public class SimulationResultWidget : EntityBoundWidget
{
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private IconsScriptableObject _iconsSo;
    private TextTemplateFactory _textTemplateFactory;
    /// <summary>
    /// Lines currently taken from _textTemplateFactory; each is released back to it before the list
    /// is cleared.
    /// </summary>
    List<TextMeshProUGUI> _activeTexts = new();

    /// <summary>
    /// Reset at the start of each display and set by AddText, so the final ToggleDisplay shows the
    /// widget only when a line was produced.
    /// </summary>
    private bool _shouldDisplayWidget;

    public SimulationResultWidget(TranspositionEntity entity, IsometricTransform entityTransform, UIGraphicsScriptableObject uiGraphicsSo, IconsScriptableObject iconsSo, TextTemplateFactory textFactory)
    {
        Type = "Simulation widget";
        this.entity = entity;
        this.entityTransform = entityTransform;
        _uiGraphicsSo = uiGraphicsSo;
        _textTemplateFactory = textFactory;
        _iconsSo = iconsSo;
    }

    public override void Initialize(RectTransform graphicTransform)
    {
        // UpdatePosition reads DISPLAY_OFFSET, so it is set before the first positioning; the
        // widget then starts hidden.
        DISPLAY_OFFSET = _uiGraphicsSo.simulationWidgetOffset;
        this.graphicTransform = graphicTransform;
        UpdatePosition();
        ToggleDisplay(false);
    }

    /// <summary>
    /// Both paths force z to -100. The world path adds the entity position, its converted sprite
    /// height upward, the configured offset and the entity's widget x offset; the local path uses
    /// the offset alone.
    /// </summary>
    public override void UpdatePosition(bool localPositionOnly = false)
    {
        if (localPositionOnly)
        {
            Vector3 localPos = DISPLAY_OFFSET;
            graphicTransform.localPosition = new(localPos.x, localPos.y, -100f);
        }
        else
        {
            var worldPos = entityTransform.Position + Vector3.up * entity.GraphicsComponent.ConvertedSpriteHeight + (Vector3)DISPLAY_OFFSET + Vector3.right * entity.GraphicsComponent.WidgetXOffset;
            graphicTransform.position = new(worldPos.x, worldPos.y, -100f);
        }
    }

    public void DisplaySimulationResult(EffectsSimulationResult worstResults, EffectsSimulationResult bestResults)
    {

        // Lines from the previous display go back to the pool so repeated calls do not pile up
        // text.
        if (_activeTexts.Count > 0)
        {
            foreach (var text in _activeTexts)
            {
                _textTemplateFactory.Release(text);
            }
            _activeTexts.Clear();
        }

        _shouldDisplayWidget = false;

        // An invisible entity gets no preview even when results exist.
        if (entity.StatusComponent.InvisibleValue)
        {
            ToggleDisplay(false);
            return;
        }

        // With no worst result nothing is added, so the final ToggleDisplay hides the widget.
        if (worstResults != null)
        {
            if (worstResults.hasReflected)
            {
                string reflected = DescriptionParser.ColoredText(Patterns.Singleton<LocUtility>.Instance.GetLocStringText("effectInfoLabel_Reflective"), DescColorType.grey);
                AddText(reflected);
            }

            if (worstResults.isInterrupted)
            {
                string interrupted = DescriptionParser.ColoredText(Patterns.Singleton<LocUtility>.Instance.GetLocStringText("effectInfoLabel_Interrupted"), DescColorType.Gameplay);
                AddText(interrupted);
            }

            // Only these control effects produce a resisted line; any other resisted name is
            // ignored.
            foreach (var resisted in worstResults.ResistedEffect)
            {
                if (resisted != null)
                {
                    switch (resisted)
                    {
                        case "Stun":
                        case "Numb":
                        case "Daze":
                        case "Silence":
                        case "Disarm":
                        case "Pull":
                        case "Push":
                            string text = "<sprite name=\"" + _iconsSo.GetEffectIcon(resisted).name + "\">" + DescriptionParser.ColoredText(Patterns.Singleton<LocUtility>.Instance.GetLocStringText("label_effectResisted"), DescColorType.grey);
                            AddText(text);
                            break;
                        default:
                            break;
                    }
                }
            }

            // Control effects show only an icon and label. Damage-over-time effects also show the
            // first value of the pair, as "(worst-best)" when the best result applied the same
            // effect, otherwise "(worst)". Each pair of effects has its own colour, so Poison at 2
            // worst and 4 best reads "(2-4)".
            foreach (var effect in worstResults.AppliedEffect)
            {
                if (effect.Key != null)
                {
                    switch (effect.Key)
                    {
                        case "Stun":
                        case "Numb":
                        case "Daze":
                        case "Silence":
                        case "Disarm":
                            string text = "<sprite name=\"" + _iconsSo.GetEffectIcon(effect.Key).name + "\">" + DescriptionParser.ColoredText(Patterns.Singleton<LocUtility>.Instance.GetLocStringText("effectInfoLabel_" + effect.Key), DescColorType.Gameplay);
                            AddText(text);
                            break;
                        case "Poison":
                        case "Toxic":
                            if (bestResults != null && bestResults.AppliedEffect.ContainsKey(effect.Key))
                            {
                                text = "<sprite name=\"" + _iconsSo.GetEffectIcon(effect.Key).name + "\">" + DescriptionParser.ColoredText(Patterns.Singleton<LocUtility>.Instance.GetLocStringText("effectInfoLabel_" + effect.Key) + $" ({effect.Value.Item1}-{bestResults.AppliedEffect[effect.Key].Item1})", DescColorType.damageGrief);
                            }
                            else
                            {
                                text = "<sprite name=\"" + _iconsSo.GetEffectIcon(effect.Key).name + "\">" + DescriptionParser.ColoredText(Patterns.Singleton<LocUtility>.Instance.GetLocStringText("effectInfoLabel_" + effect.Key) + $" ({effect.Value.Item1})", DescColorType.damageGrief);
                            }
                            AddText(text);
                            break;
                        case "Bleed":
                        case "Fracture":
                            if (bestResults != null && bestResults.AppliedEffect.ContainsKey(effect.Key))
                            {
                                text = "<sprite name=\"" + _iconsSo.GetEffectIcon(effect.Key).name + "\">" + DescriptionParser.ColoredText(Patterns.Singleton<LocUtility>.Instance.GetLocStringText("effectInfoLabel_" + effect.Key) + $" ({effect.Value.Item1}-{bestResults.AppliedEffect[effect.Key].Item1})", DescColorType.damagePain);
                            }
                            else
                            {
                                text = "<sprite name=\"" + _iconsSo.GetEffectIcon(effect.Key).name + "\">" + DescriptionParser.ColoredText(Patterns.Singleton<LocUtility>.Instance.GetLocStringText("effectInfoLabel_" + effect.Key) + $" ({effect.Value.Item1})", DescColorType.damagePain);
                            }
                            AddText(text);
                            break;
                        case "Oppress":
                        case "Hyper-empathy":
                            if (bestResults != null && bestResults.AppliedEffect.ContainsKey(effect.Key))
                            {
                                text = "<sprite name=\"" + _iconsSo.GetEffectIcon(effect.Key).name + "\">" + DescriptionParser.ColoredText(Patterns.Singleton<LocUtility>.Instance.GetLocStringText("effectInfoLabel_" + effect.Key) + $" ({effect.Value.Item1}-{bestResults.AppliedEffect[effect.Key].Item1})", DescColorType.damageFear);
                            }
                            else
                            {
                                text = "<sprite name=\"" + _iconsSo.GetEffectIcon(effect.Key).name + "\">" + DescriptionParser.ColoredText(Patterns.Singleton<LocUtility>.Instance.GetLocStringText("effectInfoLabel_" + effect.Key) + $" ({effect.Value.Item1})", DescColorType.damageFear);
                            }
                            AddText(text);
                            break;
                        default:
                            break;
                    }
                }
            }

            if (worstResults.HealedFor != 0)
            {
                // Healing shows a range whenever a best result exists, even when both values
                // match, as in "5-5".
                var healingText = worstResults.HealedFor.ToString() + (bestResults != null ? "-" + bestResults.HealedFor.ToString() : string.Empty);
                var healed = DescriptionParser.ColoredText($"{healingText}", DescColorType.Healing);
                AddText(healed);
            }

            // Impervious, Invulnerable and nullified damage each add one label and return early,
            // so damage and shield lines are skipped.
            if (worstResults.AppliedEffect.ContainsKey("Impervious"))
            {
                var impervious = DescriptionParser.ColoredText("IMPERVIOUS", DescColorType.grey);
                AddText(impervious);
                ToggleDisplay(true);
                return;
            }

            if (worstResults.AppliedEffect.ContainsKey("Invulnerable"))
            {
                string immune = DescriptionParser.ColoredText("INVULNERABLE", DescColorType.grey);
                AddText(immune);
                ToggleDisplay(true);
                return;
            }

            if (worstResults.nullifyDamage)
            {
                string damageNullified = DescriptionParser.ColoredText("DAMAGE NULLIFIED", DescColorType.grey);
                AddText(damageNullified);
                ToggleDisplay(true);
                return;
            }

            // A damage type is listed only when worst damage is non-zero, and the best result must
            // hold the same key. A range appears only when best damage is also non-zero and
            // different: worst 3 with best 5 gives "3-5", while best 0 or best 3 gives "3".
            foreach (DamageType key in worstResults.DmgReceived.Keys)
            {
                if (worstResults.DmgReceived[key] != 0)
                {
                    if (bestResults != null && bestResults.DmgReceived[key] != 0 && bestResults.DmgReceived[key] != worstResults.DmgReceived[key])
                    {
                        AddText(DescriptionParser.ColoredDamageText(key, worstResults.DmgReceived[key].ToString() + (bestResults != null ? "-" + bestResults.DmgReceived[key].ToString() : string.Empty)));
                    }
                    else
                    {
                        AddText(DescriptionParser.ColoredDamageText(key, worstResults.DmgReceived[key].ToString()));
                    }
                }
            }

            // The line shows the change from the entity's current shield, not the new total. With
            // current 10, worst override 4 and best 6, the changes are -6 and -4; their absolute
            // values are ordered into "4-6" and coloured as damage because the worst change is not
            // positive.
            if (worstResults.HasOverridenAttributes("Shield"))
            {
                var newShieldValue = worstResults.GetOverridenAttribute("Shield").CurrentValue - entity.GetAttribute("Shield").CurrentValue;
                if (bestResults != null && bestResults.HasOverridenAttributes("Shield"))
                {
                    var bestNewShieldValue = bestResults.GetOverridenAttribute("Shield").CurrentValue - entity.GetAttribute("Shield").CurrentValue;
                    if (newShieldValue != bestNewShieldValue)
                    {
                        long min = (long)Mathf.Abs(newShieldValue);
                        long max = (long)Mathf.Abs(bestNewShieldValue);
                        var mod = (min <= max) ? min.ToString() + "-" + max.ToString() : max.ToString() + "-" + min.ToString();
                        AddText("<sprite name=\"" + _iconsSo.GetEffectIcon("Shield").name + "\">" + DescriptionParser.ColoredText(mod, newShieldValue > 0 ? DescColorType.Healing : DescColorType.Damage));
                    }
                    else
                        AddText("<sprite name=\"" + _iconsSo.GetEffectIcon("Shield").name + "\">" + DescriptionParser.ColoredText(Mathf.Abs(newShieldValue).ToString(), newShieldValue > 0 ? DescColorType.Healing : DescColorType.Damage));
                }
                else
                    AddText("<sprite name=\"" + _iconsSo.GetEffectIcon("Shield").name + "\">" + DescriptionParser.ColoredText(Mathf.Abs(newShieldValue).ToString(), newShieldValue > 0 ? DescColorType.Healing : DescColorType.Damage));

            }
        }
        // Reached only when no early return happened.
        ToggleDisplay(_shouldDisplayWidget);

    }

    /// <summary>
    /// Each line goes under the widget's first child with its scale reset to one, since SetParent
    /// keeps world scale by default.
    /// </summary>
    void AddText(string textValue)
    {
        var widget = _textTemplateFactory.Get();
        widget.transform.SetParent(graphicTransform.GetChild(0));
        widget.transform.localScale = Vector3.one;
        widget.text = textValue;
        widget.gameObject.SetActive(true);
        _activeTexts.Add(widget);
        _shouldDisplayWidget = true;
    }

    public void HideSimulationResult()
    {
        ToggleDisplay(false);

        if (_activeTexts.Count > 0)
        {
            foreach (var text in _activeTexts)
            {
                _textTemplateFactory.Release(text);
            }
            _activeTexts.Clear();
        }
    }
}
