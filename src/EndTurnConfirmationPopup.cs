/*
 * Shows or hides the end-turn confirmation by toggling its canvas and raycaster together, and
 * holds a hard input lock while it is visible. Confirming forwards to the player controller and
 * cancelling only hides the popup.
 */
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Patterns;

public class EndTurnConfirmationPopup : MonoBehaviour
{
	[SerializeField]
	private Canvas _endTurnConfirmationPopupCanvas;

	[SerializeField]
	private GraphicRaycaster _endTurnConfirmationPopupGR;

	private bool _isActive;

	private int _endTurnPopupLockId = -1;

	private void Start()
	{
		// Falls back to components on this object when nothing is assigned; OnValidate does the
		// same in the editor.
		if (_endTurnConfirmationPopupCanvas == null)
		{
			_endTurnConfirmationPopupCanvas = GetComponent<Canvas>();
		}

		if (_endTurnConfirmationPopupGR == null)
		{
			_endTurnConfirmationPopupGR = GetComponent<GraphicRaycaster>();
		}
	}

	private void OnValidate()
	{
		if (_endTurnConfirmationPopupCanvas == null)
		{
			_endTurnConfirmationPopupCanvas = GetComponent<Canvas>();
		}

		if (_endTurnConfirmationPopupGR == null)
		{
			_endTurnConfirmationPopupGR = GetComponent<GraphicRaycaster>();
		}
	}

	public bool IsActive()
	{
		return _isActive;
	}

	public void SetActive(bool isActive)
	{
		_isActive = isActive;
		_endTurnConfirmationPopupGR.enabled = isActive;
		_endTurnConfirmationPopupCanvas.enabled = isActive;

		// Showing takes a new lock; hiding releases it only if one is held and then resets the id
		// to -1.
		if (isActive)
		{
			_endTurnPopupLockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
		}
		else
		{
			if (_endTurnPopupLockId != -1)
			{
				Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_endTurnPopupLockId);
				_endTurnPopupLockId = -1;
			}
		}
	}

	public void ConfirmEndTurn()
	{
		((PlayerEntityController)Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().Controller)
			.EndTurnConfirmation();
		SetActive(false);
	}

	public void CancelEndTurn()
	{
		SetActive(false);
	}
}
