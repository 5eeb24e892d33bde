/*
 * Fills the reputation panel for the area the player is in: current and next level labels,
 * progress text and a gauge. Each is tinted with the quality color whose integer value matches the
 * level. Initialize must run first, since it stores the game state and header that
 * UpdateReputation reads; each update also refreshes the header.
 */
using UnityEngine;
using UnityEngine.Localization.Components;
using TMPro;
using UnityEngine.UI;
using Mitevel.Patterns;

public class ReputationDisplay : MonoBehaviour
{
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    
    [SerializeField] LocalizeStringEvent _currentAreaCurrentReputationTresholdLs;
    [SerializeField] private TextMeshProUGUI _currentAreaCurrentReputationTreshold;
    
    [SerializeField] LocalizeStringEvent _currentAreaNextReputationTresholdLs;
    [SerializeField] private TextMeshProUGUI _currentAreaNextReputationTreshold;
    
    [SerializeField] private TextMeshProUGUI _currentAreaCurrentReputation;
    
    [SerializeField] private Image _currentAreaReputationGaugeFrame;
    [SerializeField] private Image _currentAreaReputationGauge;

    private GameState _gameState;
    private MenuHeader _header;
    
    
    public void Initialize(GameState gameState, MenuHeader header)
    {
        _gameState = gameState;
        _header = header;
        
        UpdateReputation();
    }

    /// <summary>
    /// Progress is measured inside the current level band: reputation 130 with thresholds 100 and
    /// 250 gives the text 30/150 and a gauge fill of 0.2.
    /// </summary>
    public void UpdateReputation()
    {
        Area currentArea = _gameState.hubState.currentArea;
        AreaState areaState = _gameState.hubState.areaStates[currentArea.Id];
        Color qualityColor = _uiGraphicsSo.GetQualityColor((Quality)areaState.reputationLevel);

        // Level values go up to 4; the next level is capped there, and at the cap the next
        // threshold is 500 instead of being read from area data.
        ReputationLevel repTresholdType = (int) areaState.reputationLevel < 4 ? (ReputationLevel)((int)areaState.reputationLevel + 1) : (ReputationLevel)4;
        var currentRepTreshold = currentArea.GetReputationLevelData(areaState.reputationLevel).reputationThreshold;
        var nextRepTreshold = (int)areaState.reputationLevel < 4 ? currentArea.GetReputationLevelData(repTresholdType).reputationThreshold : 500;
        
        Singleton<LocUtility>.Instance.UpdateLocKey(_currentAreaCurrentReputationTresholdLs, DescriptionParser.GetReputationLocKey(areaState.reputationLevel), false);
        _currentAreaCurrentReputationTreshold.color = qualityColor;
        
        // At renowned the text shows "-" and the gauge is full, skipping the band division.
        _currentAreaCurrentReputation.text
            = areaState.reputationLevel == ReputationLevel.renowned ? "-" : (areaState.reputation - currentRepTreshold).ToString() +  "/" +
                (nextRepTreshold - currentRepTreshold).ToString();
        _currentAreaCurrentReputation.color = qualityColor;

        _currentAreaReputationGaugeFrame.color = qualityColor;

        _currentAreaReputationGauge.color = qualityColor;
        _currentAreaReputationGauge.fillAmount = areaState.reputationLevel == ReputationLevel.renowned ? 1.0f : (float) (areaState.reputation - currentRepTreshold) / (nextRepTreshold - currentRepTreshold); 

        // Below the top level the next label names the following level in its color; at the top it
        // shows a dash in the legendary color.
        if((int) areaState.reputationLevel < 4)
        {
            Singleton<LocUtility>.Instance.UpdateLocKey(_currentAreaNextReputationTresholdLs, DescriptionParser.GetReputationLocKey(repTresholdType), false);
            _currentAreaNextReputationTreshold.color = _uiGraphicsSo.GetQualityColor((Quality)repTresholdType);
        }
        else
        {
            Singleton<LocUtility>.Instance.UpdateLocKey(_currentAreaNextReputationTresholdLs, "label_dash", false);
            _currentAreaNextReputationTreshold.color = _uiGraphicsSo.GetQualityColor(Quality.LEGENDARY);
        }
        
        _header.UpdateAreaAndReputation();
    }
}
