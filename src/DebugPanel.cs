using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Debugging;
using Mitevel.Patterns;

/// <summary>
/// The debug panel of the persistent game manager: it hosts the Debug* helpers' buttons and
/// shows the time scale, the input lock queue and the mind tree points. It only opens in debug
/// mode, and is not interactable while input is hard locked.
/// </summary>
public class DebugPanel : MonoBehaviour
{
    [SerializeField] private GameObject _panelObject;
    [SerializeField] private CanvasGroup _panelCg;
    [SerializeField] private TextMeshProUGUI _timescaleTm;
    [SerializeField] private TextMeshProUGUI _lockLevelQueueTm;
    [SerializeField] private TextMeshProUGUI _mindTreePointsTm;
    [SerializeField] private Toggle _hideHudToggle;

    public bool IsUp => _panelObject.activeSelf;

    private void Awake()
    {
        _panelObject.SetActive(false);
    }

    /// <summary>
    /// Closes the panel, or opens it in debug mode.
    /// </summary>
    public void TogglePanel()
    {
        if (!IsUp && !Singleton<DebugParameters>.Instance.DebugMode) return;

        _panelObject.SetActive(!IsUp);

        if (IsUp)
        {
            TextUpdateCurrentTimescale();
            GameFlowManager.Instance.DebugLockLevelQueue();
            FindObjectOfType<DebugMindTree>()?.UpdateDebugPanelPoints();
        }
    }

    public void TogglePanelInteractibility(bool isInteractable)
    {
        _panelCg.interactable = isInteractable;
        _panelCg.blocksRaycasts = isInteractable;
    }

    public void TextUpdateCurrentTimescale()
    {
        _timescaleTm.text = "Timescale: " + Time.timeScale.ToString("0.##");
    }

    public void UpdateLockLevelQueueStr(string lockLevelQueue)
    {
        _lockLevelQueueTm.text = lockLevelQueue;
    }

    public void UpdateMindTreePointsText(string text)
    {
        _mindTreePointsTm.text = text;
    }

    /// <summary>
    /// Flips the panel's hide HUD toggle and the HUD with it.
    /// </summary>
    public void ShortcutToggleHideHud()
    {
        _hideHudToggle.SetIsOnWithoutNotify(!_hideHudToggle.isOn);
        Singleton<DebugTranspositionUI>.Instance.ToggleHideHud(_hideHudToggle.isOn);
    }
}
