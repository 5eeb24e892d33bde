/*
 * Wraps an existing popup object whose two buttons are found by child name at construction, so
 * callers can show, hide and rewire it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class GameStateErrorPopup
{
    public GameObject gameStateErrorPopup;
    public Button gameStateErrorPopupLoadButton;
    public Button gameStateErrorPopupCloseButton;

    public bool IsGameStateErrorPopupUp { get { return gameStateErrorPopup.activeInHierarchy; } }

    public void Display()
    {
        gameStateErrorPopup.SetActive(true);
    }

    public void Hide()
    {
        gameStateErrorPopup.SetActive(false);
    }

    public void SetCloseButtonEvent(UnityAction action)
    {
        // Removing first makes each call replace the close action rather than add another, so
        // repeated setup runs only the latest handler.
        gameStateErrorPopupCloseButton.onClick.RemoveAllListeners();
        gameStateErrorPopupCloseButton.onClick.AddListener(action);
    }

    public void SetKeepSaveButtonActive(bool state)
    {
        gameStateErrorPopupLoadButton.gameObject.SetActive(state);
    }

    public GameStateErrorPopup(GameObject baseObject)
    {
        gameStateErrorPopup = baseObject;
        // Both named children must exist under the base object, since Find returns null otherwise
        // and GetComponent then fails.
        gameStateErrorPopupLoadButton = gameStateErrorPopup.transform.Find("Cancel").GetComponent<Button>();
        gameStateErrorPopupCloseButton = gameStateErrorPopup.transform.Find("Close").GetComponent<Button>();
    }
}
