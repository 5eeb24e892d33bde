using UnityEngine;
using TMPro;
using Mitevel.GameData;
using Mitevel.InputManaging;
using Mitevel.Patterns;
using System.Collections.Generic;
using Mitevel.Gameplay.Dizzy;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Mitevel.MenusCore;
#if ENABLE_LOGS
using Mitevel.Dbg;
#endif

public class SynapseItemDraggable : ItemDraggable<SynapseItem> {
    private const string FORM_SLOT_MASK = "Synapses - Form slot";
    private const string EFFECT_SLOT_MASK = "Synapses - Effect slot";
    private const string EFFICIENCY_SLOT_MASK = "Synapses - Efficiency slot";
    private const string EDIT_SLOT_MASK = "Dismantle slot";
    private const string GENRIC_SYNAPSE_SLOT_MASK = "Dismantle slot";
    private const string SELL_SLOT_NAME = "Sell slot";
    private const string DISMANTLE_SLOT_NAME = "Dismantle slot";
    private const string EDIT_SLOT_NAME = "Edit slot";

    private GameObject _isInSlotFeedback;
    private GameObject _isInUseFeedback;
    private GameObject _isInUseInOtherSkillsetFeedback;

    private TextMeshProUGUI _enhanceTm;

    public CanvasGroup synapseCg;

    private NeuralShapingSubMenu _neuralShapingMenu;
    private NeuralFusionSubMenu _neuralFusionMenu;
    private GameObject _hoveredObj;

    private bool _isSlotDraggable;
    private bool _isFusionSlot;


    #region setup

    private LayerMask DetermineSnappingLayers(SynapseType type) {
        LayerMask layerMask;
        if (type == SynapseType.FORM) {
            layerMask = LayerMask.GetMask(FORM_SLOT_MASK, DISMANTLE_SLOT_NAME);
        }
        else if (type == SynapseType.EFFECT) {
            layerMask = LayerMask.GetMask(EFFECT_SLOT_MASK, DISMANTLE_SLOT_NAME);
        }
        else {
            layerMask = LayerMask.GetMask(EFFICIENCY_SLOT_MASK, DISMANTLE_SLOT_NAME);
        }

        return layerMask;
    }

    #endregion

    #region pointer actions

    protected override void OnPointerEnter() {
        if (_neuralShapingMenu.DraggedItemIcon.gameObject.activeInHierarchy) {
            return;
        }

        if (IsFtueActionLocked()) {
            return;
        }

        if (Item.IsNew) {
            Item.IsNew = false;
            NewIndicator?.SetActive(false);
            _neuralShapingMenu.UpdateSynapseCollectionNewState(this);
        }

        _neuralShapingMenu.DisplaySynapseTooltip(this);

        if (_isSlotDraggable) {
            _neuralShapingMenu.HighlightCollection(this, true);
        }
        else if (Item.ComposingSkillId != string.Empty) {
            _neuralShapingMenu.HighlightSkill(Item.ComposingSkillId, true);
        }
    }

    protected override void OnPointerExit() {
        _neuralShapingMenu.HideSynapseTooltip(Item);

        if (_isSlotDraggable) {
            _neuralShapingMenu.HighlightCollection(this, false);
        }
        else if (Item.ComposingSkillId != string.Empty) {
            _neuralShapingMenu.HighlightSkill(Item.ComposingSkillId, false);
        }
    }

    protected override void OnBeginDrag() {
        if (IsFtueActionLocked()) {
            return;
        }

        if (!_isSlotDraggable && Item.IsUsed && !_neuralShapingMenu.GameState.progressionState.progressionUnlocks.HasCompleted("Forge with used")) {
            return;
        }

        _neuralShapingMenu.HideSynapseTooltip(Item);
        ToggleOnDragFeedback(true);
    }

