/*
 * Debug actions that change player state. Awareness and healing go through the effect interpreter
 * using named effect instances, while instability is raised or lowered one step on the stability
 * manager. Awake finds the database and stability manager; Initialize supplies the interpreter,
 * and the two effect actions do nothing until it has been called.
 */
using UnityEngine;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class DebugTranspositionGameplay : MonoBehaviour
{
    private GameDataDatabase _gameDataDb;
    private EffectInterpreter _effectInterpreter;
    private PatientStabilityManager _stabilityManager;

    private void Awake()
    {
        _gameDataDb = FindObjectOfType<GameDataDatabase>();
        _stabilityManager = FindObjectOfType<PatientStabilityManager>();
    }

    public void Initialize(EffectInterpreter effectInterpreter)
    {
        _effectInterpreter = effectInterpreter;
    }

    public void Add1AwarenessPoint()
    {
        if (_effectInterpreter == null) return;
        var effect = _gameDataDb.GetEffectInstance("AddAwareness_1");
        _effectInterpreter.InterpretEffect(effect, _effectInterpreter.defaultEffectCasterPlayerTeam, Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity());
    }

    public void HealToFull()
    {
        if (_effectInterpreter == null) return;
        var effect = _gameDataDb.GetEffectInstance("HealPercent_100");
        _effectInterpreter.InterpretEffect(effect, _effectInterpreter.defaultEffectCasterPlayerTeam, Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity());
    }

    public void AddInstability()
    {
        // Raises only while the level is at most 3 plus the added maximum. With an added maximum
        // of 0, a level of 3 becomes 4, and at 4 the call does nothing.
        if (_stabilityManager.CurrentInstabilitylevel <= 3 + Singleton<PlayerEntityAccessor>.Instance.GetAddedMaxInstability())
            _stabilityManager.RaiseInstabilityBy(1);
    }


    public void LowerInstability()
    {
        // Keeps the level from going below 0.
        if (_stabilityManager.CurrentInstabilitylevel > 0)
            _stabilityManager.LowerInstabilityBy(1);
    }
}
