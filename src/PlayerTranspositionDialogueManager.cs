/*
 * Shows short player remarks through UIManager, at most one per 10 seconds of game time: showing a
 * remark starts a countdown that Update lowers by frame time, and requests made before it reaches
 * zero are dropped. Initialize must run before any display call.
 */
using UnityEngine;
using Mitevel.Patterns;

public class PlayerTranspositionDialogueManager : MonoBehaviour
{
  public const string TOO_FAR = "Player_TooFar";
  public const string NOT_ENOUGH_INSTANTS = "Player_NotEnoughInstants";
  public const string IN_COOLDOWN = "Player_InCooldown";
  public const string WRONG_TARGET_TYPE = "Player_WrongTargetType";

  [SerializeField]
  private string[] _roomClearDialogues;

  private float _dialogueCooldown = 10f;
  private float _currentDialogueCooldown;

  // Services
  private GameDataDatabase _gameDataDb;
  private UIManager _uiManager;

  public void Initialize(GameDataDatabase gameDataDb, UIManager uiManager)
  {
    _gameDataDb = gameDataDb;
    _uiManager = uiManager;
  }

  private void Update()
  {
    if (_currentDialogueCooldown > 0f)
    {
      _currentDialogueCooldown -= Time.deltaTime;
    }
  }

  public void DisplayDialogue(string id)
  {
    if (_currentDialogueCooldown > 0f)
    {
      return;
    }
    _currentDialogueCooldown = _dialogueCooldown;

    TranspositionDialogue dialogue = _gameDataDb.GetTranspositionDialogueInstance(id);
    _uiManager.ShowDialogueWidget(PlayerEntityAccessor.Instance.GetPlayerEntity(), dialogue, null);
  }

  public void DisplayRoomClearDialogue()
  {
    // Only when Random.value is 0.75 or above, about one room clear in four, is a remark tried,
    // still subject to the cooldown; its id is picked uniformly from _roomClearDialogues.
    if (Random.value < 0.75f)
    {
      return;
    }
    int roomSelected = Random.Range(0, _roomClearDialogues.Length);
    DisplayDialogue(_roomClearDialogues[roomSelected]);
  }
}
