using UnityEngine;

namespace Mitevel.Patterns
{
    /// <summary>
    /// One instance of T for the whole game. Instance returns the scene's existing T, or creates
    /// one on a new GameObject named after T when none exists. Subclasses declare a protected
    /// constructor, so that nothing outside builds a second T with new.
    /// </summary>
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                // A destroyed instance compares equal to null, so it is looked up again.
                if (_instance == null)
                {
                    _instance = FindObjectOfType<T>();
                    if (_instance == null)
                    {
                        _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                    }
                }
                return _instance;
            }
        }

        protected Singleton() { }
    }
}
