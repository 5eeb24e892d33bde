/*
 * Drives one inventory slot that shows a generic item and its hover tooltip, on top of the
 * ItemDraggable base. InitializeObject must run first: it wires the shared tooltip widgets, game
 * state and positioning parameters and finds the child labels on the slot object. AssignNewObject
 * then binds an item, caches its typed data in the field for its type, sets the count, in-use,
 * in-skillset and enhance labels, and tints the quality background. Pointer enter and exit pick
 * the tooltip widget by item type, and gear can also show the matching equipped gear for
 * comparison.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Mitevel.Transposition;
using static UIGraphicsScriptableObject;

public class GenericItemDraggable : ItemDraggable<GenericItem>
{
    /// <summary>
    /// Null until InitializeObject runs; taken from the slot object passed there.
    /// </summary>
    public CanvasGroup CG { private set; get; }
    /// <summary>
    /// Replaced in InitializeObject by the graphics asset's generic tooltip offset.
    /// </summary>
    private Vector2 TOOLTIP_OFFSET = new Vector2(0, 140);

    // tooltips handling
    protected SynapseTooltipWidget _synapseTooltip;
    protected SkillItemTooltipWidget _skillTooltip;
    protected CurrencyItemTooltipWidget _currencyTooltip;
    protected SimpleItemTooltipWidget _simpleItemTooltip;
    protected GearTooltipWidget _gearTooltip;
    /// <summary>
    /// Second gear tooltip, used for the equipped item the hovered gear is compared against;
    /// OnPointerExit checks it for null.
    /// </summary>
    protected GearTooltipWidget _equippedGearTooltip;
    /// <summary>
    /// Anchors the equipped-gear tooltip with left alignment, while _autoPositionParameters uses
    /// right alignment for the main tooltip; both are set in InitializeObject.
    /// </summary>
    protected UIUtility.AutoPositionParameters _equippedGearAutoposParameters;

    /// <summary>
    /// When true, the equipped-gear tooltip starts from the main tooltip's parameters and is pushed
    /// right by the main tooltip's width plus 50, instead of using the left-aligned parameters.
    /// </summary>
    public bool HorizontalOffsetAutoPositioningOfSecondaryTooltip { get; set; } = false;
    /// <summary>
    /// When false, hovering gear shows only the gear's own tooltip with no equipped comparison.
    /// </summary>
    public bool DisplaySecondaryTooltip { get; set; } = true;

    protected SynapseItem _synapseItem;
    protected SkillItem _skillItem;
    protected SimpleItem _simpleItem;
    protected GearItem _gearItem;
    private GameObject _countObj;
    private TextMeshProUGUI _countTextMesh;
    private TextMeshProUGUI _enhanceLvl;
    /// <summary>
    /// Displayed stack size; set from the item in AssignNewObject and changed by deltas through
    /// UpdateCount.
    /// </summary>
    private int _count;
    private GameObject _inUse;
    private GameObject _inSkillset;

    /// <summary>
    /// Runs on pointer down; AssignNewObject clears it for stackable item types.
    /// </summary>
    private System.Action _onClickCallback;
    private GameState _gameState;
    /// <summary>
    /// Public wrappers let other UI code show or hide this slot's tooltip without a pointer event.
    /// </summary>
    public void OnPointerEnterPublic()
    {
        OnPointerEnter();
    }
    public void OnPointerExitPublic()
    {
        OnPointerExit();
    }

    protected override void OnPointerEnter()
    {
        // A slot with no item bound shows nothing.
        if (Item == null)
        {
            return;
        }

        // Each case reads the typed field AssignNewObject filled for that type, so the item must
        // have been assigned through it first.
        switch (Item.ItemType)
        {
            case GenericItem.eItemType.synapse:
                _synapseTooltip.DisplayTooltip(_synapseItem.StoredData, _autoPositionParameters);
                break;

            case GenericItem.eItemType.skill:
                _skillTooltip.DisplayTooltip(_skillItem.GetSkill(), _autoPositionParameters);
                break;

            case GenericItem.eItemType.currencyItem:
                _currencyTooltip.DisplayTooltip(_simpleItem.StoredData, _autoPositionParameters);
                break;

            case GenericItem.eItemType.ankh:
            case GenericItem.eItemType.misc:
            case GenericItem.eItemType.ponderShard:
            case GenericItem.eItemType.neuralKey:
            case GenericItem.eItemType.fusionCatalyst:
            case GenericItem.eItemType.evidence:
                _simpleItemTooltip.DisplayTooltip(_simpleItem.StoredData, _autoPositionParameters);
                break;

            case GenericItem.eItemType.gear:
                if (DisplaySecondaryTooltip)
                {
                    GearItem eqGear = (GearItem)Item.GetData();
                    // Built as a new parameters object from the chosen source, so the offset added
                    // below is applied to this object rather than to the stored field.
                    UIUtility.AutoPositionParameters autoposParameters = new UIUtility.AutoPositionParameters(HorizontalOffsetAutoPositioningOfSecondaryTooltip ? _autoPositionParameters : _equippedGearAutoposParameters);
                    if (HorizontalOffsetAutoPositioningOfSecondaryTooltip)
                    {
                        // Example: a main tooltip 300 units wide moves the comparison origin 350
                        // units right.
                        autoposParameters.OriginOffset += new Vector2(_gearTooltip.RectTransform.sizeDelta.x + 50, 0);
                    }
                    // Equipped slots are positional: index 0 holds the gloves item id, 1 the coat,
                    // and 2 onward the trinkets; an empty string means that slot is empty and no
                    // comparison is shown.
                    switch (eqGear.StoredData.Type)
                    {
                        case GearType.Gloves:
                            if (!string.IsNullOrEmpty(_gameState.characterState.gearInventory.equippedItems[0]))
                            {
                                _equippedGearTooltip.CyclingMode = false;
                                _equippedGearTooltip.DisplayTooltip(_gameState.characterState.gearInventory.ItemsPerItemId[_gameState.characterState.gearInventory.equippedItems[0]].StoredData, autoposParameters); 
                            }
                            break;
                        case GearType.Coat:
                            if (!string.IsNullOrEmpty(_gameState.characterState.gearInventory.equippedItems[1]))
                            {
                                _equippedGearTooltip.CyclingMode = false;
                                _equippedGearTooltip.DisplayTooltip(_gameState.characterState.gearInventory.ItemsPerItemId[_gameState.characterState.gearInventory.equippedItems[1]].StoredData, autoposParameters); 
                            }
                            break;
                        case GearType.Trinket:
                            // All trinket slots go into one list; empty slots add a default entry
                            // so list positions keep matching slot indices, e.g. five equipped
                            // slots give three entries.
                            List<Gear> eqTrinkets = new List<Gear>();
                            for (int i = 2; i < _gameState.characterState.gearInventory.equippedItems.Count; i++)
                            {
                                if (!string.IsNullOrEmpty(_gameState.characterState.gearInventory.equippedItems[i]))
                                {
                                    eqTrinkets.Add(_gameState.characterState.gearInventory.ItemsPerItemId[_gameState.characterState.gearInventory.equippedItems[i]].StoredData);
                                }
                                else
                                {
                                    eqTrinkets.Add(default);
                                }
                            }
                            // Cycling mode lets the one widget step through several trinkets; the
                            // gloves and coat cases turn it off since they show a single item.
                            _equippedGearTooltip.CyclingMode = true;
                            _equippedGearTooltip.DisplayTooltip(eqTrinkets, autoposParameters);
                            break;
                        default:
                            break;
                    }
                    // The main tooltip's offset is rewritten here from the slot width for both
                    // components, replacing the value set in InitializeObject; a slot 100 wide
                    // gives (45, 33.3).
                    _autoPositionParameters.OriginOffset = new Vector2(RT.sizeDelta.x / 2 - 5, RT.sizeDelta.x / 3);
                    _gearTooltip.DisplayTooltip(_gearItem.StoredData, _autoPositionParameters);
                    // This shift is applied after display, on top of the origin offset already
                    // added to the comparison parameters above.
                    if (HorizontalOffsetAutoPositioningOfSecondaryTooltip)
                    {
                        _equippedGearTooltip.RectTransform.anchoredPosition += new Vector2(_gearTooltip.RectTransform.sizeDelta.x + 50, 0);
                    }
                }
                else
                {
                    _gearTooltip.DisplayTooltip(_gearItem.StoredData, _autoPositionParameters);
                }
                break;

            default:
                break;
        }
    }

    protected override void OnPointerExit()
    {
        if (Item == null)
        {
            return;
        }

        // Hides the same widget OnPointerEnter chose for the type.
        switch (Item.ItemType)
        {
            case GenericItem.eItemType.synapse:
                _synapseTooltip.ToggleTooltip(false);
                break;

            case GenericItem.eItemType.skill:
                _skillTooltip.ToggleTooltip(false);
                break;

            case GenericItem.eItemType.currencyItem:
                _currencyTooltip.ToggleTooltip(false);
                break;

            case GenericItem.eItemType.ankh:
            case GenericItem.eItemType.misc:
            case GenericItem.eItemType.ponderShard:
            case GenericItem.eItemType.neuralKey:
            case GenericItem.eItemType.fusionCatalyst:
            case GenericItem.eItemType.evidence:
                _simpleItemTooltip.ToggleTooltip(false);
                break;

            case GenericItem.eItemType.gear:
                _gearTooltip.ToggleTooltip(false);
                // The equipped-gear widget is hidden on every gear exit, even when it was not
                // shown; the null check lets slots work without one.
                _equippedGearTooltip?.ToggleTooltip(false);
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Pressing the slot only invokes the click callback; the drag hooks below have no body, so the
    /// slot acts as a clickable, hoverable icon.
    /// </summary>
    protected override void OnPointerDownInternal(PointerEventData eventData)
    {
        _onClickCallback?.Invoke();
    }

    protected override void OnBeginDrag()
    {

    }
    protected override void OnDrag()
    {
        
    }
    protected override void OnDrop()
    {
       
    }
    protected override void ToggleOnDragFeedback(bool state)
    {
        
    }

    /// <summary>
    /// Adds a delta rather than setting the total: with a count of 3, UpdateCount(2) shows x5 and a
    /// following UpdateCount(-1) shows x4.
    /// </summary>
    public void UpdateCount(int count)
    {
        _count += count;
        _countTextMesh.text = "x" + _count.ToString();
    }
    public TextMeshProUGUI GetCountTm()
    {
        return _countTextMesh;
    }

    public void InitializeObject(
        GameObject gameObject, 
        SynapseTooltipWidget synapseTooltip,
        SkillItemTooltipWidget skillTooltip,
        CurrencyItemTooltipWidget curencyTooltip,
        SimpleItemTooltipWidget simpleItemTooltip,
        GearTooltipWidget gearTooltip,
        GearTooltipWidget equippedGearTooltip,
        IconsScriptableObject iconsSo, 
        UIGraphicsScriptableObject uiGraphicsSo,
        AudioManager audioManager,
        GameState gameState,
        UIUtility.AutoPositionParameters gearTooltipAutoPosOverride = null
        )
    {
        // Base setup runs first; the code below reads RT and _autoPositionParameters from the base
        // class.
        InitializeObjectInternal(gameObject, iconsSo, uiGraphicsSo, audioManager);


        // These replace the base class drag icon offset and drag tint, white at half alpha.
        DRAG_ICON_OFFSET = new Vector2(5, 5);
        DRAG_COLOR = new Color(1f, 1f, 1f, 0.5f);
        TOOLTIP_OFFSET = uiGraphicsSo.genericItemTooltipOffset;

        _synapseTooltip = synapseTooltip;
        _skillTooltip = skillTooltip;
        _currencyTooltip = curencyTooltip;
        _simpleItemTooltip = simpleItemTooltip;
        _gearTooltip = gearTooltip;
        _equippedGearTooltip = equippedGearTooltip;
        _gameState = gameState;

        // The main tooltip uses right and lower alignment with an offset from the slot size: a 100
        // by 90 slot gives an origin offset of (45, 30).
        _autoPositionParameters.AxisGroup.SetAxis(UIUtility.AlignementAxis.Horizontal.RIGHT, UIUtility.AlignementAxis.Vertical.LOWER);
        _autoPositionParameters.OriginOffset = new Vector2(RT.sizeDelta.x / 2 - 5, RT.sizeDelta.y / 3);
        _autoPositionParameters.Origin = RT;

        // Same offset, but left alignment, for the equipped-gear comparison tooltip.
        _equippedGearAutoposParameters = new UIUtility.AutoPositionParameters();
        _equippedGearAutoposParameters.AxisGroup.SetAxis(UIUtility.AlignementAxis.Horizontal.LEFT, UIUtility.AlignementAxis.Vertical.LOWER);
        _equippedGearAutoposParameters.OriginOffset = new Vector2(RT.sizeDelta.x / 2 - 5, RT.sizeDelta.y / 3);
        _equippedGearAutoposParameters.Origin = RT;

        // Counter stuffs
        _countObj = gameObject.transform.Find("Count bg").gameObject;
        // These children and TVAL_EnhanceLvl are looked up with ?. so slot objects without them
        // still initialize, unlike Count bg above, which must exist.
        _inUse = gameObject.transform.Find("In use")?.gameObject;
        _inSkillset = gameObject.transform.Find("In skillset")?.gameObject;
        _countTextMesh = _countObj.GetComponentInChildren<TextMeshProUGUI>();
        _enhanceLvl = gameObject.transform.Find("TVAL_EnhanceLvl")?.GetComponent<TextMeshProUGUI>();

        // Canvasgroup for disable button click
        CG = gameObject.GetComponent<CanvasGroup>();
    }

    public override void AssignNewObject(GenericItem item)
    {
        var dataType = item.GetData().GetType();

        // Base assignment runs first; the type-specific setup below only adjusts labels, cached
        // data and colours.
        AssignNewItemInternal(item.ItemType, item);

        // The object name joins the data's ItemId and the item's ItemId with an underscore.
        BaseGameObject.name = item.GetData().ItemId + "_" + item.ItemId;

        // Set from the item's IsUnique flag for synapses and gear and left false for other types;
        // it chooses between the quality palette and the unique or sacred palette below.
        var canSpawnMultipleInstances = false;
        // Hidden by default; only the synapse and gear branches show it, and only for an enhance
        // level above 0, e.g. level 3 shows +3.
        if (_enhanceLvl != null)
            _enhanceLvl.gameObject.SetActive(false);

        if (item.ItemType == GenericItem.eItemType.skill)
        {
            _skillItem = (SkillItem)item.GetData();
            _countObj.SetActive(false);
            _inUse?.SetActive(false);
            _inSkillset?.SetActive(false);
        }
        else if (item.ItemType == GenericItem.eItemType.synapse)
        {
            _synapseItem = (SynapseItem)item.GetData();
            canSpawnMultipleInstances = _synapseItem.StoredData.IsUnique;
            if(_inUse != null)
            {
                _inUse?.SetActive(_synapseItem.IsUsed);
            }
            if (_inSkillset != null)
            {
                // Marked as in a skillset only when not used here but used by another skillset, so
                // for a synapse the two markers never show together.
                _inSkillset?.SetActive(!_synapseItem.IsUsed && _gameState.IsSynapseUsedInAnotherSkillset(_synapseItem.ItemId));
            }
            _countObj.SetActive(false);
            _enhanceLvl.gameObject.SetActive(_synapseItem.StoredData.EnhanceLevel > 0);
            _enhanceLvl.text = "+" + _synapseItem.StoredData.EnhanceLevel.ToString();
        }
        else if (
            item.ItemType == GenericItem.eItemType.currencyItem || 
            item.ItemType == GenericItem.eItemType.fuelItem ||
            item.ItemType == GenericItem.eItemType.ankh ||
            item.ItemType == GenericItem.eItemType.misc ||
            item.ItemType == GenericItem.eItemType.ponderShard ||
            item.ItemType == GenericItem.eItemType.neuralKey ||
            item.ItemType == GenericItem.eItemType.fusionCatalyst ||
            item.ItemType == GenericItem.eItemType.evidence
            )
        {
            _simpleItem = (SimpleItem)item.GetData();
            _countObj.SetActive(true);
            _inUse?.SetActive(false);
            _inSkillset?.SetActive(false);
            // The count restarts from the item's stored count on each assignment, so earlier
            // UpdateCount deltas are dropped.
            _count = _simpleItem.Count;
            _countTextMesh.text = "x" + _count.ToString();

            // A click callback set before this call is removed for stackable items.
            SetOnClickCallback(null);
        }
        else if (item.ItemType == GenericItem.eItemType.gear)
        {
            _gearItem = (GearItem)item.GetData();
            canSpawnMultipleInstances = _gearItem.StoredData.IsUnique;
            if (_inUse != null)
            {
                _inUse?.SetActive(_gearItem.IsUsed);
            }
            _inSkillset?.SetActive(false);
            _countObj.SetActive(false);
            _enhanceLvl.gameObject.SetActive(_gearItem.StoredData.EnhanceLevel > 0);
            _enhanceLvl.text = "+" + _gearItem.StoredData.EnhanceLevel.ToString();
        }

        if (!canSpawnMultipleInstances)
        {
            // Any quality value not matched below leaves the current colours unchanged.
            switch (item.GetQuality())
            {
                case Quality.NORMAL:
                    QualityImage.color = _uiGraphicsSo.itemQualityBgNormal;
                    // The outline image may be absent; only the background is tinted
                    // unconditionally.
                    if (QualityOutlineImage != null)
                        QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineNormal;
                    break;
                case Quality.UNCOMMON:
                    QualityImage.color = _uiGraphicsSo.itemQualityBgUncommon;
                    if (QualityOutlineImage != null)
                        QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineUncommon;
                    break;
                case Quality.RARE:
                    QualityImage.color = _uiGraphicsSo.itemQualityBgRare;
                    if (QualityOutlineImage != null)
                        QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineRare;
                    break;
                case Quality.EPIC:
                    QualityImage.color = _uiGraphicsSo.itemQualityBgEpic;
                    if (QualityOutlineImage != null)
                        QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineEpic;
                    break;
                case Quality.LEGENDARY:
                    QualityImage.color = _uiGraphicsSo.itemQualityBgLegendary;
                    if (QualityOutlineImage != null)
                        QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineLegendary;
                    break;
            }
        }
        else
        {
            if (item.ItemType == GenericItem.eItemType.gear)
            {
                // Gear counts as sacred when any of its affixes is sanctified; a null affix list
                // counts as not sacred.
                bool isSacred = ((Gear)item.GetItemizable()).AffixData?.Find(x => x.sanctified) != null;
                if (isSacred)
                {
                    QualityImage.color = _uiGraphicsSo.itemQualityBgSacred;
                    if (QualityOutlineImage != null)
                        QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineSacred;
                }
                else
                {
                    QualityImage.color = _uiGraphicsSo.itemQualityBgUnique;
                    if (QualityOutlineImage != null)
                        QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineUnique;
                }
            }
            else
            {
                // Only synapses reach this branch, and they always get the unique palette.
                QualityImage.color = _uiGraphicsSo.itemQualityBgUnique;
                if (QualityOutlineImage != null)
                    QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineUnique;
            }

        }

    }

    public SynapseItem GetSynapseItem()
    {
        return _synapseItem;
    }
    public GearItem GetGearItem()
    {
        return _gearItem;
    }

    public void SetOnClickCallback(System.Action action)
    {
        _onClickCallback = action;
    }

    /// <summary>
    /// Null unless the bound item is a synapse, so callers can test for a synapse tooltip without
    /// checking the type themselves.
    /// </summary>
    public SynapseTooltipWidget GetSynapseTooltip()
    {
        if (Item == null || Item.ItemType != GenericItem.eItemType.synapse)
        {
            return null;
        }

        return _synapseTooltip;
    }
    public RectTransform GetTooltipTransform()
    {
        if (Item == null)
        {
            return null;
        }

        // Same type-to-widget mapping as OnPointerEnter; fuelItem, which AssignNewObject treats as
        // stackable, falls to the default and yields null.
        switch (Item.ItemType)
        {
            case GenericItem.eItemType.synapse:
                return _synapseTooltip.RectTransform;

            case GenericItem.eItemType.skill:
                return _skillTooltip.RectTransform;

            case GenericItem.eItemType.currencyItem:
                return _currencyTooltip.RectTransform;

            case GenericItem.eItemType.ankh:
            case GenericItem.eItemType.misc:
            case GenericItem.eItemType.ponderShard:
            case GenericItem.eItemType.neuralKey:
            case GenericItem.eItemType.fusionCatalyst:
            case GenericItem.eItemType.evidence:
                return _simpleItemTooltip.RectTransform;

            case GenericItem.eItemType.gear:
                return _gearTooltip.RectTransform;

            default:
                return null;
        }
    }
}
