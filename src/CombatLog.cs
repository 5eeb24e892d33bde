/*
 * Keeps a scrolling combat log in a TextMeshPro text and can move that log to another parent when
 * the player dies. AddActionLine and AddActionLineDeath build each line from a localized template
 * by swapping in placeholders. Caster names are colored by team, and a number is added when
 * several entities share a name; a 1-based turn indicator is appended. AddLine then appends the
 * line and drops the oldest one once the cap is passed. Start must run first because it builds the
 * name dictionaries and finds the text, and Initialize must supply the encounter manager before
 * any logging or Clear.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Utility;
using System;
using System.Collections.Generic;
using Action = Mitevel.Transposition.Action;

public class CombatLog : MonoBehaviour
{
    /// <summary>
    /// Caster and entity names longer than this are cut to their first 25 characters plus "...".
    /// </summary>
    private const int TEXT_LENGTH = 25;
    /// <summary>
    /// Skill action names are cut at this length instead, for example a 40-character name becomes
    /// 35 characters plus "...".
    /// </summary>
    private const int ACTION_TEXT_LENGTH = 35;

    /// <summary>
    /// Once the line counter goes above this value, AddLine removes the oldest line.
    /// </summary>
    [SerializeField] private int _maxNumberOfLines = 50;
    /// <summary>
    /// Target parent and sibling index used by SetDeathParenting.
    /// </summary>
    [SerializeField] private Transform _deadParent;
    [SerializeField] private int _deadSiblingIndex;

    /// <summary>
    /// First child of this object; Toggle shows and hides it, and Start looks for the Viewport
    /// under it.
    /// </summary>
    private Transform _mask;

    private TextMeshProUGUI _textMesh;
    private UIGraphicsScriptableObject _uiGraphicsSO;
    private TurnBasedEncounterManager _tbeManager;

    /// <summary>
    /// Counted by AddLine and reset only by Clear; it is never recomputed from the text itself.
    /// </summary>
    private int _currentNumberOfLines;
    private List<int> _lineCharCount;

    /// <summary>
    /// Maps each entity id to its index among entities with the same name; index 0 shows no suffix,
    /// while 1 shows " (1)".
    /// </summary>
    private Dictionary<EntityID, int> _roomEntitiesWithIndex;
    /// <summary>
    /// For each name, the highest index handed out so far; the first entity seen with a name gets
    /// 0.
    /// </summary>
    private Dictionary<string, int> _entityNameOccurrence;
    /// <summary>
    /// Captured in Start so that ResetParenting can restore the log after SetDeathParenting.
    /// </summary>
    private Transform _initialParent;
    private int _initialSiblingIndex;

    
    void Start()
    {
        _mask = transform.GetChild(0);
        // The true argument lets the text be found even while it or its parents are inactive.
        _textMesh = _mask.Find("Viewport").GetComponentInChildren<TextMeshProUGUI>(true);

        _lineCharCount = new List<int>();
        _roomEntitiesWithIndex = new Dictionary<EntityID, int>();
        _entityNameOccurrence = new Dictionary<string, int>();
        
        _initialParent =  transform.parent;
        _initialSiblingIndex = transform.GetSiblingIndex();
    }

    public void Initialize(UIGraphicsScriptableObject uiGraphicsSo, TurnBasedEncounterManager tbeManager)
    {
        _uiGraphicsSO = uiGraphicsSo;
        _tbeManager = tbeManager;
    }

    public void AddActionLine(Action action, TranspositionEntity targetEntity)
    {
        // Actions are not logged at all outside combat.
        if (_tbeManager.IsOutOfCombat) return;

        string caster;
        // The first time an entity id is seen, it gets the next index for its name; for example,
        // the first "Wolf" gets 0 and the second gets 1, which shows as "Wolf (1)".
        if (!_roomEntitiesWithIndex.ContainsKey(action.Caster.EID))
        {
            if (_entityNameOccurrence.ContainsKey(action.Caster.Name))
                _entityNameOccurrence[action.Caster.Name]++;
            else
                _entityNameOccurrence.Add(action.Caster.Name, 0);

            _roomEntitiesWithIndex.Add(action.Caster.EID, _entityNameOccurrence[action.Caster.Name]);
        }

        // The player always shows as a fixed name in the Gameplay color with no suffix; team 0
        // uses the Ally color, and every other team uses the Enemy color.
        if (action.Caster.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid()) 
            caster = DescriptionParser.ColoredText("Eiris", DescColorType.Gameplay);
        else if (action.Caster.Team == 0)
        {
            string casterName = action.Caster.Name;
            // A null name skips truncation because of ?.; a 30-character name becomes 25
            // characters plus "...".
            if (casterName?.Length > TEXT_LENGTH) casterName = casterName.Substring(0, TEXT_LENGTH) + "...";
        
            caster = DescriptionParser.ColoredText(
                casterName + 
                    (_roomEntitiesWithIndex[action.Caster.EID] > 0 ? " (" + _roomEntitiesWithIndex[action.Caster.EID] + ")" : ""),
                DescColorType.Ally);
        }
        else
        {
            string casterName = action.Caster.Name;
            if (casterName?.Length > TEXT_LENGTH) casterName = casterName.Substring(0, TEXT_LENGTH) + "...";

            caster = DescriptionParser.ColoredText(
                casterName + 
                    (_roomEntitiesWithIndex[action.Caster.EID] > 0 ? " (" + _roomEntitiesWithIndex[action.Caster.EID] + ")" : ""),
                DescColorType.Enemy);
        }

        string line = "";
        // parse action
        if (action.GetType() == typeof(MovementAction))
        {
            MovementAction movementAction = (MovementAction) action;
            // The tile count is the path length minus 1; for example, a path of 4 entries reports
            // 3 tiles.
            line += Singleton<LocUtility>.Instance.GetLocStringText("combatLog_movementAction").Replace("{caster}", caster).Replace(
                "{tileCount}", (movementAction.Path.Length - 1).ToString()).Replace("{ap}", action.APCost.ToString());
        }
        else if (action.GetType() == typeof(SkillAction))
        {
            SkillAction skillAction = (SkillAction) action;

            // Skills flagged NoCombatLog, auto-cast skills and on-death skills return here before
            // AddLine, so they log nothing.
            if (skillAction.Skill.NoCombatLog || skillAction.AutoCast || skillAction.OnDeath) return; 
            
            string target = "";
            // A null target shows the target position as x and y; a self-target shows the "self"
            // text only for the player and nothing for anyone else; any other target shows its
            // name.
            if (targetEntity == null) 
                target = Singleton<LocUtility>.Instance.GetLocStringText("combatLog_targetPosition").Replace(
                    "{Position.x}", action.TargetPosition.x.ToString()).Replace(
                    "{Position.y}", action.TargetPosition.y.ToString());
            else if (targetEntity == action.Caster)
                if (action.Caster.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid()) target = Singleton<LocUtility>.Instance.GetLocStringText("combatLog_targetSelf");
                else target = "";
            else
                target = Singleton<LocUtility>.Instance.GetLocStringText("combatLog_targetName").Replace("{name}", targetEntity.Name);

            // Despite its name, this variable holds the action name, cut at ACTION_TEXT_LENGTH.
            string casterName = action.Name;
            if (casterName?.Length > ACTION_TEXT_LENGTH) casterName = casterName.Substring(0, ACTION_TEXT_LENGTH) + "...";
                
            // Delayed skills use a different template key but fill the same placeholders.
            if (skillAction.IsDelayed)
                line += Singleton<LocUtility>.Instance.GetLocStringText("combatLog_castDelayedSkill").Replace(
                    "{caster}", caster).Replace("{action}", casterName).Replace(
                    "{target}", target).Replace("{ap}", skillAction.APCost.ToString());
            else
                line += Singleton<LocUtility>.Instance.GetLocStringText("combatLog_castSkill").Replace(
                    "{caster}", caster).Replace("{action}", casterName).Replace(
                    "{target}", target).Replace("{ap}", skillAction.APCost.ToString());
        }
        else if (action.GetType() == typeof(InteractionAction))
        {
            InteractionAction interactionAction = (InteractionAction) action;

            // The interaction name is lowercased before it is inserted.
            line += Singleton<LocUtility>.Instance.GetLocStringText("combatLog_interaction").Replace("{caster}", caster).Replace(
                "{interaction}", interactionAction.Interaction.InteractionName.ToLower()).Replace(
                "{reference}", interactionAction.Interaction.ReferenceEntity.Name).Replace("{ap}", action.APCost.ToString());
        }

        // add turn indicator
        line += " " + Singleton<LocUtility>.Instance.GetLocStringText("combatLog_turnIndicator").Replace(
            "{turnCount}", (_tbeManager.CurrentTurnSinceRoomStarted + 1).ToString());

        // The turn indicator added just above is 1-based, so CurrentTurnSinceRoomStarted 0 shows
        // as turn 1.
        AddLine(line);
    }

    /// <summary>
    /// Unlike AddActionLine, this method has no out-of-combat check; it registers the entity the
    /// same way before building its name.
    /// </summary>
    public void AddActionLineDeath(TranspositionEntity entity)
    {
        if (!_roomEntitiesWithIndex.ContainsKey(entity.EID))
        {
            if (_entityNameOccurrence.ContainsKey(entity.Name))
                _entityNameOccurrence[entity.Name]++;
            else
                _entityNameOccurrence.Add(entity.Name, 0);

            _roomEntitiesWithIndex.Add(entity.EID, _entityNameOccurrence[entity.Name]);
        }

        // Team 1 gets the Ally color, team 0 the Enemy color, and any other team the Gameplay
        // color.
        DescColorType textColor = entity.Team == 1 ? DescColorType.Ally : (entity.Team == 0 ? DescColorType.Enemy : DescColorType.Gameplay);
        string caster;
        // The player shows as a fixed name in the Ally color, with no duplicate suffix.
        if (entity.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid()) 
            caster = DescriptionParser.ColoredText("Eiris", DescColorType.Ally);
        else
        {
            string casterName = entity.Name;
            if (casterName?.Length > TEXT_LENGTH) casterName = casterName.Substring(0, TEXT_LENGTH) + "...";
        
            caster = DescriptionParser.ColoredText(
                casterName + 
                    (_roomEntitiesWithIndex[entity.EID] > 0 ? " (" + _roomEntitiesWithIndex[entity.EID] + ")" : ""),
                textColor);
        }
        
        // parse action
        string line = "";
        // The player's death uses its own template key.
        if (entity.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid())
            line += Singleton<LocUtility>.Instance.GetLocStringText("combatLog_playerDeath").Replace("{caster}", caster);
        else
            line += Singleton<LocUtility>.Instance.GetLocStringText("combatLog_death").Replace("{caster}", caster);
        
        // add turn indicator
        line += " " + Singleton<LocUtility>.Instance.GetLocStringText("combatLog_turnIndicator").Replace(
            "{turnCount}", (_tbeManager.CurrentTurnSinceRoomStarted + 1).ToString());

        AddLine(line);
    }
    
    /// <summary>
    /// Each line is prefixed with a newline, so text that starts empty begins with "\n". When the
    /// cap is passed, the text is cut from its start up to the second newline position, which drops
    /// the first line. For example, "\nA\nB" with positions [0,2] becomes "\nB".
    /// </summary>
    public void AddLine(string line)
    {
        // Any exception is caught and logged as a warning with the line and stack trace, so one
        // failed add does not stop later logging.
        try
        {
            _textMesh.text += "\n" + line;
            _currentNumberOfLines++;

            if (_currentNumberOfLines > _maxNumberOfLines)
            {
                List<int> linePositions =
                    GridUtility.AllIndexesOfAny(_textMesh.text, Environment.NewLine.ToCharArray());
                // When fewer than two positions are found, nothing is removed, but the counter is
                // still decremented on the next line.
                if (linePositions.Count > 1) _textMesh.text = _textMesh.text.Remove(0, linePositions[1]);
                _currentNumberOfLines--;
            }
        }
        catch (Exception e)
        {
            WLog.LogWarning("CombatLog.AddLine catch exception when trying to add line " + line + " - " + e?.Message + ": " + e?.StackTrace, WLog.LogLevel.fundamental);
        }
    }

    /// <summary>
    /// Clears the text and counters, then pre-registers every actor in the encounter manager, so
    /// duplicate indices follow actor order. Names are keyed by actor.Id here, while the logging
    /// methods key by entity Name; an actor id that appears twice makes Dictionary.Add throw.
    /// </summary>
    public void Clear()
    {
        _textMesh.text = "";
        
        _lineCharCount.Clear();
        _currentNumberOfLines = 0;
        
        _roomEntitiesWithIndex.Clear();
        _entityNameOccurrence.Clear();
        for (int i = 0; i < _tbeManager.NumberOfActors; i++)
        {
            TranspositionActor actor = _tbeManager.GetActor(i);
            if (_entityNameOccurrence.ContainsKey(actor.Id))
                _entityNameOccurrence[actor.Id]++;
            else
                _entityNameOccurrence.Add(actor.Id, 0);
            
            _roomEntitiesWithIndex.Add(actor.EID, _entityNameOccurrence[actor.Id]);
        }
    }
    
    public void Toggle()
    {
        // Ignored while input is locked at HARD_LOCKED or higher.
        if (Singleton<GameFlowManager>.Instance.InputLockLevel >= InputLockLevel.HARD_LOCKED)
            return;

        // The flip is based on activeInHierarchy, so if a parent is inactive the mask is set
        // active rather than hidden.
        _mask.gameObject.SetActive(!_mask.gameObject.activeInHierarchy);
    }

    public void SetDeathParenting()
    {
        // Places the log under _deadParent at the configured sibling index; ResetParenting undoes
        // this using the values stored in Start.
        transform.SetParent(_deadParent);
        transform.SetSiblingIndex(_deadSiblingIndex);
    }

    public void ResetParenting()
    {
        transform.SetParent(_initialParent);
        transform.SetSiblingIndex(_initialSiblingIndex);
    }
}
