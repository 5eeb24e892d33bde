/*
 * Shows a label above an entity naming the action it is about to take, with a looping scale pulse
 * and turn count for delayed skills, and a colour flash, punch and fade when the action is cast.
 * Both DisplayActionText overloads and HideActionText first call CancelCurrentAnimation, then
 * start a new coroutine and store it in amw so the next call can break it. _imageTween holds the
 * canvas-group fade and _scaleTween the pulse or punch; whenever _scaleTween is killed, the
 * transform goes back to _baseScale. Initialize must run before any display call, since it
 * resolves the child components by name.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class ActionTextWidget : EntityBoundWidget
{
   private UIGraphicsScriptableObject _uiGraphicsSo;
   private CanvasGroup _cg;
   private TextMeshProUGUI _text;
   private Image _bg;
   private TextMeshProUGUI _delayedSkillText;
   private GameObject _targetGo;

   private Tween _imageTween;
   private Tween _scaleTween;
   private Vector3 _baseScale;
   private Vector3 _scaledScale;

   public override void Initialize(RectTransform graphicTransform)
   {
      // The offset is read before UpdatePosition below, which places the widget with it.
      DISPLAY_OFFSET = _uiGraphicsSo.actionTextWidgetOffset;
      this.graphicTransform = graphicTransform;
      _cg = graphicTransform.GetComponent<CanvasGroup>();
      _text = graphicTransform.GetComponentInChildren<TextMeshProUGUI>();
      _bg = graphicTransform.Find("Background").GetComponent<Image>();
      _delayedSkillText = graphicTransform.Find("Delayed skill").GetComponentInChildren<TextMeshProUGUI>();
      _targetGo = _delayedSkillText.transform.parent.Find("Targeted").gameObject;
      UpdatePosition();
      // Captured after positioning; every scale reset returns here. _scaledScale is the pulse
      // peak, so a base of (1, 1, 1) with a factor of 1.2 pulses up to (1.2, 1.2, 1.2).
      _baseScale = graphicTransform.localScale;
      _scaledScale = _baseScale * _uiGraphicsSo.actionTextWidgetDelayedSkillScaleFactor;
      ToggleDisplay(false);
   }

   public void DisplayActionText(SkillAction action, bool isDelayed)
   {
      CancelCurrentAnimation();
      amw = CoroutineManager.Instance.CallCoroutine(DisplayActionTextRoutine(action, isDelayed));
      return;

      IEnumerator DisplayActionTextRoutine(SkillAction action, bool isDelayed)
      {
         // When a label is already showing, it is hidden for the blink duration before the new
         // text appears, and a running pulse is stopped with the scale restored.
         if (isDisplayed)
         {
            ToggleDisplay(false);
            if (_scaleTween.IsActive())
            {
               _scaleTween.Kill();
               graphicTransform.localScale = _baseScale;
            }
            yield return new WaitForSeconds(_uiGraphicsSo.actionTextWidgetDisplayBlinkDur);
         }
         
         _text.text = action.Name;

         if (isDelayed)
         {
            // Bold rich-text turn count, e.g. a CastingDelay of 2 gives "<b>2 turn(s)</b>".
            _delayedSkillText.text = "<b>" + action.CastingDelay + " turn(s)</b>";
            _delayedSkillText.transform.parent.gameObject.SetActive(true);
            // Resetting first makes the infinite yoyo swing between _baseScale and _scaledScale;
            // it runs until CancelCurrentAnimation or HideOnCast kills it.
            graphicTransform.localScale = _baseScale;
            _scaleTween = graphicTransform.DOScale(_scaledScale, _uiGraphicsSo.actionTextWidgetDelayedSkillScaleDuration).SetLoops(-1, LoopType.Yoyo);
            _targetGo.SetActive(action.RetargetsOnCast);
         }
         else
         {
            _delayedSkillText.transform.parent.gameObject.SetActive(false);
         }

         ToggleDisplay(true);
         _imageTween = _cg.DOFade(1, _uiGraphicsSo.actionTextWidgetFadeInDur);
      }
   }
   
   public void DisplayActionText(InteractionAction action)
   {
      CancelCurrentAnimation();
      amw = CoroutineManager.Instance.CallCoroutine(DisplayInteractionActionTextRoutine(action));
      return;

      IEnumerator DisplayInteractionActionTextRoutine(InteractionAction action)
      {
         _text.text = "Interact";
         ToggleDisplay(true);
         _imageTween = _cg.DOFade(1, _uiGraphicsSo.actionTextWidgetFadeInDur);
         yield break;
      }
   }

   public void HideOnCast()
   {
      amw = CoroutineManager.Instance.CallCoroutine(HideOnCastRoutine());
   }

   /// <summary>
   /// Inverts the colours to a white background with black text, punches the scale for the lock
   /// duration, fades out, then restores the colours, hides, and sets alpha back to 1 so the next
   /// display starts visible.
   /// </summary>
   private IEnumerator HideOnCastRoutine()
   {
      _bg.color = Color.white;
      _text.color = Color.black;

      // A looping pulse is killed and the scale restored first, so the punch starts from the base
      // scale.
      if (_scaleTween.IsActive())
      {
         _scaleTween.Kill();
         graphicTransform.localScale = _baseScale;
      }
      _scaleTween = graphicTransform.DOPunchScale(new Vector3(0.1f, 0.1f, 0.1f), _uiGraphicsSo.actionTextWidgetLockDur, 10, 1);
      yield return new WaitForSeconds(_uiGraphicsSo.actionTextWidgetLockDur);
      if (_cg != null)
      {
         _imageTween = _cg.DOFade(0, _uiGraphicsSo.actionTextWidgetFadeOutDur);
      }
      yield return new WaitForSeconds(_uiGraphicsSo.actionTextWidgetFadeOutDur);
      
      if (_bg != null)
      {
         _bg.color = Color.black;
         _text.color = Color.white;
         ToggleDisplay(false);
         _cg.alpha = 1f;
      }
   }
   
   public void HideActionText()
   {
      CancelCurrentAnimation();
      amw = CoroutineManager.Instance.CallCoroutine(HideActionTextRoutine());
      return;

      IEnumerator HideActionTextRoutine()
      {
         // Only the alpha is faded; the widget is not toggled off and stays active at zero alpha
         // until the next display.
         _imageTween = _cg.DOFade(0, _uiGraphicsSo.actionTextWidgetFadeOutDur);
         yield break;
      }
   }

   /// <summary>
   /// Does nothing until a routine has been started. The colour and alpha resets undo what
   /// HideOnCast changes.
   /// </summary>
   private void CancelCurrentAnimation()
   {
      if (amw != null)
      {
         _bg.color = Color.black;
         _text.color = Color.white;
         _cg.alpha = 1f;
         if (_imageTween.IsActive())
         {
            _imageTween.Kill();
         }
         if (_scaleTween.IsActive())
         {
            _scaleTween.Kill();
            graphicTransform.localScale = _baseScale;
         }

         CoroutineManager.Instance.BreakCoroutine(amw);
      }
   }
   protected override void UpdatePositionInternal()
   {
      DISPLAY_OFFSET = _uiGraphicsSo.actionTextWidgetOffset;
   }

   /// <summary>
   /// With localPositionOnly, the offset is used as the local position. Otherwise the world
   /// position is the entity position raised by the sprite height, plus the offset and the
   /// horizontal widget offset, e.g. entity (2, 1), height 1.5, offset (0, 0.2), x offset 0.1 gives
   /// (2.1, 2.7, -100).
   /// </summary>
   public override void UpdatePosition(bool localPositionOnly = false)
   {
      if (localPositionOnly)
      {
         Vector3 position = DISPLAY_OFFSET;
         graphicTransform.localPosition = new Vector3(position.x, position.y, -100);
      }
      else
      {
         Vector3 pos = entityTransform.Position + Vector3.up * entity.GraphicsComponent.ConvertedSpriteHeight + (Vector3)DISPLAY_OFFSET + Vector3.right * entity.GraphicsComponent.WidgetXOffset;
         graphicTransform.position = new Vector3(pos.x, pos.y, -100);
      }
   }

   public ActionTextWidget(TranspositionActor entity, IsometricTransform entityTransform,
      UIGraphicsScriptableObject uiGraphicsSo)
   {
      Type = "Action text widget";
      this.entity = entity;
      this.entityTransform = entityTransform;
      _uiGraphicsSo = uiGraphicsSo;
   }
}
