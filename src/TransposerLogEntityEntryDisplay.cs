/*
 * Fills one entity page of the transposer log from a log entry. Display(entry) stores the entry
 * through the base class, looks up the entity instance by the entry's data id, and writes the kill
 * count, sub-biome background, stats, resistances, type icon, tier and research progress into the
 * serialized UI fields. Initialize has to run before Display, because Display reads the database,
 * game state and scriptable objects that Initialize stores. The entity's prefab is loaded
 * asynchronously through Addressables and spawned at a spawn point as a Spine preview, framed by
 * an orthographic camera sized from the sprite height. Display() and Hide() show or hide the page
 * again without reloading anything.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Spine.Unity;
using Mitevel.Transposition;

public class TransposerLogEntityEntryDisplay : TransposerLogEntryDisplay
{
    [SerializeField] private TextMeshProUGUI _titleText;
    [SerializeField] private TextMeshProUGUI _descrText;
    [SerializeField] private Image _centerImage;

    [Header("Entity Attributes")]
    [SerializeField] private TextMeshProUGUI _healthText;
    [SerializeField] private TextMeshProUGUI _hitResistanceText;
    [SerializeField] private TextMeshProUGUI _AfflictionResistanceText;
    [SerializeField] private TextMeshProUGUI _griefResistanceText;
    [SerializeField] private TextMeshProUGUI _painResistanceText;
    [SerializeField] private TextMeshProUGUI _pureResistanceText;
    [SerializeField] private TextMeshProUGUI _fearResistanceText;
    [SerializeField] private TextMeshProUGUI _XPValueText;
    [SerializeField] private TextMeshProUGUI _AwarenessValueText;
    [SerializeField] private TextMeshProUGUI _tierText;
    [SerializeField] private TextMeshProUGUI _tagsText;
    [SerializeField] private TextMeshProUGUI _killCountText;
    [SerializeField] private Image _entityTypeIconImage;

    [Header("Entity Abilities")]
    [SerializeField] private EntitySkillDisplay _entitySkillDisplay;

    [Header("Entity Research")]
    [SerializeField] private TransposerLogResearchGoalDisplay _researchGoalsDisplay;

    [Header("Research")]
    [SerializeField] private GameObject _researchHeader;
    [SerializeField] private TextMeshProUGUI _researchLevelText;
    [SerializeField] private TextMeshProUGUI _researchLevelValueText;
    [SerializeField] private Image _researchLevelGaugeImage;

    [Header("Spine Preview")]
    [SerializeField] private Camera _entityPreviewCamera;
    /// <summary>
    /// Orthographic size added for each unit of sprite height above 1, used by the clamp in
    /// Display.
    /// </summary>
    [SerializeField] private float _entityPreviewCamOrthoOrthoSizePer1SpriteHeight;
    /// <summary>
    /// Divisor that turns the chosen orthographic size into the camera's local height.
    /// </summary>
    [SerializeField] private float _entityPreviewCamOrthoHeightOrthoSizeRatio;
    /// <summary>
    /// x is both the minimum size and the size at sprite height 1; y is the maximum size.
    /// </summary>
    [SerializeField] private Vector2 _entityPreviewCamOrthoSizeRange;
    
    [Header("Background")]
    [SerializeField] private Image _subBiomeBackground;
    
    [SerializeField] private GameObject _entityLine;
    [SerializeField] private Transform _entitySpawnPoint;
    /// <summary>
    /// Current preview instance, paired with _previewEntityHandle, which is released whenever this
    /// instance is destroyed.
    /// </summary>
    private GameObject _spawnedEntity;

    private GameDataDatabase _gameDataDb;
    private GameState _gameState;
    private IconsScriptableObject _iconsSo;
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private ProceduralGenerationScriptableObject _procGenSo;
    private BiomeScriptableObject _biomeSo;
    AsyncOperationHandle<GameObject> _previewEntityHandle;
    private GameObject _tmpSpawnedEntity;
    private AsyncOperationHandle<GameObject> _tmpHandle;
    /// <summary>
    /// Incremented on every preview load, so a completion callback can tell that a newer load has
    /// replaced it.
    /// </summary>
    private int _previewLoadId;

    private TranspositionEntity _displayedEntity;

    /// <summary>
    /// Stores the dependencies that Display reads and prepares the skill display. It must run
    /// before the first Display(entry).
    /// </summary>
    public void Initialize(GameDataDatabase gameDataDb, GameState gameState, SynapseTooltipWidget synapseTooltip,
        SkillItemTooltipWidget skillTooltip, CurrencyItemTooltipWidget curencyTooltip, SimpleItemTooltipWidget simpleItemTooltip, 
        GearTooltipWidget gearTooltip, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, 
        ProceduralGenerationScriptableObject procGenSo, BiomeScriptableObject biomeSo, AudioManager audioManager)
    {
        _gameDataDb = gameDataDb;
        _gameState = gameState;
        _iconsSo = iconsSo;
        _uiGraphicsSo = uiGraphicsSo;
        _procGenSo = procGenSo;
        _biomeSo = biomeSo;

        _entitySkillDisplay.Initialize(gameDataDb, iconsSo);
    }

    public override void Display(TransposerLogEntry entryToDisplay)
    {
        // A null entry only hides the divider line, and the page and the stored entry stay as they
        // were.
        if (entryToDisplay == null)
        {
            _entityLine?.SetActive(false);
            return;
        }

        _entityLine?.SetActive(true);

        // Stores the entry in _displayedEntry, which the research section below reads.
        base.Display(entryToDisplay);

        _displayedEntity = _gameDataDb.GetEntityOrActorInstance(entryToDisplay.Data.Id);
        // Kill counts are keyed by SharedId when it is set, so entities that share it also share
        // one count; otherwise they are keyed by Id.
        string identifier = string.IsNullOrEmpty(_displayedEntity.SharedId) ? _displayedEntity.Id : _displayedEntity.SharedId;
        if(_gameState.progressionState.creaturesKilled != null && _gameState.progressionState.creaturesKilled.ContainsKey(identifier))
        {
            // The N0 format adds culture group separators and no decimals, so in an English
            // culture 12345 becomes 12,345.
            _killCountText.text = Mitevel.Patterns.Singleton<LocUtility>.Instance.GetLocStringText("transposerLog_killCount")
                .Replace("{value}", _gameState.progressionState.creaturesKilled[identifier].ToString("N0"));
            _killCountText.gameObject.SetActive(true);
        }
        else
        {
            _killCountText.gameObject.SetActive(false);
        }

        if(_subBiomeBackground != null)
        {
            // Without a signature sub-biome the background is hidden; otherwise the sprite comes
            // from the data of the biome that owns the sub-biome.
            if(_displayedEntity.SignatureSubBiomes == SubBiome.None)
            {
                _subBiomeBackground.gameObject.SetActive(false);
            }
            else
            {
                Biome currentBiome = _biomeSo.GetBiomeFromSubBiome(_displayedEntity.SignatureSubBiomes);
                _subBiomeBackground.sprite = _biomeSo.GetBiomeData(currentBiome).GetSubBiomeTransposerLogSprite(_displayedEntity.SignatureSubBiomes);
                _subBiomeBackground.gameObject.SetActive(true);
                Debug.Log("biome = " + currentBiome.ToString());
                Debug.Log("_displayedEntity.SignatureSubBiomes = " + _displayedEntity.SignatureSubBiomes.ToString());
                Debug.Log("_subBiomeBackground.sprite = " + _subBiomeBackground.sprite?.ToString());
            }
            
        }

        if(_entitySpawnPoint != null)
        {
            if(_spawnedEntity != null)
            {
                _tmpSpawnedEntity = _spawnedEntity;
                _tmpHandle = _previewEntityHandle;
            }

            // The callback below captures this id, so if Display runs again before this load
            // finishes, the counter moves on and this result is dropped.
            int loadId = ++_previewLoadId;
            Addressables.LoadAssetAsync<GameObject>("Prefabs/Entities/" + _displayedEntity.GraphicsComponent.AssetId + "_" + _displayedEntity.GraphicsComponent.SkinId + ".prefab")
            .Completed += loadedAssetInMemory =>
            {
                // A newer Display call owns the preview, so only this load's handle is released
                // and nothing is spawned.
                if (loadId != _previewLoadId)
                {
                    Addressables.Release(loadedAssetInMemory);
                    return;
                }
                // The old preview is replaced only once the new prefab is ready, so it stays
                // visible during loading, and its handle is released with it so that only one
                // handle is held at a time.
                if(_spawnedEntity != null)
                {
                    Destroy(_spawnedEntity);
                    Addressables.Release(_previewEntityHandle);
                }

                _previewEntityHandle = loadedAssetInMemory;

                _spawnedEntity = Instantiate(loadedAssetInMemory.Result, _entitySpawnPoint.position, Quaternion.Euler(0, 0, 0));

                // Only prefabs with a Spine SkeletonAnimation get the emissive override, the
                // looping idle and the UI sorting layer; other prefabs are shown as instantiated.
                SkeletonAnimation skeletonAnimation = _spawnedEntity.GetComponentInChildren<SkeletonAnimation>();
                if (skeletonAnimation != null)
                {
                    // Fix emissive color bug
                    MaterialPropertyBlock properties = new MaterialPropertyBlock();
                    properties.SetColor("_EmissiveColor", Color.black);
                    skeletonAnimation.GetComponent<MeshRenderer>()?.SetPropertyBlock(properties);

                    //Default start idle animation on spine
                    skeletonAnimation.loop = true;
                    skeletonAnimation.AnimationName = "idle";
                    skeletonAnimation.GetComponent<MeshRenderer>().sortingLayerName = "UI";
                }
            };
        }

        if(_entityPreviewCamera != null)
        {
            _entityPreviewCamera.gameObject.SetActive(true);
            // Example: with the range (3, 8), 2 per unit and sprite height 2.5, the size is 3 +
            // 1.5 * 2 = 6. Height 5 would give 11, which is clamped to 8.
            _entityPreviewCamera.orthographicSize = Mathf.Clamp(_entityPreviewCamOrthoSizeRange.x + (_displayedEntity.GraphicsComponent.SpriteHeight - 1.0f) * _entityPreviewCamOrthoOrthoSizePer1SpriteHeight, _entityPreviewCamOrthoSizeRange.x, _entityPreviewCamOrthoSizeRange.y);
            // Only the local y changes: the size divided by the ratio, so a size of 6 with a ratio
            // of 2 puts the camera at y = 3.
            _entityPreviewCamera.transform.localPosition = new Vector3(_entityPreviewCamera.transform.localPosition.x, _entityPreviewCamera.orthographicSize / _entityPreviewCamOrthoHeightOrthoSizeRatio, _entityPreviewCamera.transform.localPosition.z);
        }


        _titleText.text = _displayedEntity.Name;
        _descrText.text = _displayedEntity.Description;
        _tagsText.text = _displayedEntity.Tips;

        Tier entityTier = (Tier)((int)_displayedEntity.Tier % 2 == 0 ? (int)_displayedEntity.Tier : (int)(_displayedEntity.Tier) - 1); //Round down an odd tier value to the even value just below it
        if(entryToDisplay.ParentEntry.dataId == "UniqueEntities")
        {
            _healthText.text = _displayedEntity.GetAttribute("Hp").CurrentValue.ToString();
        }
        else
        {
            // ParentEntry must be set here. Entries under the UniqueEntities parent show raw Hp.
            // Others use the multiplier of their rounded tier's range: tier 5 rounds to 4 and
            // reads tierRanges[2], so Hp 120 with a multiplier of 1.5 shows 180.
            _healthText.text = Mathf.Round(_displayedEntity.GetAttribute("Hp").CurrentValue * _procGenSo.tierRanges[(int)entityTier/2].enemyHpMultiplier).ToString();
        }
        _XPValueText.text = _displayedEntity.XpValue.ToString();
        _AwarenessValueText.text = _displayedEntity.AwarenessValue.ToString() + "%";

        // The first match wins: the memory tag, then an odd tier (Boss), then the elite flag for
        // this exact tier, and otherwise Enemy.
        string displayType;
        if ((_displayedEntity.Tags & TranspositionEntity.EntityTags.memory) != 0)
        {
            displayType = "Memory";
        }
        else if ((int)_displayedEntity.Tier % 2 != 0)
        {
             displayType = "Boss";
        }
        else if (_displayedEntity.IsElitePerTier.ContainsKey(_displayedEntity.Tier) && _displayedEntity.IsElitePerTier[_displayedEntity.Tier])
        {
             displayType = "Elite";
        }
        else
        {
             displayType = "Enemy";
        }
        _entityTypeIconImage.sprite = _iconsSo.GetEntityTypeIcon(displayType);
        _tierText.text = DescriptionParser.GetLocalizedTierLabel(_displayedEntity.Tier);

        // All six resistances are shown as offsets from 100 through SetResistanceText.
        SetResistanceText(_hitResistanceText, _displayedEntity.GetAttribute("Damage reduction").CurrentValue);
        SetResistanceText(_AfflictionResistanceText, _displayedEntity.GetAttribute("Affliction res").CurrentValue);
        SetResistanceText(_griefResistanceText, _displayedEntity.GetAttribute("Grief res").CurrentValue);
        SetResistanceText(_pureResistanceText, _displayedEntity.GetAttribute("Pure res").CurrentValue);
        SetResistanceText(_painResistanceText, _displayedEntity.GetAttribute("Pain res").CurrentValue);
        SetResistanceText(_fearResistanceText, _displayedEntity.GetAttribute("Fear res").CurrentValue);

        // The header and the value label show only for an unlocked entry that has research goals
        // or an initial unlock with a main reward.
        _researchHeader.SetActive((_displayedEntry.Data.researchData != null || (_displayedEntry.Data.initialUnlock != null && _displayedEntry.Data.initialUnlock.mainReward != null)) && _displayedEntry.Unlocked);
        _researchLevelValueText.gameObject.SetActive((_displayedEntry.Data.researchData != null || (_displayedEntry.Data.initialUnlock != null && _displayedEntry.Data.initialUnlock.mainReward != null)) && _displayedEntry.Unlocked);
        if (_displayedEntry.Data.researchData != null)
        {
            // The level is shown one-based, so CurrentResearchLevel 0 appears as 1.
            _researchLevelText.text = (_displayedEntry.CurrentResearchLevel + 1).ToString();
            // A level equal to the goal count means every goal is done, so the gauge is full and
            // there is no next goal to index.
            if (_displayedEntry.CurrentResearchLevel == _displayedEntry.Data.researchData.goals.Count)
            {
                _researchLevelValueText.text = "MAX";
                _researchLevelGaugeImage.fillAmount = 1;
            }
            else
            {
                // The cast avoids integer division: a count of 3 toward a goal needing 10 gives a
                // fill of 0.3 and the label 3/10.
                _researchLevelGaugeImage.fillAmount = _displayedEntry.NextResearchLevelTriggerCount / (float)_displayedEntry.Data.researchData.goals[_displayedEntry.CurrentResearchLevel].trigger.triggeredTimeToComplete;
                _researchLevelValueText.text = _displayedEntry.NextResearchLevelTriggerCount.ToString() + "/" + _displayedEntry.Data.researchData.goals[_displayedEntry.CurrentResearchLevel].trigger.triggeredTimeToComplete.ToString();
            }

            _entitySkillDisplay.Display(_displayedEntity, _displayedEntry.ResearchedAbilities, _displayedEntry.ResearchedTips);
            _researchGoalsDisplay.Display(_displayedEntry, _displayedEntity);
        }

        else if(_displayedEntry.Data.initialUnlock != null && _displayedEntry.Data.initialUnlock.mainReward != null)
        {
            // An entry with only an initial reward has no levels, so it is shown as maxed with its
            // unlocked rewards.
            _researchLevelText.text = "-";
            _researchLevelValueText.text = "MAX";
            _researchLevelGaugeImage.fillAmount = 1;

            _entitySkillDisplay.Display(_displayedEntity, _displayedEntry.ResearchedAbilities, _displayedEntry.ResearchedTips);
            _researchGoalsDisplay.Display(_displayedEntry, _displayedEntity);
        }

        else
        {
            // With no research at all, the skills and goals are cleared and the gauge is shown
            // full.
            _entitySkillDisplay.Hide();
            _researchGoalsDisplay.Clear();
            _researchLevelText.text = "-";
            _researchLevelGaugeImage.fillAmount = 1;
            _researchLevelValueText.text = "MAX";
        }

        // Clearing the flag raises the entry's change event, which lets parent entries recompute
        // their own new-info flags.
        _displayedEntry.SetNewInfoAvailable(false);
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Shows the page as it was last filled, without looking up the entity or reloading its
    /// preview.
    /// </summary>
    public override void Display()
    {
        if(_entityPreviewCamera != null)
        {
            _entityPreviewCamera.gameObject.SetActive(true);
        }
        gameObject.SetActive(true);
        _entityLine?.SetActive(true);
    }

    /// <summary>
    /// Shows the attribute as an offset from 100 and colours it by sign: 125 gives "+25%" in green,
    /// 80 gives "-20%" in pink, and 100 gives "0%" in white.
    /// </summary>
    private void SetResistanceText(TextMeshProUGUI textComponenent, long attributeValue)
    {
        long value = attributeValue - 100;
        textComponenent.text = (value > 0 ? "+"+value.ToString() : value.ToString()) + "%";
        textComponenent.color = (value > 0 ? _uiGraphicsSo.positiveGreen : (value < 0 ? _uiGraphicsSo.highlightPink : _uiGraphicsSo.titleWhite ));
    }

    /// <summary>
    /// Deactivates the line, the page, the background and the camera. The spawned preview and its
    /// handle are left in place.
    /// </summary>
    public override void Hide()
    {
        _entityLine?.SetActive(false);

        base.Hide();
        if(_subBiomeBackground != null)
        {
            _subBiomeBackground.gameObject.SetActive(false);
        }

        if(_entityPreviewCamera != null)
        {
            _entityPreviewCamera.gameObject.SetActive(false);
        }
    }
}
