/*
 * Spawns short-lived animated texts on pooled TextObjects, such as damage, healing, status
 * effects, and turn or map banners. DisplayText picks color, font, size, motion, fade, shake and
 * zoom from the TextType, then parents the text to the world or overlay canvas. For entity texts
 * it also places the text above the entity's sprite and pushes it up until it clears other active
 * texts. DisplayTextRoutine applies these settings and starts DOTween tweens; the fade-out's kill
 * handler returns the object to the pool. Initialize must run first, since it creates the tracking
 * lists that HideAllText uses to cut everything short.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Patterns;
using DG.Tweening;
using Generals;
using Mitevel.Coroutines;
using Mitevel.Transposition;
using Mitevel.Utility;
using TMPro;
using UnityEngine;
using static Mitevel.Transposition.TranspositionEntity;

/// <summary>
/// This script is responsible for displaying all the combat text in game, such as damage values, healing values, ...
/// It is implemented to use a pool of reusable text objects which are rendered using a single canvas, hence avoiding
/// unnecessary overhead.
/// </summary>
public class TextSpawningManager
{
    #region Fields & Properties

    /// <summary>
    /// Selects a styling preset in DisplayTextInternal. NONE has no case there and keeps the
    /// defaults.
    /// </summary>
    public enum TextType
    {
        STUN,
        UNYIELDING,
        DAZE,
        SHIELD,
        PAIN_DAMAGE,
        FEAR_DAMAGE,
        GRIEF_DAMAGE,
        PURE_DAMAGE,
        HEAL,
        POISON,
        BUFF,
        DEBUFF,
        MIXED,
        NEW_TURN,
        MAP_NAME,
        BOSS_NAME,
        FIGHT,
        MIND_TURN,
        MISS,
        REMOVE_BUFF,
        REMOVE_DEBUFF,
        REMOVE_MIXED,
        NONE
    }

    /// <summary>
    /// Added on top of the entity's sprite height when placing entity texts.
    /// </summary>
    private readonly Vector2 DISPLAY_OFFSET = new(0f, 0.05f);
    /// <summary>
    /// Upward step applied each time a new entity text lands too close to an active one.
    /// </summary>
    private readonly Vector2 AUTO_OFFSET = new(0f, 0.23f);
    /// <summary>
    /// Two texts clash only when both tests hold: their vertical gap is at most this value, and
    /// their full distance is at most MAX_X_DIST_BEFORE_AUTO_OFFSET.
    /// </summary>
    private const float MAX_Y_DIST_BEFORE_AUTO_OFFSET = 0.11f;
    private const float MAX_X_DIST_BEFORE_AUTO_OFFSET = 0.6f;
    /// <summary>
    /// Supplies the colors and fonts, plus the shared damage-text motion values that the presets
    /// read.
    /// </summary>
    private UIGraphicsScriptableObject uiGraphicsSo = null;

    private TextObjectPool textObjectPool = null;
    private RectTransform worldCanvas = null;
    private RectTransform overlayCanvas = null;

    //Tweens cleanup
    private List<Tweener> activeTweeners = null;
    /// <summary>
    /// Every text object handed out and not yet released. This is also the set the overlap check
    /// compares against.
    /// </summary>
    private List<TextObject> activeTextObjects = null;
    /// <summary>
    /// Gets one entry per display, removed when the matching routine finishes. HideAllText breaks
    /// any non-null entries.
    /// </summary>
    private List<IEnumerator> activeRoutines = null;

    #endregion

    #region Constructor

    public TextSpawningManager(TextObjectPool textObjectPool, RectTransform worldCanvas, RectTransform overlayCanvas, UIGraphicsScriptableObject uiGraphicsSo)
    {
        this.textObjectPool = textObjectPool;
        this.worldCanvas = worldCanvas;
        this.overlayCanvas = overlayCanvas;
        this.uiGraphicsSo = uiGraphicsSo;
    }

    #endregion

    #region Manager Methods

    /// <summary>
    /// Creates the tracking lists. DisplayText and HideAllText use these lists, so this must run
    /// before either of them.
    /// </summary>
    public void Initialize()
    {
        activeTweeners = new List<Tweener>();
        activeTextObjects = new List<TextObject>();
        activeRoutines = new List<IEnumerator>();
    }
    #endregion

    #region Main Methods

    /// <summary>
    /// Displays a text object at specific screen position and with specific effects according to text type.
    /// </summary>
    /// <param name="text">text to display.</param>
    /// <param name="type">type of the text.</param>
    /// <param name="position">position offset.</param>
    /// <param name="isWorldChild">is the w canvas parent.</param>
    public void DisplayText(string text, TextType type, Vector2 position, bool isWorldChild = false, float widthLimit = -1f)
    {
        // Without an entity, position is used directly as the anchored position on the chosen
        // canvas, with no random jitter and no overlap check.
        DisplayTextInternal(text, type, position, null, isWorldChild, widthLimit);
    }

    /// <summary>
    /// Displays a text object at specific screen position and with specific effects according to text type.
    /// </summary>
    /// <param name="text">Text to display.</param>
    /// <param name="type">Type of the text.</param>
    /// <param name="entity">To where this text refers.</param>
    /// <param name="offset">Position offset.</param>
    /// <param name="isWorldChild">Is the w canvas parent.</param>
    public void DisplayText(string text, TextType type, TranspositionEntity entity, Vector2 offset = default, bool isWorldChild = false, float widthLimit = -1f)
    {
        // Here offset is relative to the entity. DisplayTextInternal adds the entity's position
        // and sprite height, then applies jitter and overlap avoidance.
        DisplayTextInternal(text, type, offset, entity, isWorldChild, widthLimit);
    }

    private void DisplayTextInternal(string text, TextType type, Vector2 position, TranspositionEntity entity, bool isWorldChild, float widthLimit)
    {
        // Defaults kept by any type without a case in the switch: black, 24 pt, no movement, no
        // fade, one second, 0.01 scale, horizontal jitter between 0 and 0.4, and the fallback
        // font.
        Color defaultColor = Color.black;
        Vector2 defaultDirection = Vector2.zero;
        int defaultFontSize = 24;
        float fadeTime = 0.0f;
        float duration = 1f;
        float shakePositionStr = 0f;
        float shakePositionDur = 0f;
        int shakePositionVib = 0;
        float zoomFadeDur = 0f;
        Vector2 defaultScale = new(0.01f, 0.01f);
        Vector2 offsetRange = new(0f, 0.4f);

        TMP_FontAsset font = null;

        #region Text type setup

        switch(type)
        {
            // Status presets rise by 0.5 over the text's visible span, fade in and out over 0.3 s
            // each, and hold for 1.5 s.
            case TextType.STUN:
                defaultColor = uiGraphicsSo.highlightPink;
                defaultDirection = new(0f, 0.5f);
                fadeTime = 0.3f;
                duration = 1.5f;
                defaultFontSize = 22;
                font = uiGraphicsSo.oxaniumBoldDamage;
                break;
            case TextType.UNYIELDING:
                defaultColor = uiGraphicsSo.positiveGreen;
                defaultDirection = new(0f, 0.5f);
                fadeTime = 0.3f;
                duration = 1.5f;
                defaultFontSize = 22;
                font = uiGraphicsSo.oxaniumBoldDamage;
                break;
            case TextType.DAZE:
                defaultColor = uiGraphicsSo.highlightPink;
                defaultDirection = new(0f, 0.5f);
                fadeTime = 0.3f;
                duration = 1.5f;
                defaultFontSize = 22;
                font = uiGraphicsSo.oxaniumBoldDamage;
                break;
            case TextType.SHIELD:
                defaultColor = uiGraphicsSo.positiveGreen;
                defaultDirection = new(0f, 0.5f);
                fadeTime = 0.3f;
                duration = 1.5f;
                defaultFontSize = 22;
                font = uiGraphicsSo.oxaniumBoldDamage;
                break;
            // The four damage presets take motion, fade, shake, zoom, duration and jitter range
            // from the graphics asset, and differ only in color.
            case TextType.PAIN_DAMAGE:
                defaultColor = uiGraphicsSo.painDamageColor;
                defaultDirection = uiGraphicsSo.damageTextVelocity;
                fadeTime = uiGraphicsSo.damageTextFadeTime;
                shakePositionStr = uiGraphicsSo.damageTextShakeStr;
                shakePositionDur = uiGraphicsSo.damageTextShakeDur;
                shakePositionVib = uiGraphicsSo.damageTextShakeVib;
                duration = uiGraphicsSo.damageTextDur;
                offsetRange = uiGraphicsSo.damageTextOffsetRange;
                zoomFadeDur = uiGraphicsSo.damageTextZoomFadeDur;
                defaultFontSize = 28;
                font = uiGraphicsSo.oxaniumBoldDamage;
                break;
            case TextType.FEAR_DAMAGE:
                defaultColor = uiGraphicsSo.fearDamageColor;
                defaultDirection = uiGraphicsSo.damageTextVelocity;
                fadeTime = uiGraphicsSo.damageTextFadeTime;
                shakePositionStr = uiGraphicsSo.damageTextShakeStr;
                shakePositionDur = uiGraphicsSo.damageTextShakeDur;
                shakePositionVib = uiGraphicsSo.damageTextShakeVib;
                duration = uiGraphicsSo.damageTextDur;
                offsetRange = uiGraphicsSo.damageTextOffsetRange;
                zoomFadeDur = uiGraphicsSo.damageTextZoomFadeDur;
                defaultFontSize = 28;
                font = uiGraphicsSo.oxaniumBoldDamage;
                break;
            case TextType.GRIEF_DAMAGE:
                defaultColor = uiGraphicsSo.griefDamageColor;
                defaultDirection = uiGraphicsSo.damageTextVelocity;
                fadeTime = uiGraphicsSo.damageTextFadeTime;
                shakePositionStr = uiGraphicsSo.damageTextShakeStr;
                shakePositionDur = uiGraphicsSo.damageTextShakeDur;
                shakePositionVib = uiGraphicsSo.damageTextShakeVib;
                duration = uiGraphicsSo.damageTextDur;
                offsetRange = uiGraphicsSo.damageTextOffsetRange;
                zoomFadeDur = uiGraphicsSo.damageTextZoomFadeDur;
                defaultFontSize = 28;
                font = uiGraphicsSo.oxaniumBoldDamage;
                break;
            case TextType.PURE_DAMAGE:
                defaultColor = uiGraphicsSo.pureDamageColor;
                defaultDirection = uiGraphicsSo.damageTextVelocity;
                fadeTime = uiGraphicsSo.damageTextFadeTime;
                shakePositionStr = uiGraphicsSo.damageTextShakeStr;
                shakePositionDur = uiGraphicsSo.damageTextShakeDur;
                shakePositionVib = uiGraphicsSo.damageTextShakeVib;
                duration = uiGraphicsSo.damageTextDur;
                offsetRange = uiGraphicsSo.damageTextOffsetRange;
                zoomFadeDur = uiGraphicsSo.damageTextZoomFadeDur;
                defaultFontSize = 28;
                font = uiGraphicsSo.oxaniumBoldDamage;
                break;
            // Healing jitters between 0.1 and 0.4 to the right instead of the default range of 0
            // to 0.4.
            case TextType.HEAL:
                defaultColor = uiGraphicsSo.positiveGreen;
                defaultDirection = new(0f, 0.25f);
                fadeTime = 0.3f;
                duration = 1f;
                offsetRange = new(0.1f, 0.4f);
                defaultFontSize = 28;
                font = uiGraphicsSo.oxaniumBoldDamage;
                break;
            case TextType.POISON:
                defaultColor = uiGraphicsSo.highlightPink;
                defaultDirection = new(0f, 0.5f);
                fadeTime = 0.3f;
                duration = 1.5f;
                defaultFontSize = 22;
                font = uiGraphicsSo.oxaniumBoldDamage;
                break;
            case TextType.BUFF:
                defaultColor = uiGraphicsSo.positiveGreen;
                defaultDirection = new(0f, 0.5f);
                fadeTime = 0.3f;
                duration = 1.5f;
                defaultFontSize = 22;
                font = uiGraphicsSo.oxaniumBoldDamage;
                break;
            case TextType.DEBUFF:
                defaultColor = uiGraphicsSo.highlightPink;
                defaultDirection = new(0f, 0.5f);
                fadeTime = 0.3f;
                duration = 1.5f;
                defaultFontSize = 22;
                font = uiGraphicsSo.oxaniumBoldDamage;
                break;
            // Removal presets drift downward and use a smaller size and the plain bold font.
            case TextType.REMOVE_BUFF:
                defaultColor = uiGraphicsSo.positiveGreen;
                defaultDirection = new(0f, -0.5f);
                fadeTime = 0.3f;
                duration = 1f;
                defaultFontSize = 18;
                font = uiGraphicsSo.oxaniumBold;
                break;
            case TextType.REMOVE_DEBUFF:
                defaultColor = uiGraphicsSo.highlightPink;
                defaultDirection = new(0f, -0.5f);
                fadeTime = 0.3f;
                duration = 1f;
                defaultFontSize = 18;
                font = uiGraphicsSo.oxaniumBold;
                break;
            case TextType.REMOVE_MIXED:
                defaultColor = uiGraphicsSo.neutralYellow;
                defaultDirection = new(0f, -0.5f);
                fadeTime = 0.3f;
                duration = 1f;
                defaultFontSize = 18;
                font = uiGraphicsSo.oxaniumBold;
                break;
            case TextType.MIXED:
                defaultColor = uiGraphicsSo.neutralYellow;
                defaultDirection = new(0f, 0.5f);
                fadeTime = 0.3f;
                duration = 1.5f;
                defaultFontSize = 22;
                font = uiGraphicsSo.oxaniumBoldDamage;
                break;
            case TextType.MISS:
                defaultColor = uiGraphicsSo.labelGrey;
                defaultDirection = new(0f, 0.5f);
                fadeTime = 0.3f;
                duration = 1f;
                defaultFontSize = 18;
                font = uiGraphicsSo.oxaniumBoldTranspo;
                break;
            // Turn banners use scale 1 instead of 0.01 and stay still. With no font set, they fall
            // back to the drop-shadow font in DisplayTextRoutine.
            case TextType.NEW_TURN:
                defaultColor = uiGraphicsSo.titleWhite;
                defaultDirection = Vector2.zero;
                fadeTime = 0.3f;
                duration = 1f;
                defaultFontSize = 48;
                defaultScale = new Vector2(1f, 1f);
                break;
            case TextType.MIND_TURN:
                defaultColor = uiGraphicsSo.highlightPink;
                defaultDirection = Vector2.zero;
                fadeTime = 0.3f;
                duration = 1f;
                defaultFontSize = 48;
                defaultScale = new Vector2(1f, 1f);
                break;
            // Name and fight banners stay still because no direction is set. FIGHT has no font, so
            // it takes the fallback font.
            case TextType.MAP_NAME:
                defaultColor = uiGraphicsSo.lightBlue;
                fadeTime = 2f;
                duration = 2f;
                defaultFontSize = 120;
                defaultScale = new Vector2(1f, 1f);
                font = uiGraphicsSo.oxaniumBoldTextured;
                break;
            case TextType.BOSS_NAME:
                defaultColor = uiGraphicsSo.highlightPink;
                fadeTime = 1f;
                duration = 1f;
                defaultFontSize = 120;
                defaultScale = new Vector2(1f, 1f);
                font = uiGraphicsSo.oxaniumBoldTextured;
                break;
            case TextType.FIGHT:
                defaultColor = Color.white;
                fadeTime = 0.5f;
                duration = 1f;
                defaultFontSize = 120;
                defaultScale = new Vector2(1f, 1f);
                break;
        }

        #endregion
        TextObject textObject = textObjectPool.GetPrefabInstance();
        activeTextObjects.Add(textObject);

        // A non-negative widthLimit fixes the rect width and wraps the text inside it. The default
        // of -1 turns wrapping off, so the text stays on one line.
        if(widthLimit >= 0)
        {
            textObject.RectTransform.sizeDelta = new Vector2(widthLimit, 0);
            textObject.TextMesh.enableWordWrapping = true;
        }
        else
            textObject.TextMesh.enableWordWrapping = false;

        // Reparenting takes the object out from under the pool's transform. The pool's
        // ReleaseObject puts it back.
        if(isWorldChild)
            textObject.RectTransform.SetParent(worldCanvas);
        else
            textObject.RectTransform.SetParent(overlayCanvas);

        IEnumerator routine;
        if(entity != null)
        {
            // Places the text above the entity: the entity's transform position, plus the
            // converted sprite height upward, plus DISPLAY_OFFSET, all added to the caller's
            // offset.
            position += (Vector2)Singleton<IsometricWorldManager>.Instance.GetEntityTransform(entity.EID).Position + Vector2.up * entity.GraphicsComponent.ConvertedSpriteHeight + DISPLAY_OFFSET;
            // Adds random horizontal jitter within offsetRange. A zero range disables it.
            if(offsetRange != Vector2.zero)
            {
                position += new Vector2(Random.Range(offsetRange.x, offsetRange.y), 0);
            }

            // Check if the position generated collide with another DamageText's position
            bool isOk = false;
            // The check restarts from the beginning after every shift, because a raised position
            // may now clash with a text that was already checked. Example: an active text sits at
            // (0, 1.0) and a new one at (0.2, 1.05). They are 0.21 apart with a vertical gap of
            // 0.05, so the new text moves to (0.2, 1.28). The gap becomes 0.28, above 0.11, so the
            // position is accepted if nothing else clashes.
            while(!isOk)
            {
                isOk = true;
                foreach(TextObject go in activeTextObjects)
                {
                    if((go.RectTransform.anchoredPosition - position).magnitude <= MAX_X_DIST_BEFORE_AUTO_OFFSET
                        && Mathf.Abs(go.RectTransform.anchoredPosition.y - position.y) <= MAX_Y_DIST_BEFORE_AUTO_OFFSET)
                    {
                        position += AUTO_OFFSET;
                        isOk = false;
                        break;
                    }
                }
            }
        }
        // A null entry is added to activeRoutines, and the same null is passed to the routine as
        // e. The routine's final Remove(e) therefore takes one null entry back out, and
        // HideAllText skips null entries.
        routine = null;
        activeRoutines.Add(routine);
        routine = Singleton<CoroutineManager>.Instance.CallCoroutine(DisplayTextRoutine(textObject, position, defaultScale, text, defaultColor, defaultDirection, defaultFontSize, fadeTime, duration,
            routine, shakePositionStr, shakePositionDur, shakePositionVib, zoomFadeDur, fontAsset: font));
    }

    /// <summary>
    /// Applies text, size, font, position and scale to the pooled object, then starts the tweens
    /// that animate it and eventually release it. With fading enabled, the release happens in the
    /// fade-out's OnKill, which DOTween runs when that tween completes or is killed.
    /// </summary>
    private IEnumerator DisplayTextRoutine(TextObject textObject, Vector2 position, Vector2 scale, string text, Color color, Vector2 speed, int fontSize,
        float fadeTime, float duration, IEnumerator e, float shakePositionStr, float shakePositionDur, int shakePositionVib, float zoomFadeDur, TMP_FontAsset fontAsset = null)
    {
        if(fontAsset == null)
        {
            textObject.TextMesh.font = uiGraphicsSo.oxaniumMediumDropShadow;
        }
        else
        {
            textObject.TextMesh.font = fontAsset;
        }
        textObject.TextMesh.text = text;
        textObject.TextMesh.fontSize = fontSize;
        textObject.RectTransform.anchoredPosition = position;
        textObject.RectTransform.localScale = scale;

        // Moves the text by speed over fadeTime*2 + duration, which is the whole visible span. For
        // STUN that is 0.3*2 + 1.5 = 2.1 s.
        if(speed != Vector2.zero)
        {
            Tweener moveTweener = null;
            moveTweener = textObject.RectTransform
                .DOAnchorPos(position + speed, fadeTime * 2 + duration).OnComplete(() =>
                {
                    activeTweeners.Remove(moveTweener);
                });
            activeTweeners.Add(moveTweener);
        }

        textObject.RectTransform.gameObject.SetActive(true);
        // Fade-in runs from 0 to fadeTime, the text then holds full color for duration, and
        // fade-out starts after fadeTime + duration. For STUN: fade in over 0–0.3 s, hold until
        // 1.8 s, fully faded by 2.1 s.
        if(fadeTime > 0)
        {
            // Starts transparent so the fade-in begins from nothing.
            textObject.TextMesh.color = Color.clear;
            Tweener fadeInTween = textObject.TextMesh.DOColor(color, fadeTime);
            Tweener fadeOutTween = null;
            fadeOutTween = textObject.TextMesh
              .DOColor(Color.clear, fadeTime)
              .SetDelay(fadeTime + duration)
              .OnKill(() =>
              {
                  activeTweeners.Remove(fadeInTween);
                  activeTweeners.Remove(fadeOutTween);
                  activeTextObjects.Remove(textObject);
                  textObject.ReleaseObject();
              });
            activeTweeners.Add(fadeInTween);
            activeTweeners.Add(fadeOutTween);
        }
        else
        {
            // Only presets that leave fadeTime at 0, such as NONE, take this branch. The text
            // shows at full color at once and is released after duration seconds.
            textObject.TextMesh.color = color;
            yield return new WaitForSeconds(duration);
            activeTextObjects.Remove(textObject);
            textObject.ReleaseObject();
        }


        // Only the damage presets set a shake strength, taken from the graphics asset; a value of
        // 0 there disables the shake.
        if(shakePositionStr > 0)
        {
            Tweener shakeTweener =
                textObject.RectTransform.DOShakeRotation(shakePositionDur, shakePositionStr,
                shakePositionVib, 90, true);
            activeTweeners.Add(shakeTweener);
        }

        // Zooms from zero up to the scale set earlier, using its x component for all axes.
        if(zoomFadeDur > 0)
        {
            float maxScale = textObject.RectTransform.localScale.x;
            textObject.RectTransform.localScale = Vector3.zero;
            Tweener zoomTween = textObject.RectTransform.DOScale(maxScale, zoomFadeDur);
            activeTweeners.Add(zoomTween);
        }
        activeRoutines.Remove(e);
    }

    /// <summary>
    /// Stops every running text at once. It kills tracked tweens, releases objects the pool still
    /// counts as active, breaks tracked routines, and then empties the lists.
    /// </summary>
    public void HideAllText()
    {
        // Killing a fade-out runs OnKill, which removes entries from activeTweeners and
        // activeTextObjects while they are being walked. A copy of the tweener list is walked so
        // every tween is reached.
        foreach(Tweener tweener in activeTweeners.ToList())
        {
            tweener.TryKillTween();
        }
        // Killing a fade-out has already released its object and removed it from this list. The
        // IsObjectActive check stops any remaining object from being released twice, which the
        // pool would reject with a warning.
        foreach(TextObject to in activeTextObjects)
        {
            if(textObjectPool.IsObjectActive(to.id))
            {
                to.ReleaseObject();
            }
        }
        // Skips the null entries that DisplayTextInternal adds.
        foreach(IEnumerator routine in activeRoutines)
        {
            if(routine != null)
                Singleton<CoroutineManager>.Instance.BreakCoroutine(routine);
        }

        // Clearing drops any tweener or routine entries that remain, since the loops above do not
        // remove them.
        activeTweeners.Clear();
        activeTextObjects.Clear();
        activeRoutines.Clear();
    }

    #endregion

    #region Tooling Methods

    /// <summary>
    /// Maps an effect's alignment to a removal preset: offense gives REMOVE_DEBUFF, defense gives
    /// REMOVE_BUFF, and any other value gives REMOVE_MIXED.
    /// </summary>
    public TextType GetTextTypeFromAlignment(EffectAlignment alignment)
    {
        return alignment switch
        {
            EffectAlignment.Offense => TextType.REMOVE_DEBUFF,
            EffectAlignment.Defense => TextType.REMOVE_BUFF,
            _ => TextType.REMOVE_MIXED,
        };
    }
    #endregion
}
