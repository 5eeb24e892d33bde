// Stand-in for DOTween's (DG.Tweening) enums: Ease, LoopType.
namespace DG.Tweening
{
    public enum Ease
    {
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo,
        InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack,
        /// <summary>
        /// DOTween also has INTERNAL_Zero and INTERNAL_Custom; this stub lacks them.
        /// </summary>
        InBounce, OutBounce, InOutBounce, Flash, InFlash, OutFlash, InOutFlash
    }

    public enum LoopType
    {
        Restart,
        Yoyo,
        Incremental
    }
}
