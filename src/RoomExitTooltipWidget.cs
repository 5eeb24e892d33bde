/*
 * Shows exit tooltips for the rooms next to the current map room, using a fixed pool of four
 * RoomExitWidgetInstance objects cloned from a template in the RoomExitTooltipWidget constructor.
 * DisplayTooltipOverride hands the first free instance to a room and records the pair in a
 * dictionary, so later ToggleDetails calls reach the right instance. DisableAll hides every
 * instance and clears that dictionary, which frees the whole pool again. Each instance picks a
 * colour, label and icon by comparing the room's depth with the current room and the unlocked
 * depth. It places an out-of-focus mark for reachable rooms and shows a count tied to the main
 * transposition objective.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization.Components;
using Mitevel.Collections;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class RoomExitTooltipWidget : TooltipWidget<MapRoom>
{
    /// <summary>
    /// Pool filled once in the constructor; its size never changes afterwards.
    /// </summary>
    private List<RoomExitWidgetInstance> _roomExitWidgetInstances;
    /// <summary>
    /// Maps each displayed room to the pool instance showing it. A room holds at most one instance,
    /// and entries are only removed all at once by DisableAll.
    /// </summary>
    private Dictionary<MapRoom, RoomExitWidgetInstance> _instancesPerRoom;
    
    
    /// <summary>
    /// Shows the room in the first instance whose inUse flag is false, then returns. When all four
    /// instances are in use, nothing is shown. If the room already has an instance, each free
    /// instance logs a warning and is skipped, so no second tooltip is made.
    /// </summary>
    public void DisplayTooltipOverride(MapRoom currentRoom, MapRoom room, TranspositionObjectivesManager objectivesManager, GameState gameState, GameDataDatabase gameDataDb, Vector2 pos, bool reverseDoor = false)
    {
        foreach (var roomExitWidgetInstance in _roomExitWidgetInstances)
        {
            if (!roomExitWidgetInstance.inUse)
            {
                if (_instancesPerRoom.ContainsKey(room))
                {
                    Debug.LogWarning($"Trying to add room {currentRoom?.LayoutId} again in RoomExitTooltipWidget");
                    continue;
                }

                // Only the first conditional reward type is passed on; a room with none falls back
                // to actor.
                GenericItem.eItemType roomRewards = room.ConditionalRewardTypes.NullOrEmpty()
                    ? GenericItem.eItemType.actor
                    : room.ConditionalRewardTypes[0];
                
                roomExitWidgetInstance.Display(currentRoom, room.RoomDepth, reverseDoor, pos, room.RoomAffixData, roomRewards, room, objectivesManager, gameState, gameDataDb);
                _instancesPerRoom.Add(room, roomExitWidgetInstance);

                // A newly shown tooltip starts with its details collapsed until ToggleDetails
                // turns them on.
                roomExitWidgetInstance.ToggleDetails(false, room);
                return;
            }
        }
    }

    public void ToggleDetails(MapRoom room, bool state)
    {
        // Rooms never shown by DisplayTooltipOverride, or already cleared by DisableAll, are
        // ignored.
        if (!_instancesPerRoom.ContainsKey(room))
        {
            return;
        }
        _instancesPerRoom[room].ToggleDetails(state, room);
    }
    
    public void DisableAll()
    {
        foreach (var roomExitWidgetInstance in _roomExitWidgetInstances)
        {
            roomExitWidgetInstance.Hide();
        }
        // Clearing after the hide loop leaves no room mapped to an instance that is no longer in
        // use.
        _instancesPerRoom.Clear();
    }
    
    public RoomExitTooltipWidget(RectTransform rectTransform, UIGraphicsScriptableObject uiGraphicsSo, IconsScriptableObject iconsSo, GameObject roomExitWidgetInstanceTemplate, OutOfFocusMarksManager outOfFocusMarksManager, Vector2 hBounds, Vector2 vBounds) : base(rectTransform, hBounds, vBounds)
    {
        _roomExitWidgetInstances = new List<RoomExitWidgetInstance>();
        _instancesPerRoom = new Dictionary<MapRoom, RoomExitWidgetInstance>();
        // Four instances are made up front, each parented to this tooltip's RectTransform and
        // hidden, so inUse starts false for all of them.
        for (var i = 0; i < 4; i++)
        {
            var roomExitWidgetInstance = new RoomExitWidgetInstance(
                Object.Instantiate(roomExitWidgetInstanceTemplate, rectTransform),
                uiGraphicsSo, iconsSo,
                outOfFocusMarksManager
            );
            roomExitWidgetInstance.Hide();
            _roomExitWidgetInstances.Add(roomExitWidgetInstance);
        }
    }
    
}


/// <summary>
/// Drives one exit tooltip object. RoomExitTooltipWidget reads the inUse flag to see whether it is
/// taken, Display sets it up and marks it taken, and Hide frees it together with its out-of-focus
/// mark.
/// </summary>
public class RoomExitWidgetInstance
{
    /// <summary>
    /// Rotation read from the object at construction. _reverseEulerRot mirrors it by negating x and
    /// z, so (10, 20, 30) becomes (-10, 20, -30).
    /// </summary>
    private Vector3 _baseEulerRot;
    private Vector3 _reverseEulerRot;
    
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private IconsScriptableObject _iconsSo;
    private OutOfFocusMarksManager _outOfFocusMarksManager;
    
    private RectTransform _rt;

    private Image _roomTypeIcon;
    private Image _roomSecondaryRewardTypeIcon;
    private Image _roomSecondaryRewardTypeBg;
    private TextMeshProUGUI _roomSecondaryRewardTm;
    private LocalizeStringEvent _roomSecondaryRewardLs;
    private TextMeshProUGUI _roomTypeTm;
    private LocalizeStringEvent _roomTypeLs;
    private RectTransform _objectiveEntityCountRt;
    private TextMeshProUGUI _objectiveEntityCountTm;
    private Image _objectiveEntityCountPortrait;
    private Image _objectiveEntityCountMemoryImg;
    private Image _objectiveEntityCountOutline;
    private GameObject _prowessBonusObj;
    private RectTransform _roomTypeRt;
    private RectTransform _iconRt;
    
    private RectTransform _affixRt;
    private RectTransform _clickToExitRt;
    private TextMeshProUGUI _affixTM;
    private Image _affixOutline;

    /// <summary>
    /// Mark obtained from the manager in Display and kept so Hide can release it; null while none
    /// is held.
    /// </summary>
    private OutOfFocusMark _outofFocusMark;
    
    public bool inUse;

    public void Display(MapRoom currentRoom, int roomDepth, bool reverseRot, Vector2 pos, List<RoomAffixData> affixes, GenericItem.eItemType roomSecondaryObjectiveRewardTypes, MapRoom room, TranspositionObjectivesManager objectivesManager, GameState gameState, GameDataDatabase gameDataDatabase)
    {
        inUse = true;
        Color color;
        Material oofMarkGlowMaterial = null;
        // A null progression state counts as unlocked depth 3. With unlocked depth 2, a room at
        // depth 3 is unreachable, while a room at depth 2 is not.
        bool roomIsUnreachable = (gameState.progressionState?.unlockedTranspositionDepth ?? 3) < roomDepth;
        
        // Colour checks run in order: unreachable first, then depth 0, then the same depth as the
        // current room. Any other depth uses the depth3 colour. Unreachable rooms get no glow
        // material.
        if (roomIsUnreachable)
        {
            color = _uiGraphicsSo.unreachableDepth;
        }
        else if (roomDepth == 0)
        {
            color = _uiGraphicsSo.chargedInstant;
            oofMarkGlowMaterial = _uiGraphicsSo.normalOofMarkGlow;
        }
        else if (currentRoom.RoomDepth == roomDepth)
        {
            color = _uiGraphicsSo.depth1;
            oofMarkGlowMaterial = _uiGraphicsSo.depth1OofMarkGlow;
        }
        else
        {
            color = _uiGraphicsSo.depth3;
            oofMarkGlowMaterial = _uiGraphicsSo.depth3OofMarkGlow;
        }

        _affixOutline.color = color;
        _roomTypeTm.color = color;
        _roomSecondaryRewardTypeIcon.color = color;
        _roomSecondaryRewardTm.color = color;
        
        // The secondary reward icon and its label appear only for depth 0 rooms whose reward type
        // has an integer value above zero. The label's itemType variable is set to a localization
        // key for that type, with label_items as the fallback.
        if ((int)roomSecondaryObjectiveRewardTypes > 0 && roomDepth == 0)
        {
            switch (roomSecondaryObjectiveRewardTypes)
            {
                case GenericItem.eItemType.synapse:
                    Singleton<LocUtility>.Instance.UpdateLocVarWithLocString(_roomSecondaryRewardLs, "itemType", "itemType_synapses");
                    break;
                case GenericItem.eItemType.gear:
                    Singleton<LocUtility>.Instance.UpdateLocVarWithLocString(_roomSecondaryRewardLs, "itemType", "itemType_gear");
                    break;
                case GenericItem.eItemType.ankh:
                    Singleton<LocUtility>.Instance.UpdateLocVarWithLocString(_roomSecondaryRewardLs, "itemType", "label_ankhs");
                    break;
                case GenericItem.eItemType.ponderShard:
                    Singleton<LocUtility>.Instance.UpdateLocVarWithLocString(_roomSecondaryRewardLs, "itemType", "mindTree_label_PonderShards");
                    break;
                case GenericItem.eItemType.neuralKey:
                    Singleton<LocUtility>.Instance.UpdateLocVarWithLocString(_roomSecondaryRewardLs, "itemType", "mindTree_label_NeuralKeys");
                    break;
                case GenericItem.eItemType.fusionCatalyst:
                    Singleton<LocUtility>.Instance.UpdateLocVarWithLocString(_roomSecondaryRewardLs, "itemType", "label_catalysts");
                    break;
                case GenericItem.eItemType.currencyItem:
                    Singleton<LocUtility>.Instance.UpdateLocVarWithLocString(_roomSecondaryRewardLs, "itemType", "label_items");
                    break;
                default:
                    Singleton<LocUtility>.Instance.UpdateLocVarWithLocString(_roomSecondaryRewardLs, "itemType", "label_items");
                    break;
            }
            
            _roomSecondaryRewardTypeIcon.sprite = _iconsSo.GetSecondaryObjectiveRewardIcon(roomSecondaryObjectiveRewardTypes);
            _roomSecondaryRewardTypeIcon.gameObject.SetActive(true);
        }
        else
        {
            _roomSecondaryRewardTypeIcon.gameObject.SetActive(false);
        }
        
        // Label checks follow the colour checks. A room shallower than the current one and not at
        // depth 0 matches no branch and keeps the text from its previous display.
        if ((gameState.progressionState?.unlockedTranspositionDepth ?? 3) < roomDepth)
        {
            _roomTypeTm.text = Singleton<LocUtility>.Instance.GetLocStringText("roomLabel_unreachableDepths");
        }
        else if (room.RoomDepth == 0)
        {
            _roomTypeTm.text = Singleton<LocUtility>.Instance.GetLocStringText("roomLabel_markedPath");
        }
        else if (room.RoomDepth == currentRoom.RoomDepth)
        {
            _roomTypeTm.text = Singleton<LocUtility>.Instance.GetLocStringText("roomLabel_explore").Replace("{depth}", room.RoomDepth.ToString()); 
        }
        else if (room.RoomDepth > currentRoom.RoomDepth)
        {
            _roomTypeTm.text = Singleton<LocUtility>.Instance.GetLocStringText("roomLabel_exploreDeeper").Replace("{depth}", room.RoomDepth.ToString());
        }

        // The boss flag only changes the icon at depth 0; see GetDoorExitIcon.
        _roomTypeIcon.sprite = GetDoorExitIcon(room.RoomDepth, room.RoomDepth == currentRoom.RoomDepth, room.RoomType == RoomType.BOSS, roomIsUnreachable);
        

        _rt.anchoredPosition = pos;

        Color centerColor = color;
        Color middleColor = color;
        Material middleMaterial = oofMarkGlowMaterial;
        
        // The mark is placed at the exit position before the tooltip offset is added below, so the
        // mark stays on the exit while the tooltip itself is shifted. Unreachable rooms get no
        // mark.
        if (!roomIsUnreachable)
        {
            _outofFocusMark = _outOfFocusMarksManager.DisplayOutOfFocusMark(_rt.position, _roomTypeIcon.sprite, _roomTypeIcon.color, Color.black, centerColor, middleColor, middleMaterial, new Vector2(4f, 4f));
        }
        
        _rt.anchoredPosition += _uiGraphicsSo.roomExitTooltipOffset;

        // The count depends on the main objective. Kill objectives count entities matching the
        // first target id, and memory objectives count memory holders plus stored memories. Other
        // objectives clear the text, and ToggleDetails then hides the count.
        if (objectivesManager.MainObjective.Type == TranspositionObjective.ObjectiveType.KillEntities)
        {
            // Any null step in this chain, or an empty target list, gives an empty id and leaves
            // the count fields as they were.
            string targetEntity = gameState.transpositionData?.patient?.MapData?.mapObjective?.targetEntities?.Keys.FirstOrDefault() ?? "";
            if (!string.IsNullOrEmpty(targetEntity))
            {
                TranspositionEntity targetActor = gameDataDatabase.GetActorInstance(targetEntity);
                _objectiveEntityCountPortrait.sprite = _iconsSo.GetEntityPortrait(targetActor.GraphicsComponent.PortraitId);
                int entitiesInRoomCount = room.GetEntities().Where(x => x.Id == targetEntity).ToList().Count;
                _objectiveEntityCountTm.text = entitiesInRoomCount.ToString();
                _objectiveEntityCountOutline.color = _uiGraphicsSo.highlightPink;
                _objectiveEntityCountTm.color = _uiGraphicsSo.highlightPink;
                _objectiveEntityCountPortrait.gameObject.SetActive(true);
                _objectiveEntityCountMemoryImg.gameObject.SetActive(false);
            }
        }
        else if (objectivesManager.MainObjective.Type == TranspositionObjective.ObjectiveType.PreserveMemories || 
            objectivesManager.MainObjective.Type == TranspositionObjective.ObjectiveType.ZeroInstability)
        {
            // Two entities with the Memory holder passive and three room memories give 5. A null
            // memory list counts as 0.
            int nbOfMemoriesHolder = room.GetEntities().Where(e => e.PassiveEffects != null && e.PassiveEffects.Contains("Memory holder")).ToList().Count;
            int memoriesNb = nbOfMemoriesHolder + (room.GetMemories()?.Count ?? 0);
            _objectiveEntityCountTm.text = memoriesNb.ToString();
            _objectiveEntityCountOutline.color = _uiGraphicsSo.chargedInstant;
            _objectiveEntityCountTm.color = _uiGraphicsSo.chargedInstant;
            _objectiveEntityCountPortrait.gameObject.SetActive(false);
            _objectiveEntityCountMemoryImg.gameObject.SetActive(true);
        }
        else
        {
            _objectiveEntityCountTm.text = "";
        }

       // reverseRot selects the mirrored rotation saved at construction.
       _rt.rotation= reverseRot ? Quaternion.Euler(_reverseEulerRot) : Quaternion.Euler(_baseEulerRot);
        _rt.gameObject.SetActive(true);
    }

    public void ToggleDetails(bool state, MapRoom room)
    {
        _roomTypeRt.gameObject.SetActive(state);
        _clickToExitRt.gameObject.SetActive(state);
        // The objective count shows only when details are on, a count text was set, and the room
        // is at depth 0.
        _objectiveEntityCountRt.gameObject.SetActive(state && !string.IsNullOrEmpty(_objectiveEntityCountTm.text) && room.RoomDepth == 0);
        _roomSecondaryRewardTm.gameObject.SetActive(state);
        _roomSecondaryRewardTypeBg.gameObject.SetActive(state);
    }
    
    public void Hide()
    {
        // Clearing the field after release keeps a second Hide from releasing the same mark again.
        inUse = false;
        if (_outofFocusMark != null)
        {
            _outOfFocusMarksManager.ReleaseMark(_outofFocusMark);
            _outofFocusMark = null;
        }

        _rt.gameObject.SetActive(false);
    }

    /// <summary>
    /// Priority order: too deep first, then depth 0 split into boss or waymarked, then same depth
    /// as explore, and anything else as explore deeper.
    /// </summary>
    private Sprite GetDoorExitIcon(int depth, bool sameDepth, bool isBoss, bool tooDeep)
    {
        if (tooDeep)
        {
            return _iconsSo.GetUiMiscIcon("Room_TooDeep");
        }

        if (depth == 0)
        {
            if (isBoss)
            {
                return _iconsSo.GetUiMiscIcon("Room_Boss");
            }
            return _iconsSo.GetUiMiscIcon("Room_Waymarked");
        }

        if (sameDepth)
        {
            return _iconsSo.GetUiMiscIcon("Room_Explore");
        }
        return _iconsSo.GetUiMiscIcon("Room_ExploreDeeper");
    }
    public RoomExitWidgetInstance(GameObject go, UIGraphicsScriptableObject uiGraphicsSo, IconsScriptableObject iconsSo, OutOfFocusMarksManager outOfFocusMarksManager)
    {
        // Children are found by fixed names and paths under the cloned template; a missing name
        // throws a null reference here.
        _rt = go.GetComponent<RectTransform>();

        _roomTypeIcon = _rt.Find("Icon").GetComponent<Image>();
        _roomSecondaryRewardTypeIcon = _roomTypeIcon.transform.Find("Secondary reward icon").GetComponent<Image>();
        _roomSecondaryRewardTm = _roomSecondaryRewardTypeIcon.transform.GetComponentInChildren<TextMeshProUGUI>(true);
        _roomSecondaryRewardTypeBg = _roomSecondaryRewardTypeIcon.transform.Find("Bg").GetComponent<Image>();
        _roomSecondaryRewardLs = _roomSecondaryRewardTm.GetComponent<LocalizeStringEvent>();
        _iconRt = _roomTypeIcon.rectTransform;
        _roomTypeRt = _rt.Find("Room type").GetComponent<RectTransform>();
        _roomTypeTm = _roomTypeRt.GetComponentInChildren<TextMeshProUGUI>(true);
        _clickToExitRt = _rt.Find("Click to exit").GetComponent<RectTransform>();
        _objectiveEntityCountRt = _rt.Find("Objective entity count").GetComponent<RectTransform>();
        _objectiveEntityCountTm = _objectiveEntityCountRt.Find("TVAL_ExitTooltip_ObjQty").GetComponent<TextMeshProUGUI>();
        _objectiveEntityCountPortrait = _objectiveEntityCountRt.Find("IMG_ExitTooltip_PortraitMask").Find("IMG_ExitTooltip_Portrait").GetComponent<Image>();
        _objectiveEntityCountMemoryImg = _objectiveEntityCountRt.Find("IMG_ExitTooltip_PortraitMask").Find("IMG_ExitTooltip_MemoryIcon").GetComponent<Image>();
        _objectiveEntityCountOutline = _objectiveEntityCountRt.Find("IMG_ExitTooltip_Outline").GetComponent<Image>();
        _prowessBonusObj = _rt.Find("Subconscious depths").gameObject;
        _affixRt = _rt.Find("Affixes").GetComponent<RectTransform>();
        _affixTM = _affixRt.Find("Affix text").GetComponent<TextMeshProUGUI>();
        _affixOutline = _affixRt.Find("Outline").GetComponent<Image>();
        _affixRt.gameObject.SetActive(false);

        // Captured at construction, so both rotations derive from the template's own rotation.
        _baseEulerRot = _rt.rotation.eulerAngles;
        _reverseEulerRot =  new Vector3(-_baseEulerRot.x, _baseEulerRot.y, -_baseEulerRot.z);
        
        _uiGraphicsSo = uiGraphicsSo;
        _iconsSo = iconsSo;

        _outOfFocusMarksManager = outOfFocusMarksManager;
    }
}