    protected override void OnDrag() {
        _neuralShapingMenu.DraggedItemIcon.transform.position = InputManager.CursorWorldPosition + DRAG_ICON_OFFSET;

        Vector2 MousePos2D = InputManager.CursorWorldPosition + DRAG_ICON_OFFSET;
        Vector2 RayDirection = Vector2.zero;
        float RayLength = Mathf.Infinity;


        SnappingLayers = !_neuralFusionMenu.gameObject.activeInHierarchy ? SnappingLayers : SnappingLayers |= 1 << LayerMask.NameToLayer("Generic slot");

        RaycastHit2D hit = Physics2D.Raycast(MousePos2D, RayDirection, RayLength, SnappingLayers);

        if (hit.collider != null && _hoveredObj != hit.collider.transform.parent.gameObject) {
            if (LayerMask.LayerToName(hit.collider.gameObject.layer) == DISMANTLE_SLOT_NAME) {
                _neuralFusionMenu.KillSlotsHoverFeedback();
                _neuralShapingMenu.KillSlotHoverFeedback(this);
                _hoveredObj = hit.collider.transform.parent.gameObject;
                switch (hit.collider.gameObject.name) {
                    case SELL_SLOT_NAME:
                        _neuralShapingMenu.HideDismantleSlotHoverFeedback();
                        _neuralShapingMenu.HideEditSlotHoverFeedback();
                        _neuralShapingMenu.SetSellSlotHoverFeedback();
                        break;
                    case DISMANTLE_SLOT_NAME:
                        _neuralShapingMenu.HideSellSlotHoverFeedback();
                        _neuralShapingMenu.HideEditSlotHoverFeedback();
                        _neuralShapingMenu.SetDismantleSlotHoverFeedback();
                        break;
                    case EDIT_SLOT_NAME:
                        _neuralShapingMenu.HideSellSlotHoverFeedback();
                        _neuralShapingMenu.HideDismantleSlotHoverFeedback();
                        _neuralShapingMenu.SetEditSlotHoverFeedback();
                        break;
                }
            }
            else {
                _neuralShapingMenu.HideSellSlotHoverFeedback();
                _neuralShapingMenu.HideDismantleSlotHoverFeedback();
                _neuralShapingMenu.HideEditSlotHoverFeedback();
                _neuralShapingMenu.KillSlotHoverFeedback(this);
                _hoveredObj = hit.collider.transform.parent.gameObject;
                if (_neuralFusionMenu.gameObject.activeInHierarchy) {
                    _neuralFusionMenu.SetSlotsHoverFeedback();
                }
                else {
                    _neuralShapingMenu.FindAndSetSlotHoverFeedback(this, hit.collider.transform.parent.gameObject.name);
                }
            }
        }
        else if (hit.collider == null && _hoveredObj != null) {
            _hoveredObj = null;
            _neuralFusionMenu.KillSlotsHoverFeedback();
            _neuralShapingMenu.KillSlotHoverFeedback(this);
            _neuralShapingMenu.HideSellSlotHoverFeedback();
            _neuralShapingMenu.HideDismantleSlotHoverFeedback();
            _neuralShapingMenu.HideEditSlotHoverFeedback();
        }
    }

    protected override void OnDrop() {
        if (IsFtueActionLocked()) {
            return;
        }

        if (!_isSlotDraggable && Item.IsUsed && !_neuralShapingMenu.GameState.progressionState.progressionUnlocks.HasCompleted("Forge with used")) {
            return;
        }

        _hoveredObj = null;

        Vector2 MousePos2D = InputManager.CursorWorldPosition + DRAG_ICON_OFFSET;
        Vector2 RayDirection = Vector2.zero;
        float RayLength = Mathf.Infinity;

        SnappingLayers = !_neuralFusionMenu.gameObject.activeInHierarchy ? SnappingLayers : SnappingLayers |= 1 << LayerMask.NameToLayer("Generic slot");

        RaycastHit2D hit = Physics2D.Raycast(MousePos2D, RayDirection, RayLength, SnappingLayers);

        if (hit.collider != null) {
            if (LayerMask.LayerToName(hit.collider.gameObject.layer) == DISMANTLE_SLOT_NAME) {
                switch (hit.collider.gameObject.name) {
                    case SELL_SLOT_NAME:
                        _neuralShapingMenu.TriggerSynapseSale(this);
                        break;
                    case DISMANTLE_SLOT_NAME:
                        _neuralShapingMenu.DismantleSynapseSkill(this);
                        break;
                    case EDIT_SLOT_NAME:
                        _neuralShapingMenu.EditSynapseSkill(this);
                        break;
                }
            }
            else {
                if (_neuralShapingMenu.gameObject.activeInHierarchy) {
                    _neuralShapingMenu.FindAndUpdateSlot(this, hit.collider.transform.parent.gameObject.name, false);
                }

                if (_neuralFusionMenu.gameObject.activeInHierarchy) {
                    if (hit.collider.CompareTag("SynapseDragSlot")) {
                        _neuralFusionMenu.FindAndUpdateSlot(this, hit.collider.gameObject);
                    }
                }

                if (!_isSlotDraggable) {
                    ToggleIsInSlot(true);
                }
            }
        }
        else {
            if (_neuralShapingMenu.GameState.progressionState.progressionUnlocks.HasCompleted("Forge unslot")) {
                if (_neuralShapingMenu.gameObject.activeInHierarchy) {
                    _neuralShapingMenu.RemoveSynapseFromSlot(this, false);
                }

                if (_neuralFusionMenu.gameObject.activeInHierarchy) {
                    _neuralFusionMenu.RemoveSynapseFromSlot(this);
                }
                ToggleIsInSlot(false);
            }
        }

        ToggleOnDragFeedback(false);
    }

