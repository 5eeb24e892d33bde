/*
 * Lists the character's saved skill sets and lets the player save the active skill inventory as a
 * new named set or delete one. Initialize must run first, because every other method uses the
 * skill menu, game state, database and interpreter it stores. Display reuses a pool of row
 * widgets, growing it as needed and hiding rows that are no longer needed. Saving and deleting
 * both persist character data, ask the skill menu to refresh, and redraw the panel.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Transposition;

public class SkillSetPanel : MonoBehaviour
{
    /// <summary>
    /// Upper limit on stored skill sets: SaveNewSkillSet checks against it and the count label
    /// shows it as the denominator.
    /// </summary>
    private const int MAX_SKILL_SET_COUNT = 10;
    [SerializeField] private GameObject _panelObject;
    [SerializeField] private ErrorWidget _errorWidget;

    private SkillSubMenu _skillMenu;
    /// <summary>
    /// Pool of row widgets that only grows; rows beyond the current set count are deactivated, not
    /// destroyed.
    /// </summary>
    private List<SkillSetPanelItem> _skillSetPanelItems = new List<SkillSetPanelItem>();
    private GameState _gameState;
    private GameDataDatabase _gameDataDatabase;
    private AffixInterpreter _affixInterpreter;

    [SerializeField]
    private RectTransform _skillSetPanelItemParent;

    [SerializeField]
    private SkillSetPanelItem _skillSetPanelItemTemplate;

    [SerializeField]
    private TMP_InputField _skillSetSaveNameInput;

    [SerializeField]
    private TextMeshProUGUI _skillSetCount;

    public void Initialize(
        SkillSubMenu skillMenu, 
        GameState gameState, 
        GameDataDatabase gameDataDatabase,
        AffixInterpreter affixInterpreter)
    {
        _skillMenu = skillMenu;
        _gameState = gameState;
        _gameDataDatabase = gameDataDatabase;
        _affixInterpreter = affixInterpreter;
    }

    public void Display()
    {
        var skillSets = _gameState.characterState.skillSets;
        // Runs to the larger of pool size and set count: with a pool of 5 and 3 sets, rows 3 and 4
        // are hidden; with a pool of 2 and 4 sets, rows 2 and 3 are created.
        for (int i = 0; i < _skillSetPanelItems.Count || i < skillSets.Count; i++)
        {
            if (i >= skillSets.Count)
            {
                _skillSetPanelItems[i].gameObject.SetActive(false);
                continue;
            }

            if (i < skillSets.Count && i >= _skillSetPanelItems.Count)
            {
                // The pool grows one row per pass, so at this point its count equals i and the new
                // row lands at index i.
                _skillSetPanelItems.Add(Instantiate(_skillSetPanelItemTemplate));
                _skillSetPanelItems[i].Initialize(_skillMenu);
                _skillSetPanelItems[i].transform.SetParent(_skillSetPanelItemParent);
                // SetParent keeps world position by default, which can change the local scale, so
                // it is reset to one.
                _skillSetPanelItems[i].transform.localScale = Vector3.one;
            }

            _skillSetPanelItems[i].SetSkillSet(skillSets[i]);
            _skillSetPanelItems[i].gameObject.SetActive(true);
        }

        _skillSetCount.text = $"{_gameState.characterState.skillSets.Count}/{MAX_SKILL_SET_COUNT}";
        _panelObject.gameObject.SetActive(true);
        _skillMenu.Notify("Opened skillset panel", null);
    }

    public void Hide()
    {
        _panelObject.gameObject.SetActive(false);
    }

    public void SaveNewSkillSet()
    {
        var saveName = _skillSetSaveNameInput.text;
        // Checks run in order (limit, empty name, duplicate name); the first failure shows its
        // error and returns with nothing changed.
        if (_gameState.characterState.skillSets.Count >= MAX_SKILL_SET_COUNT)
        {
            _errorWidget.DisplayError("error_skillSet_maxSkillSetCount");
            return;
        }

        if (string.IsNullOrEmpty(saveName))
        {
            _errorWidget.DisplayError("error_skillSet_emptyName");
            return;
        }

        // Duplicate names are found by exact, case-sensitive match on skillsetId.
        if (_gameState.characterState.skillSets
                .Find(x => x.skillsetId == saveName) != null)
        {
            _errorWidget.DisplayError("error_skillSet_nameAlreadyTaken");
            return;
        }

        // The new set is a clone of the active inventory, and RestoreSavedData runs on every
        // cloned item before the set is stored.
        var newSkillSet = _gameState.characterState.skillInventory.Clone();
        foreach(SkillItem skillItem in newSkillSet.ItemList)
        {
            skillItem.RestoreSavedData(_gameDataDatabase, _affixInterpreter);
        }

        newSkillSet.skillsetId = saveName;

        _gameState.characterState.skillSets.Add(newSkillSet);
        // The same object is now both in the list and the active inventory, which is how
        // SkillSetPanelItem recognises it as the selected row.
        _gameState.characterState.skillInventory = newSkillSet;
        // Persists before the views are refreshed and redrawn.
        _gameState.SaveCharacterData(false);
        _skillMenu.UpdateSkillSets();
        _skillMenu.UpdateSkillInventory();
        Display();
        _skillMenu.Notify("Saved skillset", saveName);
    }

    public void DeleteSkillSet(SkillSetPanelItem item)
    {
        // Removes by reference; rows only show a delete button when their set is not the active
        // inventory.
        _gameState.characterState.skillSets.Remove(item.AssignedSkillSet);
        _gameState.SaveCharacterData(false);
        _skillMenu.UpdateSkillSets();
        Display();
    }

}
