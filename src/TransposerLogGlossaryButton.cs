/*
 * Opens the glossary menu on click. The menu is found once in Awake, including inactive objects.
 */
using UnityEngine;

public class TransposerLogGlossaryButton : MonoBehaviour
{
    private GlossaryMenu _glossaryMenu;

    private void Awake()
    {
        _glossaryMenu = FindObjectOfType<GlossaryMenu>(includeInactive: true);
    }

    public void OnGlossaryItemClick()
    {
        _glossaryMenu.Display();
    }
}
