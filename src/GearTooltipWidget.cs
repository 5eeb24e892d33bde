/*
 * Fills a gear tooltip panel from a Gear item and positions it, optionally next to a secondary
 * gear tooltip. The constructor finds every text, image and affix slot by child name once, so the
 * prefab hierarchy must use those names. DisplayTooltipInternal then writes the quality colors,
 * name, price, the type-specific block (gloves attack or coat and trinket main affixes), the
 * rolled affixes and an optional list of rollable affixes. DisplayTooltip with a list keeps that
 * list so NextCyclingObject can step through it, skipping null entries. Each display ends in
 * AutoPoseWithSecondaryUpdate, which places the secondary tooltip one frame later using both
 * panels' sizes.
 */
using Rewired.UI.ControlMapper;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Coroutines;
using Mitevel.Localization;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.UI;
using Mitevel.Collections;
using static UIUtility;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization.Components;
using TMPro;
using Mitevel;
using UnityEngine.EventSystems;

public class GearTooltipWidget : TooltipWidget<Gear>
{
    /// <summary>
    /// Anchored x of the rollable-affix list, picked by which side of the origin the tooltip sits
    /// on.
    /// </summary>
    private const float AFFIX_LIST_X_POS_RIGHT = 421.7f;
    private const float AFFIX_LIST_X_POS_LEFT = -451.8f;

    private DescriptionParser _descriptionParser;
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private IconsScriptableObject _iconsSo;
    private GameDataDatabase _gameDataDb;
    private bool _showsInputIndicator;
    private RectTransform _affixParent;
    private RectTransform _glovesParent;
    private RectTransform _coatAndTrinketParent;
    private TextMeshProUGUI _nameText;
    private TextMeshProUGUI _priceText;
    private TextMeshProUGUI _typeAndQualityText;
    private GameObject _cycleTrinketIndicator;
    private TextMeshProUGUI _itemTypeText;
    private Image _panelBgOutline;
    private Image _equippedLine;
    private Image _headerQualityLine;
    /// <summary>
    /// Pool of affix slots built in the constructor; slots are reused and never created during
    /// display.
    /// </summary>
    private List<ItemTooltipAffix> _affixes;
    private TextMeshProUGUI _apCostText;
    private TextMeshProUGUI _rangeText;
    private TextMeshProUGUI _effectDescText;
    private List<GearMainAffixDisplay> _coatAndTrinketMainAffixes;
    private RectTransform _gloveSeparator;
    /// <summary>
    /// Gears given to the last list display; may contain nulls, which the cycle skips but still
    /// counts toward the indicator.
    /// </summary>
    private List<Gear> _cyclingObjects;
    private TooltipInputPopup _tooltipInputPopup;
    private GearTooltipWidget _secondaryGearTooltip;
    private RectTransform _showAllAffixesRt;
    private TextMeshProUGUI _showAllAffixesTm;
    private GearMenu _gearMenu;
    /// <summary>
    /// Kept between list displays so cycling resumes where it was; reset to 0 when it falls outside
    /// a new list.
    /// </summary>
    private int _currentCycleObjectIndex;
    /// <summary>
    /// Read on each display to decide whether the Equip and Sell inputs are added.
    /// </summary>
    private bool _isGearMenu;

    /// <summary>
    /// Cleared by HideTooltipInternal, so it only refers to an item while the tooltip is shown.
    /// </summary>
    public GearItem AssociatedGearItem { get; set; } = null;
    /// <summary>
    /// When false, NextCyclingObject does nothing and the cycle indicator stays hidden.
    /// </summary>
    public bool CyclingMode { get; set; } = true;

