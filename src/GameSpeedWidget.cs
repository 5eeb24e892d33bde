/*
 * Shows the transposition game speed as localized text, replacing the {gameSpeed} placeholder with
 * a value formatted to one decimal, and hides it at normal speed. Initialize subscribes to speed
 * changes and OnDestroy unsubscribes.
 */
using TMPro;
using UnityEngine;
using Mitevel.Patterns;

public class GameSpeedWidget : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _gameSpeedText;
    private GameState _gameState;

    public void Initialize(GameState gameState)
    {
        _gameState = gameState;
        // At a speed of 1 or below the label starts hidden, though its text is still filled in.
        if(_gameState.settingsState.transpositionGameSpeed <= 1)
        {
            _gameSpeedText.gameObject.SetActive(false);
        }
        _gameSpeedText.text = LocUtility.Instance.GetLocStringText("label_gameSpeed").Replace("{gameSpeed}", _gameState.settingsState.transpositionGameSpeed.ToString("0.0"));
        GameFlowManager.Instance.OnTranspositionGameSpeedChanged += UpdateGameSpeedText;
    }
    public void UpdateGameSpeedText(float gameSpeed)
    {
        // Visibility follows the speed stored in the game state, while the number shown is the
        // event argument; for 1.5 the placeholder becomes "1.5".
        if(_gameState.settingsState.transpositionGameSpeed != 1)
        {
            _gameSpeedText.text = LocUtility.Instance.GetLocStringText("label_gameSpeed").Replace("{gameSpeed}",
                gameSpeed.ToString("0.0"));
            _gameSpeedText.gameObject.SetActive(true);
        }
        else
        {
            _gameSpeedText.gameObject.SetActive(false);
        }
    }
    private void OnDestroy()
    {
        GameFlowManager.Instance.OnTranspositionGameSpeedChanged -= UpdateGameSpeedText;
    }
}
