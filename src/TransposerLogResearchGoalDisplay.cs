/*
 * Lists the research goals of one log entry in the detail view, taking goal widgets from a factory
 * and returning them on Clear. A still-locked entry with an initial unlock reward gets an unlock
 * goal at level -1. An entry with research left gets its current goal, so at most two widgets are
 * shown. The header appears whenever either kind of data exists. Each widget moves itself to first
 * sibling, so the current goal ends up before the unlock goal.
 */
using System.Collections.Generic;
using UnityEngine;

public class TransposerLogResearchGoalDisplay : MonoBehaviour
{
    [SerializeField] private TransposerLogResearchGoalFactory _researchGoalDisplayItemFactory;
    [SerializeField] private RectTransform _displayItemParent;
    [SerializeField] private GameObject _researchGoalHeaderObject;
    [SerializeField] private List<TransposerLogResearchGoalItem> _researchGoalItems = new List<TransposerLogResearchGoalItem>();
    
    public void Display(TransposerLogEntry entryToDisplay, Mitevel.Transposition.TranspositionEntity entity)
    {
        Clear();
        _researchGoalHeaderObject.SetActive(entryToDisplay.Data.researchData != null ||
           (entryToDisplay.Data.initialUnlock != null && entryToDisplay.Data.initialUnlock.mainReward != null));

        if (entryToDisplay.Data.initialUnlock != null && entryToDisplay.Data.initialUnlock.mainReward != null && !entryToDisplay.Unlocked)
        {
            TransposerLogResearchGoalItem unlockGoalItem = _researchGoalDisplayItemFactory.Get();
            unlockGoalItem.transform.SetParent(_displayItemParent);
            unlockGoalItem.transform.localScale = Vector3.one;
            // Level -1 makes the widget's label read "1", one below research level 0, which the
            // widget shows as "2".
            unlockGoalItem.Display(-1, entryToDisplay, entryToDisplay.Data.initialUnlock,  false, entity);
            _researchGoalItems.Add(unlockGoalItem);
        }
        
        if (entryToDisplay.Data.researchData == null)
        {
            return;
        }
        
        // Once every goal is reached nothing is added here, though the header stays visible.
        if (entryToDisplay.CurrentResearchLevel < entryToDisplay.Data.researchData.goals.Count)
        {
            TransposerLogResearchGoalItem researchGoalItem = _researchGoalDisplayItemFactory.Get();
            researchGoalItem.transform.SetParent(_displayItemParent);
            researchGoalItem.transform.localScale = Vector3.one;
            researchGoalItem.Display(entryToDisplay.CurrentResearchLevel, entryToDisplay, entryToDisplay.Data.researchData.goals[entryToDisplay.CurrentResearchLevel], true, entity);
            _researchGoalItems.Add(researchGoalItem);
        }
    }

    public void Hide()
    {
        Clear();
        _researchGoalHeaderObject.SetActive(false);
    }

    public void Clear()
    {
        // Every widget goes back to the factory and the list is emptied, so Display can run again
        // and again without piling up widgets.
        foreach (TransposerLogResearchGoalItem researchGoalItem in _researchGoalItems)
        {
            _researchGoalDisplayItemFactory.Release(researchGoalItem);    
        }
        _researchGoalItems.Clear();
    }
}
