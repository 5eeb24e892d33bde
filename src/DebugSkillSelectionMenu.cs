/*
 * Builds a grid of toggles, one per player-accessible skill, and counts how many are switched on.
 * Initialize must run first. It stores the database, parser and callback, then creates a toggle
 * for each sorted skill key. Each toggle's value change is wired to ToggleSkill, and its hover
 * enter and exit are wired to ChangeDescTo. Every toggle change, whether clicked or set by
 * AdjustTogglesToBuild, moves SelectedSkillNumber by one and forwards the new state to the stored
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Debugging;
using UnityEngine.EventSystems;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class DebugSkillSelectionMenu : MonoBehaviour
{
    [SerializeField] private GameObject toggleTemplate;
    [SerializeField] private Transform parentSection;
    [SerializeField] private Text skillDescText, skillNameText;

    /// <summary>
    /// Anchored position of the first toggle; later toggles are offset from it by column and row.
    /// </summary>
    private readonly Vector2 ZERO_POS = new Vector2(-388.2f, 171.7f);
    
    public const int MIN_SKILL_COUNT = 1;
    public const int MAX_SKILL_COUNT = 11;
    private const int TOGGLE_X_OFFSET = 70;
    private const int TOGGLE_Y_OFFSET = -70;
    private const int TOGGLES_PER_LINE = 12;

    private GameDataDatabase database;
    private DescriptionParser parser;
    public int SelectedSkillNumber { get; private set; }
    
    /// <summary>
    /// Keyed by skill key; only skills that passed the filters in Initialize get an entry.
    /// </summary>
    public Dictionary<string, Toggle> toggles; // skillKey/
    private int nbrOfToggles;
    private Action<bool> toggleCallback;
    
    public void Initialize(GameDataDatabase database, DescriptionParser parser, Action<bool> toggleCallback)
    {
        this.parser = parser;
        this.database = database;
        this.toggleCallback = toggleCallback;
        toggles = new Dictionary<string, Toggle>();
        var keys = database.GetSkillKeys();
        Array.Sort(keys);
        foreach (var key in keys)
        {
            var skill = database.GetSkillInstance(key);
            if (!skill.DebugIsPlayerAccessible) continue;
            // Skills whose id contains DEBUG are listed only when debug data is included.
            if (skill.Id.Contains("DEBUG") && !Singleton<DebugParameters>.Instance.IncludeDebugData) continue;
            
            // The column is the index modulo 12 and the row is the index divided by 12. The 14th
            // toggle (index 13) sits at column 1, row 1, so its position is (-388.2 + 70, 171.7 -
            // 70) = (-318.2, 101.7).
            Vector2 pos = ZERO_POS + new Vector2(nbrOfToggles % TOGGLES_PER_LINE * TOGGLE_X_OFFSET,
                nbrOfToggles / TOGGLES_PER_LINE * TOGGLE_Y_OFFSET);
            
            var instance = Instantiate(toggleTemplate, parentSection, false);
            var rTransform = instance.GetComponent<RectTransform>();
            rTransform.anchoredPosition = pos;
            rTransform.localScale = new Vector3(0.9f, 0.9f, 1f);
            var newToggle = instance.GetComponent<Toggle>();
            newToggle.onValueChanged.AddListener(ToggleSkill);

            var trigger = instance.GetComponent<EventTrigger>();
            var onPointerEntryEvent = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            onPointerEntryEvent.callback.AddListener((eventData) => ChangeDescTo(skill));
            trigger.triggers.Add(onPointerEntryEvent);

            var onPointerExitEvent = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            onPointerExitEvent.callback.AddListener((eventData) => ChangeDescTo(null));
            trigger.triggers.Add(onPointerExitEvent);

            var lbl = instance.transform.Find("Label").GetComponent<TextMeshProUGUI>();
            lbl.text = key;
            var awarenessObj = instance.transform.Find("Awareness");
            // The awareness marker is only ever switched on here, so skills without an awareness
            // cost keep the template's own state.
            if (skill.AwarenessCost > 0) awarenessObj.gameObject.SetActive(true);
            
            toggles.Add(key, newToggle);
            ++nbrOfToggles;
        }
    }

    /// <summary>
    /// Turns each toggle on exactly when its key matches the id of a skill in the list; a null list
    /// turns every toggle off. Unity raises onValueChanged only when a toggle's value actually
    /// changes, so each real change passes through ToggleSkill and updates the counter and
    /// callback.
    /// </summary>
    public void AdjustTogglesToBuild(List<Skill> skills)
    {
        foreach (var key in toggles.Keys)
        {
            if (skills == null)
            {
                toggles[key].isOn = false;
                continue;
            }

            var isMatch = skills.Find(x => x.Id == key) != null;
            if (!isMatch)
            {
                toggles[key].isOn = false;
                continue;
            }

            toggles[key].isOn = true;
        }
    }
    
    /// <summary>
    /// Hover handler. A null skill clears only the description, so the last skill name stays shown.
    /// With no parser, hovering a skill changes nothing.
    /// </summary>
    private void ChangeDescTo(Skill skill)
    {
        if (skill == null)
        {
            skillDescText.text = "";
            return;
        }
        if (parser != null)
        {
            skillNameText.text = skill.Name;
            skillDescText.text = parser.ParseSkill(skill);
        }
    }

    public void ToggleSkill(bool state)
    {
        // The counter relies on each call reporting a real on/off change, which is how Unity
        // toggle events behave.
        SelectedSkillNumber += state ? 1 : -1;
        toggleCallback(state);
    }
}
