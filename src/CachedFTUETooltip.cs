/*
 * Holds a tooltip id, its displayed page and a callback, all set together by the constructor.
 */
#define ENABLE_LOGS

using DG.Tweening;
using UnityEngine;

public class CachedFTUETooltip
{
    public string id;
    public int displayedPage;
    public System.Action callback;

    public CachedFTUETooltip(string id, int displayedPage, System.Action callback)
    {
        this.id = id;
        this.displayedPage = displayedPage;
        this.callback = callback;
    }
}
