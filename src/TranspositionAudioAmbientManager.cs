/*
 * Plays a boss's ambient sound at random intervals until the boss turns up in the current room.
 * Initialize takes the sound from the main objective's target actor and draws the first interval;
 * Update counts down each frame and, on expiry, either stops for good or plays the sound and draws
 * a new interval.
 */
using System;
using UnityEngine;
using Mitevel.Patterns;
using Mitevel.Utility;

public class TranspositionAudioAmbientManager : MonoBehaviour
{
    [SerializeField]
    private SFXScriptableObject _sfxSo;

    private AudioManager _audioManager;
    private MapManager _mapManager;
    private TranspositionObjectivesManager _objectivesManager;

    private float _timeToNextBossAmbient;
    /// <summary>
    /// Once set, this is never cleared here, so the ambient stops for the rest of this object's
    /// life.
    /// </summary>
    private bool _isInBossRoom;

    private bool _initialized;
    private string _bossAmbientSfxId;

    private void Start()
    {
       
    }

    public void Initialize(AudioManager audioManager, MapManager mapManager, GameDataDatabase gameDataDb, TranspositionObjectivesManager objectivesManager)
    {
        _audioManager = audioManager;
        _mapManager = mapManager;
        _objectivesManager = objectivesManager;
        _audioManager = FindObjectOfType<AudioManager>();
        _timeToNextBossAmbient = UnityEngine.Random.Range(_sfxSo.bossAmbientCooldownRange.x, _sfxSo.bossAmbientCooldownRange.y);

        var bos = _objectivesManager.MainObjective.Type == TranspositionObjective.ObjectiveType.KillBossEntity ?
        gameDataDb.GetActorInstance(_objectivesManager.MainObjective.GetTargetId()) : null;
        _bossAmbientSfxId = bos == null ? "" : bos.GraphicsComponent.BossAmbientSfxId;
        // Without a boss sound id the manager stays inert, and Update returns at once.
        _initialized = !string.IsNullOrEmpty(_bossAmbientSfxId);
    }

    private void Update()
    {
        if(!_initialized || _isInBossRoom)
        {
            return;
        }

        if(Singleton<GameFlowManager>.Instance.TimeFlowMultiplier < 1)
        {
            return;
        }

        // Dividing by the multiplier slows the countdown when game time runs faster: with a
        // multiplier of 2 and a 0.02 s frame, 0.01 s is taken off.
        _timeToNextBossAmbient -= Time.deltaTime / Singleton<GameFlowManager>.Instance.TimeFlowMultiplier;

        if (_timeToNextBossAmbient <= 0 && !string.IsNullOrEmpty(_bossAmbientSfxId))
        {
            var room = _mapManager.GetCurrentRoom();
            var actors = room.GetEntities();

            if(actors?.Find((x) => x.Id == _objectivesManager.MainObjective.GetTargetId()) != null)
            {
                _isInBossRoom = true;
                return;
            }

            _timeToNextBossAmbient = UnityEngine.Random.Range(_sfxSo.bossAmbientCooldownRange.x, _sfxSo.bossAmbientCooldownRange.y);

            _audioManager.PlaySound(AudioManager.SFXType.entitySFX, _bossAmbientSfxId, 0, 1f);
        }
    }
}
