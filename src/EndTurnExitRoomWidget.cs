/*
 * Drives a single HUD button that switches between End turn, Exit room and hidden. SwitchMode
 * updates the labels, visibility and tweens, and OnClick sends the input string that matches the
 * current mode to the input interpreter.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Transposition;
using Mitevel.Utility;

public class EndTurnExitRoomWidget : Widget
{
	public enum ButtonMode
	{
		endTurn,
		exitRoom,
		hidden
	}

	public ButtonMode mode;

	private Button _endTurnButton;
	private TextMeshProUGUI _buttonText;
	private TextMeshProUGUI _hotkeyText;

	/// <summary>
	/// In exitRoom mode the button pulses between scale 1 and 1.1, taking 1.5 seconds each way.
	/// </summary>
	private float _exitButtonTweenMaxScale = 1.1f;
	private float _exitButtonTweenDur = 1.5f;

	private TranspositionInputInterpreter _inputInterpreter;

	private UIGraphicsScriptableObject _uiGraphicsSo;

	private GameObject _exitRoomIndicationObj;

	private Tween _exitButtonScaleTween;

	public EndTurnExitRoomWidget(TranspositionInputInterpreter inputInterpreter,
		UIGraphicsScriptableObject uiGraphicsSo)
	{
		_inputInterpreter = inputInterpreter;
		_uiGraphicsSo = uiGraphicsSo;
	}

	public override void Initialize(RectTransform graphicTransform)
	{
		this.graphicTransform = graphicTransform;
		_endTurnButton = graphicTransform.GetComponent<Button>();
		_buttonText = graphicTransform.Find("Text").GetComponent<TextMeshProUGUI>();
		_hotkeyText = graphicTransform.Find("Hotkey text").GetComponent<TextMeshProUGUI>();
		_exitRoomIndicationObj = graphicTransform.parent.Find("Exit room indication").gameObject;

		_endTurnButton.onClick.AddListener(OnClick);

		// Starting as hidden means the first switch to a visible mode plays the punch animation.
		mode = ButtonMode.hidden;
		ToggleDisplay(false);
	}

	public void SwitchMode(ButtonMode mode)
	{
		// Repeating the current mode does nothing, so the exit pulse is not restarted.
		if (this.mode == mode)
		{
			return;
		}

		// The punch plays only when the button appears from hidden.
		if (this.mode == ButtonMode.hidden)
		{
			graphicTransform.DOPunchScale(_uiGraphicsSo.roomExitButtonTriggerPunchScaleTarget,
				_uiGraphicsSo.roomExitButtonTriggerPunchScaleDuration);
		}

		// Any running pulse is stopped and the scale reset before every switch, so the loop never
		// carries into another mode.
		Utility.TryKillTween(_exitButtonScaleTween);
		graphicTransform.localScale = Vector3.one;

		this.mode = mode;
		switch (this.mode)
		{
			case ButtonMode.endTurn:
				_buttonText.text = "End turn";
				_hotkeyText.text = "[space]";
				ToggleDisplay(true);
				_exitRoomIndicationObj.SetActive(false);
				break;
			case ButtonMode.exitRoom:
				_buttonText.text = "Exit room";
				_hotkeyText.text = "PRESS [F]";
				ToggleDisplay(true);
				// SetLoops(-1) loops forever until the next SwitchMode kills it.
				_exitButtonScaleTween = graphicTransform.DOScale(_exitButtonTweenMaxScale, _exitButtonTweenDur)
					.SetLoops(-1, LoopType.Yoyo);
				_exitRoomIndicationObj.SetActive(true);
				_exitRoomIndicationObj.transform.localScale = Vector3.one;
				_exitRoomIndicationObj.transform.DOPunchScale(_uiGraphicsSo.roomExitButtonTriggerPunchScaleTarget,
					_uiGraphicsSo.roomExitButtonTriggerPunchScaleDuration);
				break;
			case ButtonMode.hidden:
				ToggleDisplay(false);
				_exitRoomIndicationObj.SetActive(false);
				break;
		}
	}

	public override void ToggleDisplay(bool isOn)
	{
		graphicTransform.gameObject.SetActive(isOn);
	}

	public void ToggleIfDisplayed(bool state)
	{
		// Hidden mode stays hidden whatever state is requested.
		if (mode == ButtonMode.hidden)
		{
			return;
		}

		ToggleDisplay(state);
	}

	public override void DestroyWidget()
	{
	}

	private void OnClick()
	{
		switch (mode)
		{
			case ButtonMode.endTurn:
				_inputInterpreter.InterpretInput("End turn");
				break;
			case ButtonMode.exitRoom:
				_inputInterpreter.InterpretInput("Leave room");
				break;
			case ButtonMode.hidden:
			default:
				break;
		}
	}
}