    /// <summary>
    /// A null item leaves the panel unchanged, including its input popup and position.
    /// </summary>
    protected override void DisplayTooltipInternal(Gear item)
    {
        if (item == null)
        {
            return;
        }

        // Outside the gear menu, the popup is emptied before the Glossary, AltInfo and CtrlInfo
        // inputs are added.
        if (_isGearMenu)
        {
            _tooltipInputPopup.AddInput(TooltipInputPopup.Input.Equip);
            _tooltipInputPopup.AddInput(TooltipInputPopup.Input.Sell);
        }
        else
        {
            _tooltipInputPopup.RemoveAllInputs();
        }

        _tooltipInputPopup.AddInput(TooltipInputPopup.Input.Glossary);
        _tooltipInputPopup.AddInput(TooltipInputPopup.Input.AltInfo);
        _tooltipInputPopup.AddInput(TooltipInputPopup.Input.CtrlInfo);

        Color qualityColor = _uiGraphicsSo.lightBlue;
        // Sacred needs both a unique item and at least one sanctified affix; a non-unique item
        // with a sanctified affix uses its normal quality label and color.
        bool sanctified = item.IsUnique && item.AffixData?.Find(x => x.sanctified) != null;
        // A trailing space is added next so the quality word and the gear type label stay separate
        // words.
        string qualityKey = item.IsUnique ? (item.AffixData?.Find(x => x.sanctified) != null ? "quality_sacred" : "quality_unique") : DescriptionParser.GetQualityLocKey(item.Quality);
        string qualityText = LocUtility.Instance.GetLocStringText(qualityKey);
        qualityText += " ";
        // Color precedence is sacred, then unique, then NORMAL quality with its own color, then
        // the per-quality color.
        if (sanctified)
            qualityColor = _uiGraphicsSo.sacredQuality;
        else if (item.IsUnique)
            qualityColor = _uiGraphicsSo.uniqueQuality;
        else if (item.Quality == Quality.NORMAL)
            qualityColor = _uiGraphicsSo.chargedInstant;
        else
            qualityColor = _uiGraphicsSo.GetQualityColor(item.Quality);

        _nameText.text = item.Name;
        // For example, enhance level 2 gives "Name +2"; level 0 or below adds nothing.
        if (item.EnhanceLevel > 0)
        {
            _nameText.text += $" +{item.EnhanceLevel}";
        }

        _itemTypeText.text = $"{qualityText}{DescriptionParser.GetLocalizedGearTypeLabel(item.Type).ToLowerInvariant()}<br>{DescriptionParser.GetLocalizedTierLabel(item.Tier)}";
        // The sale price from ShopMenu is formatted with N0, so it gets group separators and no
        // decimals for the current culture.
        _priceText.text = LocUtility.Instance.GetLocStringText("synapseTooltip_priceText").Replace("{value}", ShopMenu.ReturnSalePrice(item.Value).ToString("N0"));

        _nameText.color = qualityColor;
        _itemTypeText.color = qualityColor;
        _panelBgOutline.color = qualityColor; 
        _headerQualityLine.color = qualityColor;
        if (_equippedLine != null)
        {
            _equippedLine.color = qualityColor;
        }

        // Every slot is hidden before the affix section below picks which ones to fill.
        _affixParent.gameObject.SetActive(false);
        ClearUsedAffixes();

        switch (item.Type)
        {
            case GearType.Gloves:
                _apCostText.text = item.GloveAutoAttackApCost.ToString();
                _rangeText.text = item.GloveAutoAttackRange.ToString();
                _effectDescText.text = Obfuscate ?
                    "???" : _descriptionParser.ParseEffect(item.GloveAutoAttackEffect, EffectTargetType.FOE);
                if (!Obfuscate)
                {
                    // Roll details are appended only for non-unique gloves, when either alt info
                    // or always-show-rolls is on.
                    if (DescriptionParser.ShowAltInfos || DescriptionParser.AlwaysShowItemRolls)
                    {
                        if(!item.IsUnique)
                        {
                            _effectDescText.text += _descriptionParser.ParseEffectAltInfos(item.GloveAutoAttackEffect, 
                                item.AffixData, item.Tier, item.EnhanceLevel, _gameDataDb, GenericItem.eItemType.gear);
                        }
                    }
                }
                _glovesParent.gameObject.SetActive(true);
                _coatAndTrinketParent.gameObject.SetActive(false);
                break;

            // Main affix slots are filled in order; for example, with 3 slots and 2 main affixes,
            // slots 0 and 1 are shown and slot 2 has its parent hidden.
            case GearType.Coat:
            case GearType.Trinket:
                int mainAffixCount = item.MainAffixData?.Count ?? 0;
                List<string> mainZones = _descriptionParser.ParseItemAffixes(item.MainAffixData, GenericItem.eItemType.gear, item.Tier, item.EnhanceLevel, _gameDataDb, item.UniqueItemId);
                // Overlays are cleared only on slots that will show an affix; slots past the count
                // keep their overlay state but are hidden below.
                for (int i = 0; i < _coatAndTrinketMainAffixes.Count; i++)
                {
                    if (i < mainAffixCount)
                    {
                        _coatAndTrinketMainAffixes[i].negativeOverlay.gameObject.SetActive(false);
                    }
                }
                // mainZones is indexed by slot, so ParseItemAffixes must return at least one
                // string per main affix.
                for (int i = 0; i < _coatAndTrinketMainAffixes.Count; i++)
                {
                    int displayCounter = i;
                    TextMeshProUGUI affixTm = _coatAndTrinketMainAffixes[displayCounter].tm;
                    if (displayCounter >= mainAffixCount)
                    {
                        affixTm.transform.parent.gameObject.SetActive(false);
                        continue;
                    }
                    affixTm.text = Obfuscate ? "???" : mainZones[i];
                    affixTm.transform.parent.gameObject.SetActive(true);
                }
                _glovesParent.gameObject.SetActive(false);
                _coatAndTrinketParent.gameObject.SetActive(true);
                break;
        }

        // The affix block is shown only if some affix is marked displaysInTooltip; with no
        // affixes, or none marked, it stays hidden.
        if (!CollectionsUtility.NullOrEmpty(item.AffixData))
        {
            if (item.AffixData.Find(x => x.displaysInTooltip) != null)
            {
                _affixParent.gameObject.SetActive(true);
                if (Obfuscate)
                {
                    GetFirstAvailableAffix().DisplayAffix("???", false, false);
                }
                else
                {
                    // The engraved flag is read from AffixData at the same index, so the parsed
                    // list must keep AffixData's order and length; empty strings take no slot.
                    List<string> affixes = _descriptionParser.ParseItemAffixes(item.AffixData, GenericItem.eItemType.gear, item.Tier, item.EnhanceLevel, _gameDataDb, item.UniqueItemId);
                    for (int i = 0; i < affixes.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(affixes[i]))
                        {
                            ItemTooltipAffix itemTooltipAffix = GetFirstAvailableAffix();
                            // Running out of slots logs an error and returns at once, skipping the
                            // rollable-affix list, cycle indicator and positioning.
                            if (itemTooltipAffix == null)
                            {
                                WLog.LogError("Error: not enough ItemTooltipAffix prefabs in SynapseTooltipWidget hierarchy", WLog.LogLevel.fundamental);
                                return;
                            }
                            itemTooltipAffix.DisplayAffix(affixes[i], false, item.AffixData[i].engraved);

                        }
                    }
                }
            }
            else
            {
                _affixParent.gameObject.SetActive(false);
            }
        }
        else
        {
            _affixParent.gameObject.SetActive(false);
        }

