/*
 * Wraps the base pooled factory so that every research goal item it hands out is set up with the
 * database, tooltip widgets, audio and game state given earlier to Initialize. Initialize must run
 * before Get, because Get passes those stored references on to each item. Release calls Clean on
 * the item before returning its GameObject to the base pool.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Patterns;

public class TransposerLogResearchGoalFactory : FactoryMonoBehaviour
{
    GameDataDatabase _gameDB;
    SynapseTooltipWidget _synapseTooltip;
    SkillItemTooltipWidget _skillTooltip;
    CurrencyItemTooltipWidget _currencyTooltip;
    SimpleItemTooltipWidget _simpleItemTooltip;
    GearTooltipWidget _gearTooltip;
    AudioManager _audioManager;
    GameState _gameState;

    public void Initialize(GameDataDatabase gameDB, SynapseTooltipWidget synapseTooltip, SkillItemTooltipWidget skillTooltip,
        CurrencyItemTooltipWidget currencyTooltip, SimpleItemTooltipWidget simpleItemTooltip, GearTooltipWidget gearTooltip, AudioManager audioManager, GameState gameState)
    {
        _gameDB = gameDB;
        _synapseTooltip = synapseTooltip;
        _skillTooltip = skillTooltip;
        _currencyTooltip = currencyTooltip;
        _simpleItemTooltip = simpleItemTooltip;
        _gearTooltip = gearTooltip;
        _audioManager = audioManager;
        _gameState = gameState;
    }


    new public TransposerLogResearchGoalItem Get()
    {
        // The base Get result is assumed to carry a TransposerLogResearchGoalItem component; the
        // item is re-initialized on every Get, including when it is reused from the pool.
        TransposerLogResearchGoalItem itemGo = base.Get().GetComponent<TransposerLogResearchGoalItem>();
        itemGo.Initialize(_gameDB, _synapseTooltip, _skillTooltip, _currencyTooltip, _simpleItemTooltip, _gearTooltip, _audioManager, _gameState);
        return itemGo;
    }

    new public void Release(TransposerLogResearchGoalItem item)
    {
        item.Clean();
        base.Release(item.gameObject);
    }
}
