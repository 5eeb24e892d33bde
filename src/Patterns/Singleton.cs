using UnityEngine;

namespace Patterns
{
    /// <summary>
    /// The same singleton, for code outside the Mitevel namespaces that writes
    /// Patterns.Singleton&lt;T&gt;.Instance: Instance is inherited, so both names return one object.
    /// </summary>
    public class Singleton<T> : Mitevel.Patterns.Singleton<T> where T : MonoBehaviour
    {
        protected Singleton() { }
    }
}