    protected override void OnPointerDownInternal(PointerEventData eventData) { }

    protected override void OnPointerUpInternal(PointerEventData eventData) {
        if (_neuralShapingMenu.DraggedItemIcon.gameObject.activeInHierarchy) {
            return;
        }

        if (eventData.button == PointerEventData.InputButton.Right) {
            if (_neuralShapingMenu.gameObject.activeInHierarchy || _neuralFusionMenu.gameObject.activeInHierarchy) {
                _neuralShapingMenu.SetSynapseSearchField(this);
                return;
            }
        }

        if (IsFtueActionLocked()) {
            return;
        }

        if (!_isSlotDraggable && Item.IsUsed && !_neuralShapingMenu.GameState.progressionState.progressionUnlocks.HasCompleted("Forge with used")) {
            return;
        }

        if (_neuralShapingMenu.GameState.progressionState.progressionUnlocks.HasCompleted("Forge unslot")) {
            if (_isSlotDraggable || _isInSlotFeedback.activeInHierarchy) {
                if (_neuralShapingMenu.gameObject.activeInHierarchy) {
                    _neuralShapingMenu.RemoveSynapseFromSlot(this, false);
                }
                else if (_neuralFusionMenu.gameObject.activeInHierarchy) {
                    _neuralFusionMenu.RemoveSynapseFromSlot(this);
                }

                ToggleIsInSlot(false);
                _neuralShapingMenu.HideSynapseTooltip(Item);
                return;
            }
        }

        if (!_isInSlotFeedback.activeInHierarchy) {
            bool isFreeSlot = _neuralShapingMenu.gameObject.activeInHierarchy ? _neuralShapingMenu.FindAndUpdateSlot(this, "", true) : _neuralFusionMenu.FindAndUpdateFirstFreeSlot(this);

            if (isFreeSlot) {
                ToggleIsInSlot(true);
            }
        }
    }

    #endregion

    #region feedback

