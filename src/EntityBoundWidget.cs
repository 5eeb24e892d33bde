/*
 * Keeps a world-space UI graphic above a game entity and tears down its coroutine, tweens and
 * graphic when destroyed. UpdatePosition places the graphic over the entity's sprite, using the
 * sprite height and horizontal widget offset, and leaves objective entities untouched. Subclasses
 * add their own cleanup through DestroyWidgetInternal, which runs before the shared teardown.
 */
using UnityEngine;
using DG.Tweening;
using UIBaseKit;
using Mitevel;
using Mitevel.Coroutines;
using Mitevel.Logging;
using Mitevel.Measure;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class EntityBoundWidget : Widget
{
    protected Vector2 DISPLAY_OFFSET = new Vector2(0, .5f);

    protected IsometricTransform entityTransform = null;

    protected TranspositionEntity entity = null;

    public bool IsObjectiveEntity
    {
        get { return entity.IsObjective; }
        protected set { }
    }

    public bool IsPlayer
    {
        // A widget counts as the player's when its entity's EID equals the one the player accessor
        // reports.
        get { return entity.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid(); }
        protected set { }
    }

    public override void ToggleDisplay(bool isOn)
    {
        isDisplayed = isOn;
        graphicTransform.gameObject.SetActive(isOn);
    }

    protected Vector2 FromWorldToUI(Vector3 worldPosition)
    {
        // The screen point's depth component is dropped by the conversion to Vector2.
        return Camera.main.WorldToScreenPoint(worldPosition);
    }

    public override void DestroyWidget()
    {
        DestroyWidgetInternal();

        if (amw != null)
            Singleton<CoroutineManager>.Instance.StopCoroutine(amw);

        // The coroutine and tween list are inherited from Widget and start out null, so both are
        // checked before use.
        if(_activeTweens != null)
        {
            foreach (Tween t in _activeTweens)
            {
                if (t.IsActive())
                    t.Kill();
            }
            _activeTweens.Clear();
        }

        // The graphic object is destroyed last, after every tween that might still animate it has
        // been killed.
        GameObject.Destroy(graphicTransform.gameObject);
    }

    public virtual void DestroyWidgetInternal() { }

    public override void Initialize(RectTransform graphicTransform)
    {
        
    }

    protected virtual void UpdatePositionInternal() { }

    public virtual void UpdatePosition(bool localPositionOnly=false)
    {
        if (IsObjectiveEntity)
            return;

        if (localPositionOnly)
        {
            // Local mode places the graphic at the fixed offset relative to its parent instead of
            // tracking the entity.
            Vector3 offset = DISPLAY_OFFSET;
            graphicTransform.localPosition = new Vector3(offset.x, offset.y, -100);
            return;
        }

        // For an entity at (3, 2) with sprite height 1.5 and X offset 0.2, the graphic lands at
        // (3.2, 4), since 2 + 1.5 + 0.5 = 4.
        Vector3 spritePosition = entityTransform.Position + Vector3.up * entity.GraphicsComponent.ConvertedSpriteHeight + (Vector3)DISPLAY_OFFSET + Vector3.right * entity.GraphicsComponent.WidgetXOffset;
        
        graphicTransform.position = new Vector3(spritePosition.x, spritePosition.y, -100); //World space UI needs z to see the canvas
    }
}
