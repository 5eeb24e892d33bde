using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Contains a <see cref="RectTransform"/>, and a <see cref="Image"/> main component.
/// </summary>
public class RtAndImg
{
    public RectTransform rt;
    public Image img;

    public RtAndImg(RectTransform rt)
    {
        this.rt = rt;
        img = rt.GetComponent<Image>();
    }

    public RtAndImg() { }
}
/// <summary>
/// Object pool for <see cref="RtAndImg"/>.<br></br>
/// Used by <see cref="FormPreviewManager"/>.
/// </summary>
public class FormPreviewObjectPool : ObjectPool<RtAndImg>
{
    [SerializeField]
    private RectTransform _prefab;

    private void Awake()
    {
        // 162 instances are created up front, so typical previews avoid instantiating during play.
        InitializePool(162);
    }

    #region Methods
    /// <summary>
    /// Create a new instance of object.
    /// </summary>
    protected override RtAndImg CreateNewInstanceInternal()
    {
        GameObject obj = Instantiate(_prefab.gameObject, transform, false);
        RtAndImg result = new(obj.GetComponent<RectTransform>());
        result.rt.gameObject.SetActive(false);
        return result;
    }

    /// <summary>
    /// Releases an instance of object (in case of comeback or scene restart).
    /// </summary>
    protected override void ReleaseInstanceInternal(RtAndImg instance)
    {
        instance.rt.gameObject.SetActive(false);
        // Returned objects are moved back under the pool so they leave the preview's hierarchy.
        instance.rt.SetParent(transform);
    }
    /// <summary>
    /// Gets an object stored in the pool. Or if there are none, creates a new one.
    /// </summary>
    public RtAndImg GetObject()
        => GetInstance();
    /// <summary>
    /// Returns an object to the pool.
    /// </summary>
    public void ReleaseObject(RtAndImg instance)
        => ReleaseInstance(instance);
    #endregion
}
