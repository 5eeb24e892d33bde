/*
 * Serves as the base for log entry views. Display(entry) only records the entry for subclasses and
 * DisplayedEntry, while Display() and Hide() toggle the view's GameObject.
 */
using System.Runtime.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;  
using Mitevel.Transposition;

public abstract class TransposerLogEntryDisplay : MonoBehaviour
{
    [IgnoreDataMember]
    protected TransposerLogEntry _displayedEntry;
    public TransposerLogEntry DisplayedEntry { get { return _displayedEntry; } }

    public virtual void Display()
    {
        gameObject.SetActive(true);
    }

    public virtual void Display(TransposerLogEntry entryToDisplay)
    {
        _displayedEntry = entryToDisplay;
    }

    public virtual void Hide()
    { 
        gameObject.SetActive(false);
    }
}
