/*
 * Shows the commitment gauge as an image fill with a current/max label and a room reward label,
 * all found by child name under the graphic transform passed to Initialize. Gauge updates go
 * through CoroutineManager and tween the fill over one second. The whole graphic is hidden at
 * initialization when the debug parameters disable commitment.
 */
using DG.Tweening;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.Debugging;

/// <summary>
/// <see cref="Widget"/> used to display the commitment bar.
/// </summary>
public class OldCommitmentGaugeWidget : Widget
{
    private Image _currentGauge;
    private TextMeshProUGUI _valueText;
    private TextMeshProUGUI _roomValueText;

    /// <summary>
    /// Last values shown; only the update routine writes them.
    /// </summary>
    private int _currentGaugeValue;
    private int _maxGaugeValue;

    public OldCommitmentGaugeWidget() : base()
    {
        this.Type = "Commitment gauge widget";
    }

    public override void Initialize(RectTransform graphicTransform)
    {
        this.graphicTransform = graphicTransform;
        SetGraphicObjects();

        if (DebugParameters.Instance.CommitmentDisabled)
            this.graphicTransform.gameObject.SetActive(false);
    }

    public void UpdateCurrentRoomValue(int value)
    {
        // Zero or negative rewards hide the label instead of showing a reward of zero or less.
        if (value <= 0)
        {
            _roomValueText.gameObject.SetActive(false);
            return;
        }

        _roomValueText.text = "Reward +" + value.ToString();
        _roomValueText.gameObject.SetActive(true);
    }

    public void UpdateGauge(int curValue, int maxValue)
    {
        CoroutineManager.Instance.CallCoroutine(UpdateGaugeRoutine(curValue, maxValue));
    }

    private void SetGraphicObjects()
    {
        // Find returns null for a missing child name, so each name must match the hierarchy
        // exactly or GetComponent throws NullReferenceException.
        _currentGauge = graphicTransform.Find("Current commitment").GetComponent<Image>();
        _valueText = graphicTransform.Find("Value").GetComponent<TextMeshProUGUI>();
        _roomValueText = graphicTransform.Find("Room value").GetComponent<TextMeshProUGUI>();
    }

    IEnumerator UpdateGaugeRoutine(int curValue, int maxValue)
    {
        _currentGaugeValue = curValue;
        _maxGaugeValue = maxValue;
        _valueText.text = _currentGaugeValue.ToString() + "/" + _maxGaugeValue.ToString();

        // The target fill is the float ratio, so 30 of 120 gives 0.25, reached over one second,
        // while the text above changes at once.
        DOTween.To(() => _currentGauge.fillAmount, x => _currentGauge.fillAmount = x, _currentGaugeValue / (float)_maxGaugeValue, 1);
        // The routine ends on its first step; the tween keeps running on its own.
        yield break;
    }

    public override void ToggleDisplay(bool isOn)
    {
        graphicTransform.gameObject.SetActive(isOn);
    }

    public override void DestroyWidget()
    {
    }
}
