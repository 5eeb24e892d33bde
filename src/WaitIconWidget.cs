/*
 * Wait indicator whose icon fades and glow scales back and forth forever, while the whole group
 * fades in or out over 0.2 seconds when toggled. Initialize looks up its child parts by name and
 * leaves the widget hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class WaitIconWidget : Widget
{
    private readonly Vector3 GLOW_SCALE = new Vector3(0.9f, 0.9f, 0f);

    private CanvasGroup _cg = null;
    private Image _waitIcon = null;
    private RectTransform _waitGlow = null;
    private Tween _tween = null;
    public bool isCurrentlyOn = false;

    public override void Initialize(RectTransform graphicTransform)
    {
        this.graphicTransform = graphicTransform;
        _cg = graphicTransform.GetComponent<CanvasGroup>();
        _waitIcon = graphicTransform.Find("Wait icon").GetComponent<Image>();
        _waitGlow = graphicTransform.Find("Wait icon glow").GetComponent<RectTransform>();

        // A loop count of -1 repeats without end, and these pulse tweens are not stored, so
        // toggling never stops them.
        _waitIcon.DOFade(.5f, 1f).SetLoops(-1, LoopType.Yoyo);
        _waitGlow.DOScale(GLOW_SCALE, 2f).SetLoops(-1, LoopType.Yoyo);
        // Marking it on first lets ToggleDisplay(false) get past its unchanged-state check and
        // hide the widget at start.
        isCurrentlyOn = true;
        ToggleDisplay(false);
    }

    public override void ToggleDisplay(bool isOn)
    {
        // Calls made before Initialize, or that ask for the current state, do nothing.
        if (_cg == null || graphicTransform == null || isOn == isCurrentlyOn)
            return;

        isCurrentlyOn = isOn;

        if (isOn)
        {
            // Killing the running fade keeps an unfinished hide from deactivating the object after
            // it has been shown again.
            if (_tween.IsActive())
                _tween.Kill();

            graphicTransform.gameObject.SetActive(true);
            // Resetting alpha makes every show fade up from fully transparent.
            _cg.alpha = 0;
            _tween = _cg.DOFade(1, .2f);
        }
        else
        {
            if (_tween.IsActive())
                _tween.Kill();

            _cg.alpha = 1;
            // The object is deactivated only once the fade-out finishes.
            _tween = _cg.DOFade(0, .2f).OnComplete(() => { graphicTransform.gameObject.SetActive(false); });
        }
    }

    public override void DestroyWidget()
    {
    }
}
