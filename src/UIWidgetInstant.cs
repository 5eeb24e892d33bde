/*
 * Drives one instant-skill icon through a small state machine. ChangeState records the new
 * InstantState and recolours the image, tweening with DOTween for non-player callers and setting
 * colours directly for players. ChangeBackFromRaycast returns either raycast state to Available,
 * and Destroy removes the icon's GameObject.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class UIWidgetInstant
{
    /// <summary>
    /// Punch added to the scale; Charged doubles both this and the duration, giving 0.5 over 0.4
    /// seconds.
    /// </summary>
    private readonly Vector3 PUNCH_SCALE = new Vector3(0.25f, 0.25f, 0.25f);
    private readonly float PUNCH_SCALE_DURR = 0.2f;

    private const float fadeOutTime = 0.1f;
    private const float fadeInTime = 0.05f;

    public Image image;
    public InstantState instantState;

    public UIWidgetInstant(Image image)
    {
        this.image = image;
        instantState = InstantState.Unavailable;
    }

    private void FadeImageIn(Sprite newSprite)
    {
        image.sprite = newSprite;
        image.DOFade(1f, fadeInTime);
    }

    public enum InstantState
    {
        Unavailable,
        Available,
        Used,
        Charged,
        Blocked,
        Valid_raycast,
        Invalid_raycast
    }

    /// <summary>
    /// Returns false without changes when the image is gone, or when the state is unchanged and
    /// overrideSameState is false; otherwise it returns true. With isPlayer, Unavailable and Used
    /// set dark grey at once and return early, and the Available and Charged punches are skipped.
    /// </summary>
    public bool ChangeState(InstantState newState, UIGraphicsScriptableObject uiGraphicsSo, bool overrideSameState = false, bool isPlayer = false)
    {
        if (image == null) return false;
        if (instantState == newState && !overrideSameState) return false;

        switch (newState)
        {
            case InstantState.Unavailable:
                instantState = InstantState.Unavailable;
                if (isPlayer)
                {
                    image.color = uiGraphicsSo.labelDarkGrey;
                    return true;
                }
                image.DOColor(uiGraphicsSo.labelDarkGrey, PUNCH_SCALE_DURR);
                break;

            case InstantState.Available:
                instantState = InstantState.Available;
                if (!isPlayer)
                {
                    image.transform.DOPunchScale(PUNCH_SCALE, PUNCH_SCALE_DURR, 10);
                }
                image.color = Color.white;
                break;

            case InstantState.Used:
                instantState = InstantState.Used;
                if (isPlayer)
                {
                    image.color = uiGraphicsSo.labelDarkGrey;
                    return true;
                }
                image.DOColor(uiGraphicsSo.labelDarkGrey, PUNCH_SCALE_DURR);
                break;

            case InstantState.Charged:
                instantState = InstantState.Charged;
                if (!isPlayer)
                {
                    image.transform.DOPunchScale(PUNCH_SCALE * 2, PUNCH_SCALE_DURR * 2, 10);
                }
                image.color = uiGraphicsSo.chargedInstant;
                break;

            // Blocked and both raycast states set their colour instantly whatever isPlayer is, and
            // both raycast states use the same red.
            case InstantState.Blocked:
                instantState = InstantState.Blocked;
                image.color = uiGraphicsSo.labelDarkGrey;
                break;

            case InstantState.Valid_raycast:
                instantState = InstantState.Valid_raycast;
                image.color = uiGraphicsSo.errorRed;
                break;

            case InstantState.Invalid_raycast:
                instantState = InstantState.Invalid_raycast;
                image.color = uiGraphicsSo.errorRed;
                break;
        }
        return true;
    }

    public void ChangeBackFromRaycast(UIGraphicsScriptableObject uiGraphicsSo)
    {
        // Passing isPlayer true makes the return to Available an instant white recolour with no
        // punch; no override is needed because the current state differs from Available.
        if (instantState is InstantState.Valid_raycast or InstantState.Invalid_raycast)
            ChangeState(InstantState.Available, uiGraphicsSo, false, true);
    }

    public void Destroy()
    {
        Object.Destroy(image.gameObject);
    }
}