    protected override void ToggleOnDragFeedback(bool state) {
        Image mainImage = IconComponent.GetMainImage(GenericItem.eItemType.synapse);

        if (state) {
            Image draggedImage = IconComponent.GetMainImage(GenericItem.eItemType.synapse);
            if (Item.StoredData.Type == SynapseType.EFFICIENCY) {
                _neuralShapingMenu.DraggedItemIcon.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f);
            }
            else {
                _neuralShapingMenu.DraggedItemIcon.transform.localScale = Vector3.one;
            }
            _neuralShapingMenu.DraggedItemIcon.sprite = draggedImage.sprite;
            _neuralShapingMenu.DraggedItemIcon.color = draggedImage.color;

            _neuralShapingMenu.DraggedItemIcon.gameObject.SetActive(true);

            _neuralShapingMenu.SetSlotDraggingHighlight(Item.StoredData.Type, true);
            _neuralFusionMenu.SetSlotsDraggingHighlight(true);

            _neuralShapingMenu.DraggedItemIcon.transform.position = InputManager.CursorWorldPosition + DRAG_ICON_OFFSET;

            mainImage.color = new Color(mainImage.color.r, mainImage.color.g, mainImage.color.b, 0.5f);
        }
        else {
            if (!_neuralShapingMenu.DraggedItemIcon.gameObject.activeInHierarchy) {
                WLog.LogWarning("Attempting to disable NeuralShapingMenu drag icon feedback while it's already disabled", WLog.LogLevel.fundamental);
            }

            mainImage.color = new Color(mainImage.color.r, mainImage.color.g, mainImage.color.b, 1f);
            _neuralShapingMenu.DraggedItemIcon.gameObject.SetActive(false);
            if (Item != null) {
                _neuralShapingMenu.SetSlotDraggingHighlight(Item.StoredData.Type, false);
            }
            else {
                _neuralShapingMenu.DisableAllSlotDraggingHighlights();
            }


            _neuralFusionMenu.SetSlotsDraggingHighlight(false);
        }
    }

    #endregion

    public void InitializeObject(GameObject gameObject, NeuralShapingSubMenu neuralShapingMenu, NeuralFusionSubMenu neuralFusionMenu, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager) {
        InitializeObjectInternal(gameObject, iconsSo, uiGraphicsSo, audioManager);

        DRAG_ICON_OFFSET = new Vector2(0.1f, 0.1f);
        DRAG_COLOR = new Color(1f, 1f, 1f, 0.5f);

        _neuralShapingMenu = neuralShapingMenu;
        _neuralFusionMenu = neuralFusionMenu;

        synapseCg = BaseGameObject.transform.GetComponentInChildren<CanvasGroup>();
        _isInSlotFeedback = BaseGameObject.transform.Find("In slot").gameObject;
        _isInSlotFeedback.SetActive(false);
        _isInUseFeedback = BaseGameObject.transform.Find("In use").gameObject;
        _isInUseFeedback.SetActive(false);
        _isInUseInOtherSkillsetFeedback = BaseGameObject.transform.Find("In skillset").gameObject;
        _isInUseInOtherSkillsetFeedback.SetActive(false);

        _enhanceTm = BaseGameObject.transform.Find("TVAL_EnhanceLvl").GetComponent<TextMeshProUGUI>();
    }

    public override void AssignNewObject(SynapseItem item) {
        AssignNewItemInternal(GenericItem.eItemType.synapse, item);
        SnappingLayers = DetermineSnappingLayers(item.StoredData.Type);

        BaseGameObject.name = item.StoredData.Id + "_" + item.ItemId;
        NewIndicator?.SetActive(item.IsNew);

        if (item.IsUnique()) {
            QualityImage.color = _uiGraphicsSo.itemQualityBgUnique;
            if (QualityOutlineImage != null) {
                QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineUnique;
            }
        }
        else {
            switch (item.GetQuality()) {
                case Quality.NORMAL:
                    QualityImage.color = _uiGraphicsSo.itemQualityBgNormal;
                    if (QualityOutlineImage != null) {
                        QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineNormal;
                    }
                    break;
                case Quality.UNCOMMON:
                    QualityImage.color = _uiGraphicsSo.itemQualityBgUncommon;
                    if (QualityOutlineImage != null) {
                        QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineUncommon;
                    }
                    break;
                case Quality.RARE:
                    QualityImage.color = _uiGraphicsSo.itemQualityBgRare;
                    if (QualityOutlineImage != null) {
                        QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineRare;
                    }
                    break;
                case Quality.EPIC:
                    QualityImage.color = _uiGraphicsSo.itemQualityBgEpic;
                    if (QualityOutlineImage != null) {
                        QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineEpic;
                    }
                    break;
                case Quality.LEGENDARY:
                    QualityImage.color = _uiGraphicsSo.itemQualityBgLegendary;
                    if (QualityOutlineImage != null) {
                        QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineLegendary;
                    }
                    break;
            }
        }

        _enhanceTm.gameObject.SetActive(item.StoredData.EnhanceLevel > 0);
        _enhanceTm.text = "+" + item.StoredData.EnhanceLevel;

        _neuralShapingMenu.UpdateSynapseObjectState(this);

        if (_isSlotDraggable && !_isFusionSlot && Item.StoredData.Type == SynapseType.EFFECT) {
            _enhanceTm.rectTransform.anchoredPosition = new Vector2(_enhanceTm.rectTransform.anchoredPosition.x, -_enhanceTm.rectTransform.sizeDelta.y);
        }
    }

    public void ToggleIsInSlot(bool state) {
        _isInSlotFeedback.SetActive(state);
        IsInSlot = state;
    }

    public void ToggleIsInUseFeedback(bool state) {
        _isInUseFeedback.SetActive(state);
        synapseCg.alpha = state ? 0.35f : 1f;
    }

    public void ToggleIsInUseInOtherSkillsetFeedback(bool state) {
        _isInUseInOtherSkillsetFeedback.SetActive(state);
    }


    public void DisableQualityFeedback() {
        QualityImage.gameObject.SetActive(false);
    }

    public void SetIsSlotDraggable() {
        _isSlotDraggable = true;
    }
    public void SetIsFusionSlot() {
        _isFusionSlot = true;
    }

    private bool IsFtueActionLocked() {
        return FTUEActionManager.IsFtueActionLocked(new List<FTUEActionCheckParam> { new FTUEActionCheckParam("Opened synapse collection", Item.GetDataId()), new FTUEActionCheckParam("Slotted synapse type", (int)Item.StoredData.Type), new FTUEActionCheckParam("Slotted synapse", Item.GetDataId()) });
    }
}
