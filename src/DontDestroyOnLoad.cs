/*
 * Stores the first T found in the scene as a shared static instance and keeps this object alive
 * across scene loads; later calls log a message and destroy their own object.
 */
using UnityEngine;

public class DontDestroyOnLoad<T> : MonoBehaviour where T : MonoBehaviour
{
    protected static T instance;

    protected void DontDestroyObjectOnLoad()
    {
        if (instance == null)
        {
            instance = (T)FindObjectOfType(typeof(T));
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            WLog.Log($"More than 1 instance of {typeof(T)} exists in the scene, destroying second instance.", WLog.LogLevel.fundamental);
            Destroy(gameObject);
        }
    }
}
