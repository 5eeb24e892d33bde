/*
 * Pools inactive copies of one prefab, parented under this object. Get and Release wrap the base
 * pool. A released object is deactivated and reparented here before the base pool takes it back.
 */
using UnityEngine;

public class GameObjectFactory : ObjectPool<GameObject>
{
    [SerializeField]
    private GameObject _prefabToCreate;

    override protected GameObject CreateNewInstanceInternal()
    {
        // If the pool has not been set up yet, the first creation sets it up with a size of 5.
        if (_poolInitialized == false)
        {
            InitializePool(5);
        }

        GameObject instance = Instantiate(_prefabToCreate, this.transform);
        instance.gameObject.SetActive(false);

        return instance;
    }

    override protected void ReleaseInstanceInternal(GameObject instance)
    {
        instance.gameObject.SetActive(false);
        instance.transform.SetParent(this.transform);
        base.ReleaseInstanceInternal(instance);
    }

    public GameObject Get()
    {
        return GetInstance();
    }

    public void Release(GameObject item)
    {
        ReleaseInstance(item);
    }
}
