/*
 * Shows a tooltip over the targeted tile with the hovered action's name, its AP, awareness, HP and
 * instability costs and, when the action cannot be used, a localized hint. Update first hides at
 * once if an earlier routine was started, then runs UpdateRoutine, which picks a display method
 * from the action's runtime type and validity and then places the widget over the target tile with
 * offsets that depend on the targeted entity. Hide either hides immediately or, with animateOut,
 * runs HideRoutine, a colour flash, punch and fade. During that animation, _hideRoutineInProgress
 * makes other Hide calls return early unless they override it, and hideTweens keeps its tweens so
 * KillHideRoutine can stop them.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using TMPro;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class ActionValidityWidget : Widget
{
   private UIGraphicsScriptableObject _uiGraphicsSo;
   private TextMeshProUGUI _actionName;
   private TextMeshProUGUI _actionApCost;
   private TextMeshProUGUI _actionAwCost;
   private TextMeshProUGUI _actionHpCost;
   private TextMeshProUGUI _actionInstabilityCost;
   private LocalizeStringEvent _actionHints;
   private Transform _awarenessTransform;
   private Transform _errorTransform;
   private Image _costBg;
   private Image _bg;
   private CanvasGroup _cg;

   /// <summary>
   /// Routine started by Update; the next Update checks it to decide whether to hide first.
   /// </summary>
   private IEnumerator coroutineInProgress;
   private IEnumerator hideRoutineInProgress;
   private List<Tween> hideTweens = new List<Tween>();
   /// <summary>
   /// True from the start of an animated hide until HideRoutine ends or an immediate Hide clears
   /// it.
   /// </summary>
   private bool _hideRoutineInProgress;
   
   private float _scaleFactor = 1f;

   public ActionValidityWidget(RectTransform graphicTransform, UIGraphicsScriptableObject uiGraphicsSo)
   {
      _uiGraphicsSo = uiGraphicsSo;
      
      this.graphicTransform = graphicTransform;

      // Each lookup needs the named child to exist in the prefab hierarchy.
      _actionName = graphicTransform.Find("Action name").GetComponent<TextMeshProUGUI>();
      _errorTransform = graphicTransform.Find("Error");
      // The hint text sits under Error/Error, while hint visibility toggles the outer Error
      // object.
      _actionHints = _errorTransform.Find("Error").GetComponent<LocalizeStringEvent>();
      Transform apCostTransform = graphicTransform.Find("Ap cost");
      _actionApCost = apCostTransform.Find("Ap cost").GetComponent<TextMeshProUGUI>();
      // Background of the AP cost, recoloured by ToggleHint.
      _costBg = apCostTransform.Find("Bg").GetComponent<Image>();
      _awarenessTransform = graphicTransform.Find("Awareness");
      _actionAwCost = _awarenessTransform.Find("Awareness cost").GetComponent<TextMeshProUGUI>();
      _actionHpCost = graphicTransform.Find("Hp cost").Find("Hp cost").GetComponent<TextMeshProUGUI>();
      _actionInstabilityCost = graphicTransform.Find("Instability cost").Find("Instability cost")
         .GetComponent<TextMeshProUGUI>();
      
      _cg = graphicTransform.GetComponent<CanvasGroup>();
      _bg = graphicTransform.Find("Action bg").GetComponent<Image>();
   }
   
   /// <summary>
   /// The graphic was already bound in the constructor, so this only hides the widget.
   /// </summary>
   public override void Initialize(RectTransform graphicTransform) 
   {
      ToggleDisplay(false);
   }

   public override void DestroyWidget()
   {
   }

   /// <summary>
   /// Alpha goes back to 1 on every toggle, so a fade left by HideRoutine does not carry into the
   /// next show.
   /// </summary>
   public override void ToggleDisplay(bool isOn)
   {
      isDisplayed = isOn;
      graphicTransform.gameObject.SetActive(isOn);
      _cg.alpha = 1;
   }

   /// <summary>
   /// If a routine was started, this hides instantly first, with overrideHideRoutine set so that
   /// even a running hide animation is stopped. UpdateRoutine takes isConfirmation before
   /// isOutOfCombat, the reverse of this method's order.
   /// </summary>
   public void Update(Action action, TranspositionEntity targetEntity, bool isOutOfCombat, bool isConfirmation, float heightOffset = 0f)
   {
      if (coroutineInProgress != null)
      {
         Hide(false, true);
      }
      coroutineInProgress = CoroutineManager.Instance.CallCoroutine(UpdateRoutine(action, targetEntity, isConfirmation, isOutOfCombat, heightOffset));
   }

   /// <summary>
   /// Breaks the update routine and any hide animation. Without animateOut, it resets the colours,
   /// hides and clears the flag at once. With animateOut, the animated hide starts only while the
   /// widget is displayed; otherwise the call ends after the stops.
   /// </summary>
   public void Hide(bool animateOut = false, bool overrideHideRoutine = false)
   {
      if (_hideRoutineInProgress && !overrideHideRoutine)
         return;
      
      if (coroutineInProgress != null)
      {
         CoroutineManager.Instance.BreakCoroutine(coroutineInProgress);
      }

      if (hideRoutineInProgress != null || hideTweens.Count > 0)
      {
         KillHideRoutine();
      }

      
      if (!animateOut)
      {
         _bg.color = Color.black;
         _actionName.color = Color.white;
         ToggleDisplay(false);
         _hideRoutineInProgress = false;
         return;
      }
      if (isDisplayed)
      {
         _hideRoutineInProgress = true;
         hideRoutineInProgress = CoroutineManager.Instance.CallCoroutine(HideRoutine());
      }
   }

   /// <summary>
   /// Flashes a white background with black text, punches the scale by the configured power over
   /// the lock duration, then fades over the fade-out duration, and finally restores the black
   /// background, white text and hidden state. Its tweens go into hideTweens so an interrupting
   /// Hide can kill them.
   /// </summary>
   IEnumerator HideRoutine()
   {
      _bg.color = Color.white;
      _actionName.color = Color.black;
      hideTweens.Add(graphicTransform.DOPunchScale(_uiGraphicsSo.actionValidityWidgetPunchScalePower, _uiGraphicsSo.actionValidtyWidgetLockDur, 10, 1));
      yield return new WaitForSeconds(_uiGraphicsSo.actionValidtyWidgetLockDur);
      hideTweens.Add(_cg.DOFade(0, _uiGraphicsSo.actionValidityWidgetFadeOutDur));
      yield return new WaitForSeconds(_uiGraphicsSo.actionValidityWidgetFadeOutDur);
      _bg.color = Color.black;
      _actionName.color = Color.white;
      ToggleDisplay(false);
      _hideRoutineInProgress = false;
   }

   /// <summary>
   /// Kills only tweens that are still active, then clears the list so it does not grow across
   /// hides.
   /// </summary>
   private void KillHideRoutine()
   {
      if (hideRoutineInProgress != null)
      {
         CoroutineManager.Instance.BreakCoroutine(hideRoutineInProgress);
      }       
      if (hideTweens.Count > 0)
      {
         foreach (var tween in hideTweens)
         {
            if (tween.IsActive())
            {
               tween.Kill();
            }
         }
         hideTweens.Clear();
      }
   }

   /// <summary>
   /// Types are compared exactly, so only InteractionAction and MovementAction themselves take
   /// their branches. Anything else, including subclasses of those two, is handled as a
   /// SkillAction.
   /// </summary>
   private IEnumerator UpdateRoutine(Action action, TranspositionEntity targetEntity, bool isConfirmation, bool isOutOfCombat, float heightOffset)
   {
      if (action.GetType() == typeof(InteractionAction))
      {
         DisplayInteractionAction((InteractionAction)action, isOutOfCombat);
      }
      else if (action.GetType() == typeof(MovementAction))            
      {
         DisplayMovementAction((MovementAction)action, isConfirmation, isOutOfCombat);
      }
      else
      {
         DisplaySkillAction((SkillAction)action);
      }

      // Positioning is skipped when the widget is inactive in the hierarchy, as after a hide.
      if (!graphicTransform.gameObject.activeInHierarchy)
      {
         yield break;
      }
      
      // The starting point is the target tile's isometric position, plus the fixed widget offset
      // and any heightOffset.
      Vector2 pos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(action.TargetPosition.x, action.TargetPosition.y, 1);
      pos += _uiGraphicsSo.actionValidityWidgetOffset;
      if (heightOffset != 0)
      {
         pos += new Vector2(0, heightOffset);
      }
      // Offsets stack. A controlled target other than the player's entity adds the entity offset
      // unless it is an objective, plus another offset when its controller has a pending delayed
      // action. Any target with an unlock condition adds the unlockable offset. E.g. tile (3, 2),
      // widget offset (0, 0.5), heightOffset 0.25 and entity offset (0, 0.4) give (3, 3.15).
      if (targetEntity != null && targetEntity.IsControlled && targetEntity.EID != PlayerEntityAccessor.Instance.GetPlayerEid())
      {
         if (!targetEntity.IsObjective)
         {
            pos += _uiGraphicsSo.extraActionValidityWidgetOffsetIfRaycastingEntity;
         }

         if (((TranspositionActor)targetEntity).Controller.PendingDelayedAction != null)
         {
            pos += _uiGraphicsSo.extraActionValidityWidgetOffsetIfRaycastingDelayedCharged;
         }
      }

      if (targetEntity != null && targetEntity.StatusComponent.UnlockCondition != null)
      {
         pos += _uiGraphicsSo.extraActionValidityWidgetOffsetIfRaycastingUnlockable;
      }
      graphicTransform.position = pos;
   }
   
   /// <summary>
   /// The factor is applied only here, so a new factor takes effect on the next SetScale call; a
   /// factor of 0.8 turns (1, 1, 1) into (0.8, 0.8, 0.8).
   /// </summary>
   public void SetScale(Vector3 scale)
   {
      graphicTransform.localScale = scale * _scaleFactor;
   }

   public void SetScaleFactor(float scaleFactor)
   {
      _scaleFactor = scaleFactor;
   }
   
   /// <summary>
   /// VALID shows the name and costs and clears the hint. INVALID_TARGET and INVALID_TILE hide
   /// immediately. The other handled failures show the name, costs and a hint key. The remaining
   /// listed validities and any unlisted ones make no changes.
   /// </summary>
   private void DisplayInteractionAction(InteractionAction action, bool isOutOfCombat)
   {
      switch (action.Validity)
      {
         case ActionValidity.VALID:
            _actionName.text = LocUtility.Instance.GetLocStringText(action.Interaction.InteractionName);
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, isOutOfCombat);
            ToggleName(true);
            // Clearing the hint also returns the cost background to blue; without this, a hint
            // from an earlier update would stay visible.
            ToggleHint(false);
            ToggleDisplay(true);
            break;
         case ActionValidity.INVALID_TARGET:
            Hide();
            break;
         case ActionValidity.INVALID_TILE:
            Hide();
            break;
         case ActionValidity.OUT_OF_RANGE:
            _actionName.text = LocUtility.Instance.GetLocStringText(action.Interaction.InteractionName);
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, isOutOfCombat);
            // DisplayActionHint also shows the error block and turns the cost background red.
            DisplayActionHint("invalidAction_outOfRange");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.INSUFFICIENT_AP:
            _actionName.text = LocUtility.Instance.GetLocStringText(action.Interaction.InteractionName);
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, isOutOfCombat);
            DisplayActionHint("invalidAction_notEnoughAp");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.INSUFFICIENT_HP:
            _actionName.text = LocUtility.Instance.GetLocStringText(action.Interaction.InteractionName);
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, isOutOfCombat);
            DisplayActionHint("invalidAction_notEnoughHp");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.TOO_UNSTABLE:
            _actionName.text = LocUtility.Instance.GetLocStringText(action.Interaction.InteractionName);
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, isOutOfCombat);
            DisplayActionHint("invalidAction_tooUnstable");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.IN_COOLDOWN:
            _actionName.text = LocUtility.Instance.GetLocStringText(action.Interaction.InteractionName);
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, isOutOfCombat);
            DisplayActionHint("invalidAction_inCooldown");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.LOCKED:
            _actionName.text = LocUtility.Instance.GetLocStringText(action.Interaction.InteractionName);
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, isOutOfCombat);
            DisplayActionHint("invalidAction_locked");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         // No change is made here, so the widget keeps whatever state Update left it in.
         case ActionValidity.INVALID_PATH:
            break;
         case ActionValidity.INSUFFICIENT_AWARENESS:
            break;
         case ActionValidity.ROOTED:
            break;
         case ActionValidity.LOS:
            break;
         case ActionValidity.GROUNDED:
            break;
         default:
            return;
      }
   }

   /// <summary>
   /// A valid move is labelled as a confirmation when isConfirmation is set, and otherwise as a
   /// move; invalid moves always use the move label.
   /// </summary>
   private void DisplayMovementAction(MovementAction action, bool isConfirmation, bool isOutOfCombat)
   {
      switch (action.Validity)
      {
         case ActionValidity.VALID:
            _actionName.text = isConfirmation ? LocUtility.Instance.GetLocStringText("label_confirm") : LocUtility.Instance.GetLocStringText("label_moveAction");
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, isOutOfCombat);
            ToggleName(true);
            ToggleHint(false);
            ToggleDisplay(true);
            break;            
         case ActionValidity.INSUFFICIENT_AP:
            _actionName.text = LocUtility.Instance.GetLocStringText("label_moveAction");
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, isOutOfCombat);
            DisplayActionHint("invalidAction_notEnoughAp");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.ROOTED:
            _actionName.text = LocUtility.Instance.GetLocStringText("label_moveAction");
            DisplayActionHint("invalidAction_rooted");
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, isOutOfCombat);
            ToggleName(true);
            ToggleDisplay(true);
            break;
         // Unreachable or unusable destinations hide the tooltip instead of showing a hint.
         case ActionValidity.INVALID_PATH:
            Hide();
            break;
         case ActionValidity.INVALID_TARGET:
            Hide();
            break;
         case ActionValidity.INVALID_TILE:
            Hide();
            break;
         case ActionValidity.OUT_OF_RANGE:
            break;
         case ActionValidity.INSUFFICIENT_AWARENESS:
            break;
         default:
            return;
      }
   }

   /// <summary>
   /// The name is set before the switch, even for cases that then hide or change nothing. Skills
   /// never pass isOutOfCombat, so their AP and awareness costs show whenever they are positive.
   /// </summary>
   private void DisplaySkillAction(SkillAction action)
   {
      string name = action.Name;
      _actionName.text = name;           
      switch (action.Validity)
      {
         case ActionValidity.VALID:
            // Only a valid skill passes IsApCostReduced; every other case leaves it false, which
            // sets the AP text back to white.
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, false, action.IsApCostReduced);
            ToggleName(true);
            ToggleHint(false);
            ToggleDisplay(true);
            break;
         case ActionValidity.INSUFFICIENT_AP:
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, false);
            DisplayActionHint("invalidAction_notEnoughAp");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.INSUFFICIENT_AWARENESS:
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, false);
            DisplayActionHint("invalidAction_notEnoughAwareness");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.INSUFFICIENT_HP:
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, false);
            DisplayActionHint("invalidAction_notEnoughHp");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.TOO_MANY_IMPULSES:
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, false);
            DisplayActionHint("invalidAction_tooManyImpulses");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.TOO_UNSTABLE:
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, false);
            DisplayActionHint("invalidAction_tooUnstable");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         // Without a path, the AP and awareness costs are hidden directly, without calling
         // DisplayActionCost.
         case ActionValidity.INVALID_PATH:
            ToggleAwarenessCost(false);
            ToggleInstantCost(false);
            DisplayActionHint("invalidAction_cannotReach");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.LOS:
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, false);
            DisplayActionHint("invalidAction_lineOfSight");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.INVALID_TARGET:
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, false);
            DisplayActionHint("invalidAction_wrongTargetType");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.INVALID_TILE:
            Hide();
            break;
         case ActionValidity.OUT_OF_RANGE:
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, false);
            DisplayActionHint("invalidAction_outOfRange");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.ROOTED:
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, false);
            DisplayActionHint("invalidAction_rooted");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.GROUNDED:
            DisplayActionCost(action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, false);
            DisplayActionHint("invalidAction_grounded");
            ToggleName(true);
            ToggleDisplay(true);
            break;
         case ActionValidity.IN_COOLDOWN:
            break;
         case ActionValidity.LOCKED:
            break;
         default:
            return;
      }
   }
   
   /// <summary>
   /// Swaps the localization key on the hint's LocalizeStringEvent, then shows the hint.
   /// </summary>
   private void DisplayActionHint(string key)
   {
      LocUtility.Instance.UpdateLocKey(_actionHints, key, false);
      ToggleHint(true);
   }
   
   /// <summary>
   /// Each cost element shows only when its value is above zero; AP and awareness are also hidden
   /// when isOutOfCombat is true. HP is shown as a percentage, so 15 becomes "15%". The AP colour
   /// is set on every call that shows it: gold when reducedApCost is true, white otherwise. HP and
   /// instability toggle their parent object, while AP toggles only its text.
   /// </summary>
   private void DisplayActionCost(int instantCost, int awarenessCost, int hpCost, int instabilityCost, bool isOutOfCombat, bool reducedApCost = false)
   {
      if (hpCost <= 0)
      {
         _actionHpCost.transform.parent.gameObject.SetActive(false);
      }
      else
      {
         _actionHpCost.text = hpCost + "%";
         _actionHpCost.transform.parent.gameObject.SetActive(true);
      }
      if (instabilityCost <= 0)
      {
         _actionInstabilityCost.transform.parent.gameObject.SetActive(false);
      }
      else
      {
         _actionInstabilityCost.text = instabilityCost.ToString();
         _actionInstabilityCost.transform.parent.gameObject.SetActive(true);
      }
      if (instantCost <= 0 || isOutOfCombat)
      {
         ToggleInstantCost(false);
      }
      else
      {
         _actionApCost.text = instantCost.ToString();
         _actionApCost.color = reducedApCost ? _uiGraphicsSo.objectiveGold : Color.white;
         ToggleInstantCost(true);
      }
      if (awarenessCost <= 0 || isOutOfCombat)
      {
         ToggleAwarenessCost(false);
      }
      else
      {
         _actionAwCost.text = awarenessCost.ToString();
         ToggleAwarenessCost(true);
      }
   }

   private void ToggleName(bool state)
   {
      _actionName.gameObject.SetActive(state);
   }
   
   /// <summary>
   /// Only the AP text object is toggled; its background under the same parent stays as it is.
   /// </summary>
   private void ToggleInstantCost(bool state)
   {
      _actionApCost.gameObject.SetActive((state));
   }
   
   private void ToggleAwarenessCost(bool state)
   {
      _awarenessTransform.gameObject.SetActive(state);
   }
   
   /// <summary>
   /// The cost background follows the hint: errorRed while a hint is shown, highlightBlue
   /// otherwise.
   /// </summary>
   private void ToggleHint(bool state)
   {
      _errorTransform.gameObject.SetActive(state);
      _costBg.color = state ? _uiGraphicsSo.errorRed : _uiGraphicsSo.highlightBlue;
   }
   
   private Vector2 ConvertMouseToUiPos(Vector2 mousePos)
   {
      return new Vector2(mousePos.x - Screen.width/2, mousePos.y - Screen.height / 2);
   }
}
