using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The icon of an item tile: the item's own icon, over the tier frame that synapses have.
/// Every item draggable finds it among its children and shows its item through Display.
/// </summary>
public class IconComponent : MonoBehaviour
{
    [SerializeField] private Image _mainImage;
    [SerializeField] private Image _frameImage;

    /// <summary>
    /// The icon comes from the icons SO by the item's icon id: skills, gear, form synapses;
    /// effect synapses show their effect's icon; ankhs and other simple items are found by data id.
    /// </summary>
    public void Display(GenericItem.eItemType type, IItem item, IconsScriptableObject iconsSo)
    {
        _frameImage.gameObject.SetActive(type == GenericItem.eItemType.synapse);

        switch (type)
        {
            case GenericItem.eItemType.skill:
                _mainImage.sprite = iconsSo.GetSkillIcon(item.GetIconId());
                break;
            case GenericItem.eItemType.synapse:
                Synapse synapse = (Synapse)item.GetItemizable();
                switch (synapse.Type)
                {
                    case SynapseType.FORM:
                        _frameImage.sprite = iconsSo.GetFormSynapseFrame(synapse.Tier);
                        _mainImage.sprite = iconsSo.GetFormSynapseIcon(item.GetIconId());
                        break;
                    case SynapseType.EFFECT:
                        _frameImage.sprite = iconsSo.GetEffectSynapseFrame(synapse.Tier);
                        _mainImage.sprite = iconsSo.GetEffectIcon(synapse.Effect.MethodName);
                        break;
                    default:
                        _frameImage.sprite = iconsSo.efficiencySynapseFrame;
                        _mainImage.sprite = iconsSo.GetEffectIcon(item.GetIconId());
                        break;
                }
                break;
            case GenericItem.eItemType.gear:
                _mainImage.sprite = iconsSo.GetGearItemIcon(item.GetIconId());
                break;
            case GenericItem.eItemType.currencyItem:
                _mainImage.sprite = iconsSo._currencyIcon;
                break;
            case GenericItem.eItemType.ankh:
                _mainImage.sprite = iconsSo.GetAnkhIcon(item.GetDataId());
                break;
            default:
                _mainImage.sprite = iconsSo.GetSimpleItemIcon(item.GetDataId());
                break;
        }
    }

    /// <summary>
    /// The image that stands for the item (dimmed or copied onto the dragged icon while it is
    /// dragged); a synapse's is its icon, not its frame.
    /// </summary>
    public Image GetMainImage(GenericItem.eItemType type)
    {
        return _mainImage;
    }
}
