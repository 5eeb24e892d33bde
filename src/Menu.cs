/*
 * Base for menus, with empty virtual Display and Hide to override.
 */
using UnityEngine;

public class Menu : MonoBehaviour
{
    [SerializeField] protected GameObject _menuObject;

    public virtual void Display() {}
    public virtual void Hide() {}
}
