/*
 * Draws the character stats panel: fixed rows for Hp and Discipline plus a pool of rows showing
 * one attribute type at a time, cycled with buttons. StatsMenuDisplay sorts the gear-menu
 * attributes into per-type name lists. Each MenuEirisStat row reads the player's attribute,
 * converts it by its display rule, and adds a prefix and percent sign. The panel slides between
 * deployed and retracted positions. Initialize must run before any other call since it creates the
 * rows and lists.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Localization.Components;
using Mitevel.Patterns;
using Mitevel.Transposition;

/// <summary>
/// Wraps one stat row; its transform needs children named Label and Value carrying TextMeshProUGUI
/// components.
/// </summary>
[SerializeField]
public class MenuEirisStat
{
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private TranspositionActor _playerEntity;  
    
    private Transform _transform;
    private TMPro.TextMeshProUGUI _label;
    private TMPro.TextMeshProUGUI _value;

    /// <summary>
    /// Builds the text from the attribute's maximum value, e.g. a minus100 rule with maximum 130,
    /// plus prefix and Percentage type gives "+30%".
    /// </summary>
    public void Display(string attributeId)
    {
        var attribute = DescriptionParser.GetAttributeInfo(attributeId);
        _label.text = Singleton<LocUtility>.Instance.GetLocStringText(attribute.gearMenuLabel);
        float attributeValue = _playerEntity.GetAttribute(attributeId).MaxValue;

        // When the matching flag attribute exists and is positive, the multiplier is shown as 0
        // before the display rule applies.
        switch (attributeId)
        {
            case "Damage multiplier" when _playerEntity.TryGetAttribute("Hit dmg is 1")?.CurrentValue > 0:
            case "Melee dmg mult" when _playerEntity.TryGetAttribute("Melee dmg is 1")?.CurrentValue > 0:
            case "Ranged dmg mult" when _playerEntity.TryGetAttribute("Ranged dmg is halved")?.CurrentValue > 0:
                attributeValue = 0;
                break;
        }

        // minus100 turns 150 into 50, minusFrom100 turns 80 into 20, divide100 turns 250 into 2.5;
        // other rules keep the value.
        switch (attribute.valueDisplayRule)
        {
            case AttributeInfo.ValueDisplayRule.minus100:
                attributeValue -= 100;
                break;
            case AttributeInfo.ValueDisplayRule.minusFrom100:
                attributeValue = 100 - attributeValue;
                break;
            case AttributeInfo.ValueDisplayRule.divide100:
                attributeValue /= 100;
                break;
        }
        
        _value.text = attributeValue.ToString();

        // Negative numbers already carry a sign from ToString, so plus adds "+" only to values of
        // zero or more and minus prepends "-" to those, showing 20 as -20; none pads with two
        // spaces.
        switch (attribute.valueDisplayPrefix)
        {
            case AttributeInfo.ValueDisplayPrefix.plus:
                _value.text = _value.text.Insert(0, attributeValue >= 0 ? "+" : "");
                break;
            case AttributeInfo.ValueDisplayPrefix.minus:
                _value.text = _value.text.Insert(0, attributeValue >= 0 ? "-" : "");
                break;
            case AttributeInfo.ValueDisplayPrefix.none:
                _value.text = _value.text.Insert(0, "  ");
                break;
        }

        if (attribute.attributeValueType == Mitevel.Attribute.ValueType.Percentage)
        {
            _value.text += "%";
        }
        
        _transform.gameObject.SetActive(true);
    }

    public void Hide()
    {
        _transform.gameObject.SetActive(false);
    }

    public MenuEirisStat(Transform t, UIGraphicsScriptableObject uiGraphicsSo, TranspositionActor playerEntity)
    {
        _uiGraphicsSo = uiGraphicsSo;
        _playerEntity = playerEntity;
        
        _transform = t;
        _label = t.Find("Label").GetComponent<TMPro.TextMeshProUGUI>();
        _value = t.Find("Value").GetComponent<TMPro.TextMeshProUGUI>();
    }
}

public class StatsMenuDisplay : MonoBehaviour
{
    [SerializeField] private Transform _menuObject;
    [SerializeField] private Transform _statObjectParent;
    [SerializeField] private RectTransform _mainDisplayParent;
    [SerializeField] private LocalizeStringEvent _statTypeCarrousselLabelLs;
    [SerializeField] private Transform _talentTreeBackground;
    [SerializeField] private LocalizeStringEvent _showHideTextLs;
    [SerializeField] private RectTransform _showHideDropDownArrow;
    [SerializeField] private RectTransform _showHideParent;
    [SerializeField] private float _deployedXPos;
    [SerializeField] private float _retractedXPos;
    [SerializeField] private float _deployRetractDuration;

    [SerializeField] private Transform _hpStatTransform;
    [SerializeField] private Transform _discStatTransform;
    

    /// <summary>
    /// Localization keys for the carousel label, one per attribute type.
    /// </summary>
    private Dictionary<AttributeInfo.AttributeType, string> _statsTypeLocKeys;
    private readonly Vector3 _retractedDropDownArrowEulerRotation = new Vector3(0, 0, 180);
    private readonly Vector3 _deployedDropDownArrowEulerRotation = new Vector3(0, 0, 0);

    /// <summary>
    /// Attribute names to show per type, rebuilt by UpdateDisplayedStats.
    /// </summary>
    private Dictionary<AttributeInfo.AttributeType, List<string>> _stats;

    private MenuEirisStat _hpStatObject;
    private MenuEirisStat _discStatObject;
    private List<MenuEirisStat> _statObjects;    
    
    /// <summary>
    /// Cast straight to AttributeType and cycled from 0 to _stats.Count - 1, so it relies on the
    /// four types having values 0 to 3.
    /// </summary>
    private int _displayedStatTypeIndex;
    private bool _retracted;
    private Tween _deployRetractTween;
    
    private TranspositionActor playerActor;

    /// <summary>
    /// One row is made per child of _statObjectParent, so that child count caps how many stats a
    /// type can show; the first type shown is the one with value 1.
    /// </summary>
    public void Initialize(GameState gameState, UIGraphicsScriptableObject uiGraphicsSo)
    {
        playerActor = gameState.characterState.characterData.ActualEntity;
        _hpStatObject = new MenuEirisStat(_hpStatTransform, uiGraphicsSo, playerActor);
        _discStatObject = new MenuEirisStat(_discStatTransform, uiGraphicsSo, playerActor);
        _statObjects = new List<MenuEirisStat>();
        for (int i = 0; i < _statObjectParent.childCount; i++)
        {
            _statObjects.Add(new MenuEirisStat(_statObjectParent.GetChild(i), uiGraphicsSo, playerActor));
        }
        // DisplayStatType reads both these lists and the loc keys built next, so both must exist
        // before it runs.
        UpdateDisplayedStats();
        _statsTypeLocKeys = new Dictionary<AttributeInfo.AttributeType, string>()
        {
            {AttributeInfo.AttributeType.offense, "statType_offense"},
            {AttributeInfo.AttributeType.defense, "statType_defense"},
            {AttributeInfo.AttributeType.misc, "statType_misc"},
            {AttributeInfo.AttributeType.summons, "statType_summons"}
        };
        
        _retracted = false;
        _displayedStatTypeIndex = 1;

        DisplayStatType(_displayedStatTypeIndex);
    }

    /// <summary>
    /// Without the show/hide control the player cannot reopen the panel, so a retracted panel snaps
    /// back open with no animation.
    /// </summary>
    public void Display(bool withShowHide)
    {
        _menuObject.gameObject.SetActive(true);
        _talentTreeBackground.gameObject.SetActive(withShowHide);
        _showHideParent.gameObject.SetActive(withShowHide);
        if (!withShowHide && _retracted) ToggleDeployRetract(0);
    }

    public void Hide()
    {
        _menuObject.gameObject.SetActive(false);
    }

    public void ToggleDeployRetractButton()
    {
        ToggleDeployRetract(_deployRetractDuration);
    }

    /// <summary>
    /// Any running slide is killed first so the old tween does not fight the new one; a duration of
    /// zero or less sets the position at once.
    /// </summary>
    private void ToggleDeployRetract(float duration)
    {
        _retracted = !_retracted;
        if(_deployRetractTween.IsActive()) _deployRetractTween.Kill();
        if (duration <= 0)
        {
            _mainDisplayParent.anchoredPosition = new Vector2(_retracted ? _retractedXPos : _deployedXPos, _mainDisplayParent.anchoredPosition.y);
        }
        else
        {
            _deployRetractTween = _mainDisplayParent.DOAnchorPosX(_retracted ? _retractedXPos : _deployedXPos, duration);
        }
        
        // The label offers the opposite action: retracted shows label_showStats with the arrow
        // turned 180 degrees, deployed shows label_hide with it upright.
        if(_retracted)
        {
            Singleton<LocUtility>.Instance.UpdateLocKey(_showHideTextLs, "label_showStats", false);
            _showHideDropDownArrow.rotation = Quaternion.Euler(_retractedDropDownArrowEulerRotation);
        }
        else
        {
            Singleton<LocUtility>.Instance.UpdateLocKey(_showHideTextLs, "label_hide", false);
            _showHideDropDownArrow.rotation = Quaternion.Euler(_deployedDropDownArrowEulerRotation);
        }
    }

    /// <summary>
    /// Rebuilds the lists, since visibility depends on current values, then redraws the shown type.
    /// </summary>
    public void UpdateStats()
    {
        UpdateDisplayedStats();
        DisplayStatType(_displayedStatTypeIndex);
    }

    /// <summary>
    /// Sorts each attribute marked for the gear menu into its type's list; Hp and Discipline are
    /// left out because they have fixed rows.
    /// </summary>
    private void UpdateDisplayedStats()
    {
        var infos = DescriptionParser.GetAllAttributeInfos();
        _stats = new Dictionary<AttributeInfo.AttributeType, List<string>>()
        {
            {AttributeInfo.AttributeType.offense, new List<string>()},
            {AttributeInfo.AttributeType.defense, new List<string>()},
            {AttributeInfo.AttributeType.misc, new List<string>()},
            {AttributeInfo.AttributeType.summons, new List<string>()}
        };
        foreach (var attributeKey in infos.Keys)
        {
            var attributeInfo = infos[attributeKey];
            if(!attributeInfo.displaysOnGearMenu) continue;
            // Attributes flagged hiddenAtDefaultvalue are dropped at their default: 0 for
            // wholeValue, or 100 for the rules built on 100, which would show as 0, 0 or 1.
            if(attributeInfo.hiddenAtDefaultvalue)
            {
                if(attributeInfo.valueDisplayRule == AttributeInfo.ValueDisplayRule.wholeValue && playerActor.GetAttribute(attributeKey).CurrentValue == 0)
                {
                    continue;
                }
                // The pattern groups the three rules before && applies the value test.
                if (attributeInfo.valueDisplayRule is AttributeInfo.ValueDisplayRule.minus100 or AttributeInfo.ValueDisplayRule.minusFrom100 or AttributeInfo.ValueDisplayRule.divide100 &&
                    playerActor.GetAttribute(attributeKey).CurrentValue == 100)
                {
                    continue;
                }
            }
            if(attributeKey == "Hp" || attributeKey == "Discipline")
            {
                continue;
            }
            
            _stats[attributeInfo.attributeType].Add(attributeKey);
        }
    }

    /// <summary>
    /// Hp and Discipline refresh on every switch; pool rows past the type's stat count are hidden,
    /// and stats past the pool size are not shown.
    /// </summary>
    private void DisplayStatType(int typeIndex)
    {
        AttributeInfo.AttributeType type = (AttributeInfo.AttributeType) typeIndex;
        Singleton<LocUtility>.Instance.UpdateLocKey(_statTypeCarrousselLabelLs, _statsTypeLocKeys[type], false);
        List<string> typeStats = _stats[type];
        
        _hpStatObject.Display("Hp");
        _discStatObject.Display("Discipline");
        for (int i = 0; i < _statObjects.Count; i++)
        {
            if (i < typeStats.Count)
            {
                _statObjects[i].Display(typeStats[i]);
            }
            else
            {
                _statObjects[i].Hide();
            }
        }
    }
    
    /// <summary>
    /// Wraps from the last type back to the first; the previous button wraps the other way.
    /// </summary>
    [UsedImplicitly]
    public void NextStatTypeButton()
    {
        _displayedStatTypeIndex++;
        if (_displayedStatTypeIndex >= _stats.Count) _displayedStatTypeIndex = 0;
        DisplayStatType(_displayedStatTypeIndex);
    }
    [UsedImplicitly]
    public void PreviousStatTypeButton()
    {
        _displayedStatTypeIndex--;
        if (_displayedStatTypeIndex < 0) _displayedStatTypeIndex = _stats.Count - 1;
        DisplayStatType(_displayedStatTypeIndex);
    }
}
