using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// A synapse collection of the forge: one synapse kind with the number owned. Clicking it opens
/// the owned synapses of that kind; it is marked in use when they all are.
/// </summary>
public class SynapseItemCollectionDraggable : ItemDraggable<SynapseItem>
{
    private NeuralShapingSubMenu _neuralShapingMenu;
    private GameObject _inUseFeedback;
    private TextMeshProUGUI _countTm;
    private CanvasGroup _cg;

    protected override void OnPointerEnter()
    {
        _neuralShapingMenu.DisplaySynapseCollectionTooltip(this);
    }

    protected override void OnPointerExit()
    {
        _neuralShapingMenu.HideSynapseTooltip(Item);
    }

    protected override void OnPointerUpInternal(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left || Item.Count == 0) return;

        _neuralShapingMenu.DisplaySynapseInventory(this, Item.StoredData.Id, RT);
    }

    public void InitializeObject(GameObject gameObject, NeuralShapingSubMenu neuralShapingMenu, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager)
    {
        InitializeObjectInternal(gameObject, iconsSo, uiGraphicsSo, audioManager);

        _neuralShapingMenu = neuralShapingMenu;
        _cg = BaseGameObject.GetComponentInChildren<CanvasGroup>();
        _inUseFeedback = BaseGameObject.transform.Find("In use").gameObject;
        _inUseFeedback.SetActive(false);
        _countTm = BaseGameObject.transform.Find("Count").GetComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// item is the kind's template, whose Count is the number owned; a kind owned none of is
    /// dimmed.
    /// </summary>
    public override void AssignNewObject(SynapseItem item)
    {
        AssignNewItemInternal(GenericItem.eItemType.synapse, item);

        BaseGameObject.name = item.StoredData.Id + "_collection";
        _countTm.text = "x" + item.Count;
        _cg.alpha = item.Count > 0 ? 1f : 0.35f;
        NewIndicator?.SetActive(false);

        _neuralShapingMenu.UpdateSynapseObjectState(this);
    }

    public void ToggleIsInUseFeedback(bool state)
    {
        _inUseFeedback.SetActive(state);
    }
}
