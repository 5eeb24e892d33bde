/*
 * Pools inactive header items for the transposer log update panel, built from one prefab and
 * parented under this object. Get and Release wrap the base pool. A release deactivates the item
 * and reparents it here before the base pool takes it back.
 */
using UnityEngine;

public class TransposerLogUpdatePanelHeaderItemFactory : ObjectPool<TransposerLogUpdatePanelHeaderItem>
{
    [SerializeField]
    private TransposerLogUpdatePanelHeaderItem _prefab;

    override protected TransposerLogUpdatePanelHeaderItem CreateNewInstanceInternal()
    {
        // If the pool has not been set up yet, the first creation sets it up with a size of 5.
        if (_poolInitialized == false)
        {
            InitializePool(5);
        }

        TransposerLogUpdatePanelHeaderItem instance = Instantiate(_prefab, this.transform);
        instance.gameObject.SetActive(false);

        return instance;
    }

    override protected void ReleaseInstanceInternal(TransposerLogUpdatePanelHeaderItem instance)
    {
        instance.gameObject.SetActive(false);
        instance.transform.SetParent(this.transform);
        base.ReleaseInstanceInternal(instance);
    }

    public TransposerLogUpdatePanelHeaderItem Get()
    {
        return GetInstance();
    }

    public void Release(TransposerLogUpdatePanelHeaderItem item)
    {
        ReleaseInstance(item);
    }
}
