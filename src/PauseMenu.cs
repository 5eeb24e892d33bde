using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The pause menu, opened and closed by the Pause key (or the header's button). Time stops while
/// it is up, and flows again at the scene's speed when the player continues.
/// </summary>
public class PauseMenu : Menu
{
    [SerializeField] private Button _skipFtueSectionButton;

    public bool IsUp => _menuObject.activeSelf;

    private void Awake()
    {
        _menuObject.SetActive(false);
    }

    public void Toggle()
    {
        if (IsUp)
        {
            Continue();
        }
        else
        {
            Display();
        }
    }

    public override void Display()
    {
        _menuObject.SetActive(true);
        GameFlowManager.Instance.SetTimeFlowMultiplier(0f);
    }

    public override void Hide()
    {
        _menuObject.SetActive(false);
        GameFlowManager.Instance.SetTimeFlowMultiplier();
    }

    public void Continue()
    {
        Hide();
    }

    public void BackToMainMenu()
    {
        Hide();
        SceneLoader.Instance.LoadScene(SceneLoader.eScene.MainMenu);
    }

    // The give up button's handler: the run in progress is abandoned as lost, through the death panel.
    public void GiveUp()
    {
        Hide();
        FindObjectOfType<DeathPanel>(true).GiveUpFromPauseMenu();
    }

    public void ToggleSkipFtueSectionButton(bool isShown)
    {
        _skipFtueSectionButton.gameObject.SetActive(isShown);
    }
}
