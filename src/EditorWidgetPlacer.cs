/*
 * Positions a character's overlay widgets around its skeleton transform. It computes one container
 * point from the sprite height, a horizontal offset and the offsets held in _uiGraphicsSo, then
 * places each widget at that point plus the widget's own offset.
 */
using UnityEngine;

[ExecuteInEditMode]
public class EditorWidgetPlacer : MonoBehaviour
{
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private Transform _skeletonAnimationTransform;
    [SerializeField] private Transform _healthWidgetTransform;
    [SerializeField] private Transform _instantsWidgetTransform;
    [SerializeField] private Transform _lastingEffectWidgetTransform;
    [SerializeField] private Transform _actionTextWidget;
    [SerializeField] private Transform _dialogueTextWidget;
    [SerializeField] private Transform _lineRendererTarget;

    public void UpdateWidgetPosition(float spriteHeight, float xOffset, float lineRendererYOffset)
    {
        // Only the skeleton transform is checked here; every other reference must already be
        // assigned.
        if (_skeletonAnimationTransform == null)
        {
            return;
        }

        // Example: skeleton at (0, 0), spriteHeight 2, xOffset 0.5 and container offset (0.1, 0.3)
        // give (-0.4, 2.3); storing the result as a Vector2 drops the skeleton's z.
        Vector2 widgetContainerPosition = _skeletonAnimationTransform.position
                                    + Vector3.up * spriteHeight
                                    + Vector3.left * xOffset
                                    + Vector3.up * _uiGraphicsSo.widgetContainerOffset.y 
                                    + Vector3.right * _uiGraphicsSo.widgetContainerOffset.x;

        _healthWidgetTransform.position = widgetContainerPosition + _uiGraphicsSo.healthWidgetOffset;
        _instantsWidgetTransform.position = widgetContainerPosition + _uiGraphicsSo.instantWidgetOffset;
        _lastingEffectWidgetTransform.position = widgetContainerPosition + _uiGraphicsSo.lastingEffectWidgetOffset;
        _actionTextWidget.position = widgetContainerPosition + _uiGraphicsSo.actionTextWidgetOffset;
        _dialogueTextWidget.position = widgetContainerPosition + _uiGraphicsSo.dialogueWidgetOffset;

        // The line target sits halfway up the sprite, raised by lineRendererYOffset, and keeps the
        // skeleton's z.
        _lineRendererTarget.position = _skeletonAnimationTransform.position + Vector3.up * spriteHeight * 0.5f + new Vector3(0, lineRendererYOffset, 0);
    }
}