        // The rollable-affix list is optional in the prefab, so a missing one skips this whole
        // block.
        if(_showAllAffixesRt != null)
        {
            if (DescriptionParser.ShowAvailableAffixes && !item.IsUnique)
            {
                // A tooltip at x <= 0 puts the list to its right at 421.7; any tooltip further
                // right gets it on its left at -451.8.
                _showAllAffixesRt.anchoredPosition = new Vector2(_rectTransform.anchoredPosition.x <= 0 ? AFFIX_LIST_X_POS_RIGHT : AFFIX_LIST_X_POS_LEFT, _showAllAffixesRt.anchoredPosition.y);
                _showAllAffixesTm.text = "";
                // Lists base affixes that can roll, meet the item's quality, have nonzero rarity,
                // match the gear type and tags, and have a tier whose minTier is at most the item
                // tier plus 2, so a tier 3 item accepts tiers starting up to 5.
                foreach(ItemAffix itemAffix in _gameDataDb.GetGearAffixes().Where(x => x.baseAffixTo == 0 && x.canRoll
                && x.minimumQuality <= item.Quality
                && x.rarity != 0
                && x.MatchesGearType(item.Type) && x.IsGearCompatible( item.Tags) && x.affixTiers.Find(x => x.minTier <= item.Tier + 2) != null).ToList())
                {
                    if(!string.IsNullOrEmpty(_showAllAffixesTm.text))
                    {
                        _showAllAffixesTm.text += "\n";
                    }
                    _showAllAffixesTm.text += "<sprite name=\"AffixBulletPoint\"> " + _descriptionParser.ParseItemAffix(null, GenericItem.eItemType.gear, item.Tier, 0, _gameDataDb, "", itemAffix.Id);
                }
                _showAllAffixesRt.gameObject.SetActive(true);
                // The secondary tooltip is turned off while the rollable list is visible.
                _secondaryGearTooltip?.ToggleTooltip(false);
            }
            else
            {
                _showAllAffixesRt.gameObject.SetActive(false);
            }    
        }

