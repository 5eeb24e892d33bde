using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI.Extensions;
#if ENABLE_LOGS
using Mitevel.Logging;
#endif

[System.Serializable]
public class ProgressionTreeMenuNode : MonoBehaviour
{
    [System.Serializable]
    public class StringUiLineRendererDict : SerializableDictionary<string, UILineRenderer>
    {
    }

    public ProgressionTreeNodeImportance nodeImportance;
    public string nodeId;
    public StringUiLineRendererDict nodeLinks;
    [HideInInspector] public RectTransform rt;
    private EventTrigger _eventTrigger;
    public ProgressionTreeNodeVisual visual;
    private ProgressionTreeMenu _progressionTreeMenu;
    private AudioManager _audioManager;

    public void Initialize(ProgressionTreeMenu progressionTreeMenu, AudioManager audioManager)
    {
        _progressionTreeMenu = progressionTreeMenu;
        _audioManager = audioManager;

        _eventTrigger = GetComponent<EventTrigger>();

        var pointerEnterEntry = new EventTrigger.Entry
        {
            eventID = EventTriggerType.PointerEnter,
        };
        pointerEnterEntry.callback.AddListener((eventData) =>
        {
            OnPointerEnter();
        });
        _eventTrigger.triggers.Add(pointerEnterEntry);


        var pointerDown = new EventTrigger.Entry
        {
            eventID = EventTriggerType.PointerDown,
        };
        pointerDown.callback.AddListener((eventData) =>
        {
            OnPointerDown();
        });
        _eventTrigger.triggers.Add(pointerDown);

        var pointerExit = new EventTrigger.Entry
        {
            eventID = EventTriggerType.PointerExit,
        };
        pointerExit.callback.AddListener((eventData) =>
        {
            OnPointerExit();
        });
        _eventTrigger.triggers.Add(pointerExit);
    }

    public void ReplaceVisual(GameObject visualPrefabInstance)
    {
        var overrideVisual = false;
        Sprite iconSprite = null;
        var iconColor = Color.white;
        Vector2 iconPos = Vector2.zero;
        Vector2 iconSize = Vector2.zero;

        if (visual != null)
        {
            // We have an existing visual that we need to replace. We save the visual override data in order to apply to the new visual
            overrideVisual = true;

            iconSprite = visual.GetIconSprite();
            iconColor = visual.GetIconColor();
            iconPos = visual.GetIconPos();
            iconSize = visual.GetIconSize();

            DestroyImmediate(visual.gameObject);
        }

        visual = visualPrefabInstance.GetComponent<ProgressionTreeNodeVisual>();

        if (overrideVisual) visual.OverrideIconData(iconSprite, iconColor, iconPos, iconSize);
    }

    public void SetState(ProgressionTreeMenu.NodeState state)
    {
        visual.SetGraphics(state, _audioManager, _progressionTreeMenu.IsMenuUp);
    }

    private void OnPointerEnter()
    {
        _progressionTreeMenu.OnNodePointerEnter(nodeId, rt);
    }

    private void OnPointerExit()
    {
        _progressionTreeMenu.OnNodePointerExit();
    }

    private void OnPointerDown()
    {
        _progressionTreeMenu.OnNodeClick(nodeId);
    }
}
