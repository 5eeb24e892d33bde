/*
 * Pools mosaic tiles built from one prefab, keeping idle tiles under the pool's own transform.
 * Initialize stores the references that tiles need and then fills the pool. Releasing a tile hides
 * it, moves it back under the pool, unsubscribes it from its entry and removes the entry from the
 * mosaic's map.
 */
using UnityEngine;

public class TransposerLogMosaicEntryPool : ObjectPool<TransposerLogMosaicItem>
{
    [SerializeField] private int _initialPoolCount;
    [SerializeField] private TransposerLogMosaicItem _logMosaicItemPrefab;
    private TransposerLogManager _transposerLogManager;
    private TransposerLogMosaic _transposerLogMosaic;
    private IconsScriptableObject _iconsSo;
    private PatientsScriptableObject _patientsSo;
    private DialogueScriptableObject _dialogueSo;

    public void Initialize(TransposerLogManager transposerLogManager, TransposerLogMosaic transposerLogMosaic,
        IconsScriptableObject iconsSo, PatientsScriptableObject patientsSo, DialogueScriptableObject dialogueSo)
    {
        _transposerLogManager = transposerLogManager;
        _transposerLogMosaic = transposerLogMosaic;
        _iconsSo = iconsSo;
        _patientsSo = patientsSo;
        _dialogueSo = dialogueSo;
        // The references are stored before this call, so any tile created through
        // CreateNewInstanceInternal is initialized with them.
        InitializePool(_initialPoolCount);
    }

    public TransposerLogMosaicItem Get()
    {
        return GetInstance();
    }
    
    public void Release(TransposerLogMosaicItem instance)
    {
        ReleaseInstance(instance);
    }
    
    public void ReleaseAllInstances()
    {
        ReleaseAll();
    }

    protected override TransposerLogMosaicItem CreateNewInstanceInternal()
    {
        var createdInstance = Instantiate(_logMosaicItemPrefab, transform);
        // New tiles start inactive, and the mosaic activates them once it has assigned an entry.
        createdInstance.gameObject.SetActive(false);
        createdInstance.Initialize(_transposerLogManager, _transposerLogMosaic, _iconsSo, _patientsSo, _dialogueSo);
        return createdInstance;
    }

    protected override void ReleaseInstanceInternal(TransposerLogMosaicItem instance)
    {
        // Keeps the mosaic's entry-to-tile map in step with the pool, so a released tile can no
        // longer be found by its entry.
        _transposerLogMosaic.TryRemoveFromEnabledList(instance.Entry);
        instance.gameObject.SetActive(false);
        instance.transform.SetParent(transform);
        instance.Release();
        base.ReleaseInstanceInternal(instance);
    }
}
