/*
 * Subject that attaches and detaches IObserver instances and notifies them with a tag.
 */
using UnityEngine;

public interface ISubject
{
    void Attach(IObserver observer);
    void Detach(IObserver observer);
    void Notify(string tag, object obj);
}