        if (_cycleTrinketIndicator != null)
        {
            // Shown only when the list holds more than one entry (nulls included) and cycling is
            // on.
            _cycleTrinketIndicator.SetActive(_cyclingObjects.Count > 1 && CyclingMode);
        }

        AutoPoseWithSecondaryUpdate();
    }

    /// <summary>
    /// Poses this tooltip now; the secondary tooltip, if any, is placed by a coroutine that needs
    /// this frame's layout.
    /// </summary>
    public void AutoPoseWithSecondaryUpdate()
    {
        AutoPose();
        if (_secondaryGearTooltip != null)
        {
            CoroutineManager.Instance.CallCoroutine(RepositionSecondaryTooltipAfterOneFrame());
        }
    }

    /// <summary>
    /// Clears this tooltip's origin offset and poses it again before deriving the secondary's
    /// offset from it.
    /// </summary>
    private IEnumerator RepositionSecondaryTooltipAfterOneFrame()
    {
        _autopositionParameters.OriginOffset = Vector2.zero;
        AutoPose();
        // Waiting to the end of the frame lets both panels' sizeDelta reflect the newly written
        // content before they are read.
        yield return new WaitForEndOfFrame();
        _secondaryGearTooltip.AutoPositionParameters.Origin = _autopositionParameters.Origin;
        // Same horizontal axis places the secondary beside this panel; for example, a 400x300
        // panel with a 200-high secondary gives offset (400, 151) on top of this panel's offset.
        if (_autopositionParameters.AxisGroup.HorizontalAxis == _secondaryGearTooltip.AutoPositionParameters.AxisGroup.HorizontalAxis)
        {
            _secondaryGearTooltip.AutoPositionParameters.OriginOffset = _autopositionParameters.OriginOffset + 
                new Vector2(_rectTransform.sizeDelta.x, 
                51f + _rectTransform.sizeDelta.y - _secondaryGearTooltip.RectTransform.sizeDelta.y);
        }
        else if(_autopositionParameters.AxisGroup.HorizontalAxis == AlignementAxis.Horizontal.RIGHT && 
            _secondaryGearTooltip.AutoPositionParameters.AxisGroup.HorizontalAxis == AlignementAxis.Horizontal.LEFT)
        {
            // This tooltip aligned RIGHT and the secondary LEFT puts it only 5 units over; any
            // other axis pair keeps the secondary's previous offset before the border offset is
            // added.
            _secondaryGearTooltip.AutoPositionParameters.OriginOffset = _autopositionParameters.OriginOffset +
                new Vector2(5f,
                51f + _rectTransform.sizeDelta.y - _secondaryGearTooltip.RectTransform.sizeDelta.y);
        }
        // Adds this tooltip's screen-border shift so the secondary moves with it when it is pushed
        // back on screen.
        _secondaryGearTooltip.AutoPositionParameters.OriginOffset += CurrentScreenBorderInducedOffset;
        _secondaryGearTooltip.AutoPose();
    }

    /// <summary>
    /// Returns null once every slot is in use, which the affix loop treats as an error.
    /// </summary>
    private ItemTooltipAffix GetFirstAvailableAffix()
    {
        return _affixes.FirstOrDefault(itemAffix => !itemAffix.isUsed);
    }

    /// <summary>
    /// Called before each fill so slots used by the previous item are freed.
    /// </summary>
    private void ClearUsedAffixes()
    {
        foreach(ItemTooltipAffix affix in _affixes)
        {
            affix.HideAffix();
        }
    }

    /// <summary>
    /// Starts at the saved index and walks forward with wraparound to the first non-null gear; for
    /// example, [null, A, null] from index 0 shows A and leaves the index at 1.
    /// </summary>
    public void DisplayTooltip(List<Gear> targetObjects, AutoPositionParameters autoPositionParameters)  
    {
        _autopositionParameters = autoPositionParameters;
        _cyclingObjects = targetObjects;
        bool wasDisplayed = false;
        // Also covers an empty list: the index becomes 0, the loop does not run and nothing is
        // shown.
        if (_currentCycleObjectIndex >= targetObjects.Count)
        {
            _currentCycleObjectIndex = 0;
        }
        // At most Count steps are taken, so a list of only nulls ends without displaying or
        // toggling the tooltip.
        for(int i = 0; i < _cyclingObjects.Count; i++)
        {
            if (_cyclingObjects[_currentCycleObjectIndex] != null)
            {
                wasDisplayed = true;
                DisplayTooltip(_cyclingObjects[_currentCycleObjectIndex]);
                break;
            }
            else
            {
                _currentCycleObjectIndex = _currentCycleObjectIndex + 1 >= targetObjects.Count ? 0 : _currentCycleObjectIndex + 1;
            }
        }
        // The tooltip is switched on only after a gear was actually displayed.
        if(wasDisplayed)
            ToggleTooltip(true);
    }

    /// <summary>
    /// Advances one step with wraparound, for example index 2 of 3 becomes 0, then redisplays;
    /// nulls are skipped by the list display.
    /// </summary>
    public void NextCyclingObject()
    {
        if (_cyclingObjects.Count == 0 || !CyclingMode) { return; }
        _currentCycleObjectIndex = _currentCycleObjectIndex + 1 >= _cyclingObjects.Count ? 0 : _currentCycleObjectIndex + 1;
        DisplayTooltip(_cyclingObjects, _autopositionParameters);
    }

    /// <summary>
    /// Shows the panel and fills every affix slot once, then clears and hides it after the frame
    /// ends.
    /// </summary>
    private IEnumerator BlinkToggleInitialize()
    {
        ToggleTooltip(true);
        foreach(ItemTooltipAffix itemAffix in _affixes)
        {
            itemAffix.DisplayAffix("loading", false, false);
        }
        yield return new WaitForEndOfFrame();
        ClearUsedAffixes();
        ToggleTooltip(false);
    }

    /// <summary>
    /// Clearing the associated item means a later sale request after hiding does nothing.
    /// </summary>
    protected override void HideTooltipInternal()
    {
        base.HideTooltipInternal();
        AssociatedGearItem = null;
    }

    private void OnSell()
    {
        if(DisplayedObject != null && AssociatedGearItem != null)
        {
            _gearMenu.TriggerGearSale(AssociatedGearItem);
        }
    }

    /// <summary>
    /// Takes effect on the next display, not on a tooltip already shown.
    /// </summary>
    public void SetIsGearMenu(bool isGearMenu)
    {
        _isGearMenu = isGearMenu;
    }

    /// <summary>
    /// Finds child objects by fixed names; a missing required child makes Find return null and the
    /// GetComponent call that follows then throws.
    /// </summary>
    public GearTooltipWidget(RectTransform rectTransform, DescriptionParser descriptionParser, UIGraphicsScriptableObject uiGraphicsSo, IconsScriptableObject iconsSo, GameDataDatabase gameDataDb, GearMenu gearMenu = null,
        bool showsInputIndicator = false, Vector2 hBounds = default, Vector2 vBounds = default, GearTooltipWidget secondaryGearTooltip = null) : base(rectTransform, hBounds, vBounds)
    {
        _cyclingObjects = new List<Gear>();
        _descriptionParser = descriptionParser;
        _uiGraphicsSo = uiGraphicsSo;
        _iconsSo = iconsSo;
        _gameDataDb = gameDataDb;
        _gearMenu = gearMenu;
        _secondaryGearTooltip = secondaryGearTooltip;
        _showsInputIndicator = showsInputIndicator;

        RectTransform header = rectTransform.Find("Common").GetComponent<RectTransform>();
        Transform horizontalLayoutGroup = header.Find("Horizontal layout group");
        _nameText = horizontalLayoutGroup.Find("Name").GetComponent<TextMeshProUGUI>();
        _itemTypeText = horizontalLayoutGroup.Find("Type").GetComponent<TextMeshProUGUI>();
        _headerQualityLine = header.Find("Header bg quality outline").GetComponent<Image>();
        _panelBgOutline = rectTransform.Find("tooltip bg quality outline").GetComponent<Image>();

        RectTransform content = rectTransform.Find("Content").GetComponent<RectTransform>();
        _typeAndQualityText = content.Find("Quality and type").GetComponent<TextMeshProUGUI>();
        Transform footer = content.Find("Footer");
        _priceText = footer.Find("Price").GetComponent<TextMeshProUGUI>();

        _affixes = new List<ItemTooltipAffix>();
        _affixParent = content.Find("Affixes").GetComponent<RectTransform>();
        // Starts at 1, so the first child of "Affixes" is never used as a slot.
        for (int i = 1; i < _affixParent.childCount; i++)
        {
            _affixes.Add(new ItemTooltipAffix(_affixParent.GetChild(i).GetComponent<RectTransform>(), uiGraphicsSo.neutralYellow, uiGraphicsSo.chargedInstant
                , uiGraphicsSo.engraved, uiGraphicsSo.engravedAffixSpriteIcon));
        }

        _glovesParent = content.Find("Gloves").GetComponent<RectTransform>();
        _apCostText = _glovesParent.Find("AP cost").Find("ValueAP").GetComponent<TextMeshProUGUI>();
        _rangeText = _glovesParent.Find("AP cost").Find("ValueRange").GetComponent<TextMeshProUGUI>();
        _effectDescText = _glovesParent.Find("Effect").Find("Effect text").GetComponent<TextMeshProUGUI>();

        _coatAndTrinketParent = content.Find("Coat and Trinkets").GetComponent<RectTransform>();
        _gloveSeparator = content.Find("Line1").GetComponent<RectTransform>();
        _coatAndTrinketMainAffixes = new List<GearMainAffixDisplay>();
        // Every child of "Coat and Trinkets" becomes a main affix slot, so the child count caps
        // how many main affixes can show.
        for(int i = 0; i < _coatAndTrinketParent.childCount; i++)
        {
            _coatAndTrinketMainAffixes.Add(new GearMainAffixDisplay(_coatAndTrinketParent.GetChild(i)));
        }

        // The equipped header and the affix list use null-conditional lookups because they may be
        // absent; display checks these fields for null.
        _cycleTrinketIndicator = rectTransform.Find("Equipped bg")?.Find("Cycle trinket")?.gameObject;
        _equippedLine = rectTransform.Find("Equipped bg")?.Find("Equipped line")?.GetComponent<Image>();

        // Passing true includes inactive children, so a popup that starts disabled is still found.
        _tooltipInputPopup = rectTransform.GetComponentInChildren<TooltipInputPopup>(true);

        _showAllAffixesRt = content.Find("Affix list")?.GetComponent<RectTransform>();
        _showAllAffixesTm = _showAllAffixesRt?.Find("Affix list")?.Find("AffixList_content")?.GetComponent<TextMeshProUGUI>();

        // Starts hidden; the coroutine then briefly shows and hides it again.
        ToggleTooltip(false);
        CoroutineManager.Instance.CallCoroutine(BlinkToggleInitialize());//Making sure components are initialized
    }
}

/// <summary>
/// Pairs a main affix text with its "Negative overlay" image, both looked up under one slot
/// transform.
/// </summary>
public class GearMainAffixDisplay
{
    public TextMeshProUGUI tm;
    public Image negativeOverlay;

    public GearMainAffixDisplay(Transform transform)
    {
        // Takes the first TextMeshProUGUI found in the slot's own object or its children.
        tm = transform.GetComponentInChildren<TextMeshProUGUI>();
        negativeOverlay = transform.Find("Negative overlay").GetComponent<Image>();
    }
}
