/*
 * Receives notifications identified by a string tag, along with the sending subject.
 */
using UnityEngine;

public interface IObserver 
{
    void ReceiveNotification(string tag, object subject);
}
