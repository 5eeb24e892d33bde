/*
 * Pools research-goal display items for the transposer log. Initialize stores the game data,
 * tooltip widgets, audio manager and game state, then fills the pool with 5 items. Every new item
 * is wired at creation with those references, the serialized icon and graphics assets, and a
 * shared auto-position setting. Initialize must run before any item is created, or the items
 * receive null references. Get and Release wrap the base pool, and a release deactivates the item
 * and reparents it here.
 */
using UnityEngine;

public class TransposerLogResearchGoalFactory : ObjectPool<TransposerLogResearchGoalItem>
{
    [SerializeField]
    private TransposerLogResearchGoalItem _researchGoalDisplayItemPrefab;

    private SynapseTooltipWidget _synapseTooltip;
    private SkillItemTooltipWidget _skillTooltip;
    private CurrencyItemTooltipWidget _curencyTooltip;
    private SimpleItemTooltipWidget _simpleItemTooltip;
    private GearTooltipWidget _gearTooltip;
    private GearTooltipWidget _equippedGearTooltip;
    [SerializeField]
    private IconsScriptableObject _iconsSo;
    [SerializeField]
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private AudioManager _audioManager;
    private GameDataDatabase _gameDataDb;
    private GameState _gameState;

    override protected TransposerLogResearchGoalItem CreateNewInstanceInternal()
    {
        var researchGoalInstance = Instantiate(_researchGoalDisplayItemPrefab, this.transform);
        researchGoalInstance.gameObject.SetActive(false);

        // The dependencies are handed over only when the instance is created, so the instance
        // holds whatever the fields contain at that moment.
        researchGoalInstance.Initialize(_gameDataDb, _synapseTooltip, _skillTooltip, _curencyTooltip, _simpleItemTooltip, _gearTooltip, _equippedGearTooltip, _iconsSo, _uiGraphicsSo, _audioManager, _gameState, _researchGoalAutopose);

        return researchGoalInstance;
    }

    override protected void ReleaseInstanceInternal(TransposerLogResearchGoalItem instance)
    {
        instance.gameObject.SetActive(false);
        instance.transform.SetParent(this.transform);
        base.ReleaseInstanceInternal(instance);
    }

    public void Initialize(
        GameDataDatabase gameDataDb,
        SynapseTooltipWidget synapseTooltip,
        SkillItemTooltipWidget skillTooltip,
        CurrencyItemTooltipWidget curencyTooltip,
        SimpleItemTooltipWidget simpleItemTooltip,
        GearTooltipWidget gearTooltip,
        AudioManager audioManager,
        GameState gameState
    ) {
        this._synapseTooltip    = synapseTooltip;
        this._skillTooltip      = skillTooltip;
        this._curencyTooltip    = curencyTooltip;
        this._simpleItemTooltip = simpleItemTooltip;
        this._gearTooltip       = gearTooltip;
        this._audioManager      = audioManager;
        this._gameDataDb        = gameDataDb;
        this._gameState         = gameState;

        // Fills the pool only after every field is set, because each prebuilt item is initialized
        // from these fields.
        InitializePool(5);
    }

    public TransposerLogResearchGoalItem Get()
    {
        return GetInstance();
    }

    public void Release(TransposerLogResearchGoalItem item)
    {
        ReleaseInstance(item);
    }

    /// <summary>
    /// A single shared auto-position setting, aligned right and lower, is passed to every item. As
    /// a field initializer it is ready before Initialize runs.
    /// </summary>
    private UIUtility.AutoPositionParameters _researchGoalAutopose = new UIUtility.AutoPositionParameters(new UIUtility.AlignementAxisGroup(UIUtility.AlignementAxis.Horizontal.RIGHT, UIUtility.AlignementAxis.Vertical.LOWER));
}
