/*
 * Pools inactive TextMeshPro text copies made from one template prefab and parented under this
 * object. Get and Release wrap the base pool. A release deactivates the text and reparents its
 * rectTransform here before handing it back.
 */
using TMPro;
using UnityEngine;
using Mitevel.Patterns;

public class TextTemplateFactory : ObjectPool<TextMeshProUGUI>
{
    [SerializeField]
    private TextMeshProUGUI _textMeshProTemplatePrefab;

    override protected TextMeshProUGUI CreateNewInstanceInternal()
    {
        // If the pool has not been set up yet, the first creation sets it up with a size of 5.
        if (_poolInitialized == false)
        {
            InitializePool(5);
        }

        var instance = Instantiate(_textMeshProTemplatePrefab, this.transform);
        instance.gameObject.SetActive(false);

        return instance;
    }

    override protected void ReleaseInstanceInternal(TextMeshProUGUI instance)
    {
        instance.gameObject.SetActive(false);
        instance.rectTransform.SetParent(this.transform);
        base.ReleaseInstanceInternal(instance);
    }

    public TextMeshProUGUI Get()
    {
        return GetInstance();
    }

    public void Release(TextMeshProUGUI item)
    {
        ReleaseInstance(item);
    }
}
