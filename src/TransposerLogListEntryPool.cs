/*
 * Pools the list's rows, creating them from one prefab under this object's transform. Initialize
 * must run before any Get, because new rows are initialized with the references it stores, and the
 * pool is filled at its end. Release puts a row back into a neutral state: it leaves the list's
 * dictionary, is hidden and re-parented here, and stops listening to its entry.
 */
using UnityEngine;

public class TransposerLogListEntryPool : ObjectPool<TransposerLogListItem>
{
    [SerializeField] private int _initialPoolCount;
    [SerializeField] private TransposerLogListItem _logListItemPrefab;

    private TransposerLogManager _transposerLogManager;
    private TransposerLogList _transposerLogList;
    private IconsScriptableObject _iconsSo;
    private PatientsScriptableObject _patientsSo;
    private DialogueScriptableObject _dialogueSo;

    public void Initialize(TransposerLogManager transposerLogManager, TransposerLogList transposerLogList, IconsScriptableObject iconsSo, PatientsScriptableObject patientsSo, DialogueScriptableObject dialogueSo)
    {
        _transposerLogManager = transposerLogManager;
        _transposerLogList = transposerLogList;
        _iconsSo = iconsSo;
        _patientsSo = patientsSo;
        _dialogueSo = dialogueSo;
        // The fields are set first because CreateNewInstanceInternal hands them to every new row.
        InitializePool(_initialPoolCount);
    }

    public TransposerLogListItem Get()
    {
        return GetInstance();
    }
    
    public void Release(TransposerLogListItem instance)
    {
        ReleaseInstance(instance);
    }

    public void ReleaseAllInstances()
    {
        ReleaseAll();
    }

    protected override TransposerLogListItem CreateNewInstanceInternal()
    {
        TransposerLogListItem listItem = Instantiate(_logListItemPrefab, transform);
        listItem.gameObject.SetActive(false);
        listItem.Initialize(_transposerLogManager, _transposerLogList, _iconsSo, _patientsSo, _dialogueSo);
        return listItem;
    }

    protected override void ReleaseInstanceInternal(TransposerLogListItem instance)
    {
        // Removing the entry here keeps TransposerLogList's map in step, whichever path released
        // the row.
        _transposerLogList.TryRemoveFromEnabledList(instance.Entry);
        instance.gameObject.SetActive(false);
        instance.transform.SetParent(transform);
        instance.Release();
        base.ReleaseInstanceInternal(instance);
    }
}
