/*
 * Plays game sounds through FMOD. PlaySound looks up sound data by type and id in _sfxSo, then
 * either gives looping sounds a tracked SoundObject handle or fires non-looping ones as one-shot
 * instances. Repeated one-shots of the same type within a short window are played more quietly.
 * Bus volumes come from the game settings at Awake, and the master bus is muted while the
 * application is unfocused. Loops stay in a list until ReleaseSoundObject or ReleaseAll removes
 * them; that list backs duplicate checks and bulk volume changes. Mixer snapshots are FMOD events
 * kept one at a time, with the previous id remembered for a return.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using FMOD.Studio;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using Mitevel.Patterns;

/// <summary>
/// This class is responsible for loading and playing every sound in the game <br />
/// It is important to note that it doesn't play basic SFX, such as button hover sounds; <br />
/// It is meant for sounds defined in the GDD.
/// </summary>
public class AudioManager : MonoBehaviour
{
        // GLOBAL
        public const float RECENTLY_PLAYED_SFX_DUR = 0.1f;

        // MIXERS GROUPS
        public const string MIXER_GROUP_MASTER = "master MG";
        public const string MIXER_GROUP_MUSIC = "music MG";
        public const string MIXER_GROUP_AMBIENT = "ambient MG";
        public const string MIXER_GROUP_THOUGHT_AMBIENT = "thought ambient MG";
        public const string MIXER_GROUP_GAMEPLAY_SFX = "gameplay SFX MG";
        public const string MIXER_GROUP_MENU_SFX = "menu SFX MG";

        // MIXERS SNAPSHOTS
        // specific event ids
        public const string SNAPOSHOT_MASTER = "Master";
        public const string SNAPSHOT_TRANSPOSITION = "Transposition";
        public const string SNAPSHOT_TRANSPOSITION_UNAWARE = "Transposition - Unaware";
        public const string SNAPSHOT_TRANSPOSITION_MENU = "Transposition menu";
        public const string SNAPSHOT_TRANSPOSITION_DOWN = "Transposition down";
        public const string SNAPSHOT_TRANSPOSITION_COMBAT = "Transposition combat";
        public const string SNAPSHOT_TRANSPOSITION_COMBAT_UNAWARE = "Transposition combat - Unaware";
        public const string SNAPSHOT_THOUGHT = "Thought";
        public const string SNAPSHOT_HUB = "Hub";
        public const string SNAPSHOT_HUB_ROOM = "Hub room";
        public const string SNAPSHOT_NEURAL_SHAPER = "Neural shaper";
        public const string SILENCE = "Silence";
        
        // EXCEPTIONS
        public static readonly string[] EIRIS_FOOTSTEPS = new string[] { "Eiris footstep 1", "Eiris footstep 2", "Eiris footstep 3", "Eiris footstep 4" };
        
        // MUSICS
        public const string HUB_MUSIC = "Hub music";
        public const string HUB_CROWD_1 = "Hub crowd";
        public const string HUB_AMBIENT = "Hub ambient";
        public const string THOUGHT_MUSIC = "Thought music";
        public const string TRANSPO_COMBAT_MUSIC = "Combat music";
        public const string TRANSPO_BOSS_MUSIC = "Boss music";
        public const string CORRUPTION_BOSS_MUSIC = "Corruption boss music";
        public const string TRANSPO_VICTORY_MUSIC = "Success music";
        public const string STORYTELLING_TENSE_MUSIC = "Tense ambient music";
        public const string SIMULATOR_MUSIC = "Simulator music";
        
        // STINGERS
        public const string COMBAT_VICTORY_SFX = "Combat victory";
        public const string NEURAL_PULSE_SFX = "Neural pulse";
        public const string EXIT_ROOM_SFX = "Exit room";
        public const string ENTITY_SPAWN_SFX = "Entity spawn";

        // SFX - TRANSPO
        public const string EIRIS_TURN = "Eiris turn";
        public const string ENEMY_TURN = "Enemy turn";
        public const string ON_HIT_WEAK = "On hit weak";
        public const string ON_HIT_NORMAL = "On hit normal";
        public const string ON_HIT_STRONG = "On hit strong";
        public const string ON_HIT_PURE = "On hit pure";
        public const string ON_HIT_EIRIS = "On hit Eiris";
        public const string ON_HIT_SHIELD = "On hit shield";
        public const string ON_HIT_THORNS = "On hit thorns";
        public const string ON_HIT_IMMUNE = "On hit immune";
        public const string ON_HIT_REFLECT = "On hit reflect";
        public const string ON_AP_RESTORE = "On ap restore";
        public const string ON_HEAL = "On heal";
        public const string ENEMY_DEATH = "Enemy death";
        public const string CONFIRM_ACTION = "Confirm action";
        public const string ACTION_FAIL = "Action fail";
        public const string FORCED_MOVE_END = "Move end";
        public const string TELEPORT = "Teleport";
        public const string JUMP_OUT = "Jump out";
        public const string JUMP_IN = "Jump in";
        public const string MOVEMENT_LOOP_EIRIS = "Movement loop Eiris";
        public const string MOVEMENT_LOOP_ENTITY = "Movement loop entity";
        public const string LOOT_NORMAL = "Loot normal";
        public const string LOOT_UNCOMMON_RARE = "Loot uncommon rare";
        public const string LOOT_EPIC_LEGENDARY = "Loot epic legendary";
        public const string TRANSPOSITION_ENTER = "Transposition enter";
        public const string TRANSPOSITION_SUCCESS = "Transposition success";
        public const string TRANSPOSITION_FAILURE = "Transposition failure";
        public const string HALLUCINATION = "Hallucination";
        public const string SOUL_SCREEN_SHATTER = "Soul screen shatter";
        public const string START_TRANSPOSITION_DRIVER = "Start transposition driver";
        public const string REPUTATION_LEVEL_UP = "Reputation level up";
        public const string UNIQUE_PATIENT = "Unique patient";
        public const string EIRIS_DOWN_LOOP = "Eiris down loop";
        
        // UI
        public const string UI_CLICK = "UI click";
        public const string UI_CLICK_FAINT = "UI click faint";
        public const string UI_CLICK_ACTION = "UI click action";
        public const string PRIMARY_BUTTON = "Primary button";
        public const string INVALID_CLICK = "Invalid click";
        public const string GENERIC_UNLOCK = "Generic unlock";
        public const string XP_GAUGE_FILL = "XP gauge fill";
        public const string INSIGHT_GAUGE_FILL = "Insight gauge fill";
        public const string VICTORY_MENU_DISPLAY = "Victory menu display";
        public const string LEVEL_UP = "Level up";
        public const string DISASSEMBLE_SKILL = "Disassemble skill";
        public const string EQUIP_SKILL = "Skill menu slot skill";
        public const string SELL = "Sell";
        public const string VICTORY_MENU_CURRENCY_GAIN = "Victory menu currency gain";
        public const string NEURAL_SHAPER_SLOT_SYNAPSE = "Neural shaper slot synapse";
        public const string NEURAL_SHAPER_SKILL_PREVIEW = "Neural shaper skill preview";
        public const string NEURAL_SHAPER_AMBIENT = "Neural shaper ambient";
        public const string NEURAL_SHAPER_FORGE_HAMMER = "Neural shaper forge hammer";
        public const string NEURAL_SHAPER_FORGE = "Neural shaper forge";
        public const string FUSION_LINKED = "Fusion link";
        public const string FUSION_AVAILABLE_LOOP = "Fusion available loop";
        public const string FUSION_FUSE = "Fusion fuse";
        public const string ENTER_THOUGHT = "Enter thought";
        public const string OPEN_MIND_TREE = "Open mind tree";
        public const string NEW_DAY_POPUP = "New day popup";
        public const string TOOLTIP_APPEAR = "Tooltip appear";
        public const string TOOLTIP_DISAPPEAR = "Tooltip disappear";
        public const string OBJECTIVE_COMPLETE = "Objective complete";
        public const string NEW_OBJECTIVE = "New objective";
        public const string STUNT_POPUP = "Stunt popup";
        public const string PROWESS_THRESHOLD_REACH = "Prowess gauge threshold";
        public const string SUBCONSCIOUS_DEPTHS = "Subconscious depths";
        public const string INSTABILITY = "Instability";
        public const string STABILITY = "Stability";
        public const string ENEMY_INTRO_PANEL = "Enemy intro panel";
        public const string CHEST_LOCKING = "Chest locking";
        public const string CHEST_UNLOCKING = "Chest unlocking";
        public const string ATTENTION_TURN_AWARE = "Attention turn aware";
        public const string ATTENTION_TURN_UNAWARE = "Attention turn unaware";
        public const string TRANSPOSITION_OBJECTIVE_COMPLETE = "Transposition objective complete";
        public const string FTUE_OBJECTIVE_COMPLETE = "FTUE bjective complete";
        public const string GIVE_UP = "Give up";
        public const string CHEST_ROOM_DISCOVERY = "Chest room discovery";
        public const string AWARENESS_POINT_GAIN = "Awareness point gain";
        public const string AWARENESS_SKILL_USE = "Awareness skill use";
        public const string HUB_MENU_TRAVEL = "Hub menu travel";
        public const string SILHOUETTE_HOVER_NORMAL = "Silhouette hover normal";
        public const string SILHOUETTE_HOVER_UNCOMMON_RARE = "Silhouette hover uncommon rare";
        public const string SILHOUETTE_HOVER_EPIC_LEGENDARY = "Silhouette hover epic legendary";
        public const string MIND_TREE_UNLOCK_NODE = "Mind tree unlock node";
        public const string MIND_TREE_CONFIRM_POINTS = "Mind tree confirm points";
        public const string MIND_TREE_REVERT_POINTS = "Mind tree revert points";
        public const string MAP_TRAVEL = "Map travel";

        // ENVIRONMENT
        public const string MERCHANT_SPAWN = "Merchant_spawn";

        // GENERIC - STORYTELLING
        public const string STORYTELLING_THUD = "Thud";
        public const string STORYTELLING_APPARITION_TP = "Apparition teleport";
        public const string ENTER_TRANSPOSITION = "Enter transposition";
        
        [SerializeField] private SFXScriptableObject _sfxSo;

        /// <summary>
        /// Besides selecting sound data, the type is the key for throttling, so every one-shot of
        /// the same type shares one throttle entry whatever its id.
        /// </summary>
        public enum SFXType
        {
                music,
                ambient,

                /// <summary>
                /// Related to the transposition gameplay, music and sfx alike
                /// </summary>
                transpoSFX,

                /// <summary>
                /// Everything menu related, button click, hover...
                /// </summary>
                menuSFX,

                /// <summary>
                /// Every sound that is related to an entity's animation (sword sound, death noises...)
                /// </summary>
                entityAnim,

                /// <summary>
                /// Every sound that is related to visual VFX and particle effects (e.g. blood on hit sound, soul screen...)
                /// </summary>
                effectSFX,

                /// <summary>
                /// Every sound that is related to particle effects that only do damage over time (e.g. poison effect, bleed effect...)
                /// </summary>
                effectTickSFX,

                /// <summary>
                /// Every sound that is related to an entity (e.g. eye blink irl, growl after a kill...)
                /// </summary>
                entitySFX,

                /// <summary>
                /// Every sound that is related to skill usage, ignoring custom animations
                /// </summary>
                skillSFX,

                /// <summary>
                /// Every sound that is related to the storytelling segments
                /// </summary>
                storytellingSfx,
        }

        #region INITIALIZATION AND REFERENCES

        /// <summary>
        /// Bus handles are fetched once in Awake; ChangeVolumeMultiplier and OnApplicationFocus set
        /// volumes on them directly.
        /// </summary>
        private FMOD.Studio.Bus _masterBus;
        private FMOD.Studio.Bus _musicBus;
        private FMOD.Studio.Bus _ambientBus;
        private FMOD.Studio.Bus _sfxBus;
        private FMOD.Studio.Bus _sfxMenuBus;
        private FMOD.Studio.Bus _sfxGameplayBus;
        public float typeWriterBaseVolume;

        // list of all open soundObjects (hence, all active looping sounds)
        private List<SoundObject> _activeLoopingSoundObjects;

        // dictionary of recently played sounds to avoid flooding the audio bus with the same sounds
        private Dictionary<SFXType, RecentlyPlayedSfx> _recentlyPlayedSfx;
        /// <summary>
        /// Keys are collected here first because a Dictionary cannot be changed while its Keys are
        /// being enumerated.
        /// </summary>
        private List<SFXType> _recentlyPlayedMarkedForDestruction;

        // mixer snapshots
        private string _previousSnapshotId;
        /// <summary>
        /// Id of the snapshot whose instance is playing. It is empty when none is playing or when
        /// the last requested snapshot event was not found.
        /// </summary>
        private string _currentSnapshotId;
        private EventInstance _currentSnapshotInstance;

        private GameState _gameState;

        private void Awake()
        {
                WLog.Log("[AudioManager] Initializing AudioManager", WLog.LogLevel.fundamental);

                _masterBus = FMODUnity.RuntimeManager.GetBus("bus:/");
                _musicBus = FMODUnity.RuntimeManager.GetBus("bus:/Music");
                _ambientBus = FMODUnity.RuntimeManager.GetBus("bus:/Ambient");
                _sfxBus = FMODUnity.RuntimeManager.GetBus("bus:/SFX");
                _sfxMenuBus = FMODUnity.RuntimeManager.GetBus("bus:/SFX/Gameplay_SFX");
                _sfxGameplayBus = FMODUnity.RuntimeManager.GetBus("bus:/SFX/Menu_SFX");

                // GameState must already exist when Awake runs; its settings give the starting bus
                // volumes.
                _gameState = FindObjectOfType<GameState>();

                // Only these four buses get settings volumes here; the two SFX sub-buses keep
                // their FMOD defaults.
                _masterBus.setVolume(_gameState.settingsState.masterVolume);
                _musicBus.setVolume(_gameState.settingsState.musicVolume);
                _ambientBus.setVolume(_gameState.settingsState.ambientVolume);
                _sfxBus.setVolume(_gameState.settingsState.sfxVolume);

                _activeLoopingSoundObjects = new List<SoundObject>();

                _recentlyPlayedSfx = new Dictionary<SFXType, RecentlyPlayedSfx>();
                _recentlyPlayedMarkedForDestruction = new List<SFXType>();
        }

        #endregion

        private void OnApplicationFocus(bool focus)
        {
                if (focus)
                {
                        //Restore master volume
                        _masterBus.setVolume(_gameState.settingsState.masterVolume);
                        return;
                }

                //Mute master volume to avoid sound playing when unfocused
                _masterBus.setVolume(0);
        }

        /// <summary>
        /// Entries whose window, measured in unscaled time as in PlaySound, has passed are dropped.
        /// </summary>
        private void FixedUpdate()
        {
                foreach (var key in _recentlyPlayedSfx.Keys)
                {
                        var sfx = _recentlyPlayedSfx[key];
                        // FixedUpdate runs on the fixed timestep, so an entry can outlive its
                        // window slightly; PlaySound handles that case itself.
                        if (Time.unscaledTime - sfx.lastPlayed >= AudioManager.RECENTLY_PLAYED_SFX_DUR)
                        {
                                _recentlyPlayedMarkedForDestruction.Add(key);
                        }
                }

                foreach (var key in _recentlyPlayedMarkedForDestruction)
                {
                        _recentlyPlayedSfx.Remove(key);
                }

                _recentlyPlayedMarkedForDestruction.Clear();
        }

        /**
     * 	Responsible for playing the right sound instance with the right settings (loop, fadeIn, fadeOut...)
     *
     *	type				:	Type of SFX requested
     *	soundId				:	String id of the sound the caller wants to play
     *	fadeInDuration		:	fade in duration for looping sounds
     *	volumeMultiplier	:	multiplier applied to the sound volume
     */
        public SoundObject PlaySound(SFXType type, string soundId, float fadeInDuration = 0, float volumeMultiplier = 1)
        {
                // If no entry matches the type and id, the call returns null and plays nothing.
                var foundAudioData = _sfxSo.GetSFX(type, soundId);
                if (foundAudioData == null) return null;
                
                // Looping sounds skip throttling entirely and always get a tracked handle.
                if (foundAudioData.loops)
                {
                        return this.PlayLooping(foundAudioData, fadeInDuration, volumeMultiplier);
                }

                if (_recentlyPlayedSfx.ContainsKey(type))
                {
                        var recentlyPlayed = _recentlyPlayedSfx[type];
                        // This covers an entry whose window has already passed but which
                        // FixedUpdate has not removed yet. Setting the count to -1 lets the
                        // increment below bring it to 0, which gives a factor of 1, so full
                        // volume.
                        if (Time.unscaledTime - recentlyPlayed.lastPlayed >= RECENTLY_PLAYED_SFX_DUR)
                        {
                                recentlyPlayed.recentlyPlayedCount = -1;
                        }

                        recentlyPlayed.recentlyPlayedCount++;
                        // Every play inside the window refreshes lastPlayed, so a steady stream of
                        // calls keeps the window open and the count rising.
                        recentlyPlayed.lastPlayed = Time.unscaledTime;
                        // Trace with a fresh entry at count 1: the next call within 0.1 s gives
                        // count 2 and a factor of 0.8, then count 3 gives 0.7, and so on. At count
                        // 11, 1 - 1.1 is clamped to 0.
                        volumeMultiplier *= Mathf.Max(1f - (recentlyPlayed.recentlyPlayedCount * RECENTLY_PLAYED_SFX_DUR), 0);
                }
                else
                {
                        // The first play of a type is not reduced; its count starts at 1, so the
                        // first repeat already drops to 0.8.
                        _recentlyPlayedSfx.Add(type, new RecentlyPlayedSfx(1, Time.unscaledTime));
                }

                // A fully damped call plays nothing, but it still counted and moved lastPlayed
                // above.
                if (volumeMultiplier > 0)
                {
                        PlayOneShot(foundAudioData, volumeMultiplier);
                }

                // One-shots give the caller no handle; only looping sounds return a SoundObject.
                return null;
        }

        private void PlayOneShot(SoundData soundData, float volumeMultiplier)
        {
                // An instance carries the volume, which FMOD's PlayOneShot takes no argument for; a
                // missing event is only warned about, as PlayOneShot does.
                try
                {
                        EventInstance instance = RuntimeManager.CreateInstance(soundData.fmodEvent);
                        // Final volume is the data volume, times the caller's multiplier after
                        // throttling, times the global multiplier of the sound set. For example,
                        // 0.8 × 0.7 × 1 gives 0.56.
                        instance.setVolume(soundData.volume * volumeMultiplier * _sfxSo.generalVolumeMultiplier);
                        instance.start();
                        // Releasing right after start lets FMOD free the instance by itself once
                        // it finishes, so no handle needs to be kept.
                        instance.release();
                }
                catch (EventNotFoundException)
                {
                        WLog.LogWarning("[AudioManager] " + soundData.id + " : fmod event not found " + Time.time, WLog.LogLevel.verbose);
                }
        }

        #region LOOPS AND SOUND OBJECT

        /// <summary>
        /// THis method generates the sound object allowing to play a looping sound
        /// </summary>
        private SoundObject PlayLooping(SoundData soundData, float fadeInDuration, float volumeMultiplier)
        {
                // ensure that the list is not null
                if (_activeLoopingSoundObjects == null) _activeLoopingSoundObjects = new List<SoundObject>();

                // The handle is added to the list before Play, so it stays listed even when Play
                // only logs a missing event.
                SoundObject soundObject = new SoundObject(this);

                // add it to the list of currently enhanced sounds
                _activeLoopingSoundObjects.Add(soundObject);

                // The global multiplier is applied here once. Both the target and
                // originalDataVolume include it: data volume 0.8 with multipliers 1 and 0.5 gives
                // 0.4.
                volumeMultiplier *= _sfxSo.generalVolumeMultiplier;
                if (fadeInDuration == 0)
                {
                        soundObject.Play(soundData.id, soundData.fmodEvent, soundData.volume * volumeMultiplier, soundData.volume * volumeMultiplier, true);
                }
                else
                {
                        // The instance starts silent, and the tween raises Volume to the target
                        // over fadeInDuration. Each tween step goes through the Volume setter,
                        // which pushes the value to FMOD.
                        soundObject.Play(soundData.id, soundData.fmodEvent, soundData.volume * volumeMultiplier, 0, true);
                        soundObject.volumeFadeTween = DOTween.To(() => soundObject.Volume, (x) => soundObject.Volume = x, soundData.volume * volumeMultiplier, fadeInDuration);
                }

                return soundObject;
        }

        public void ReleaseSoundObject(SoundObject instance, float fadeOutDuration = 0)
        {
                // A null handle, for example from PlaySound on a non-looping or unknown sound, is
                // logged as an error and otherwise ignored.
                if (instance == null)
                {
                        WLog.LogError("Releasing null sound object at time " + Time.time, WLog.LogLevel.fundamental);
                        return;
                }

                //If a fade out is requested
                if (fadeOutDuration > 0)
                {
                        // SetUpdate(true) runs the fade on unscaled time, so it still finishes
                        // while the time scale is 0. On completion the method calls itself with no
                        // fade, which does the actual release. Until then the handle stays in the
                        // list, so IsSameIdLoopPlaying still reports it.
                        instance.volumeFadeTween = DOTween.To(() => instance.Volume, (x) => instance.Volume = x, 0, fadeOutDuration).OnComplete(() => ReleaseSoundObject(instance)).SetUpdate(true);
                        return;
                }

                //Else immediately delete request
                WLog.Log("[AudioManager] ReleaseSoundObject " + instance?.id + " at time " + Time.time, WLog.LogLevel.fundamental);
                // Release stops the event with fade-out; since Play already released the instance,
                // FMOD frees it once it has stopped.
                instance.Release();
                _activeLoopingSoundObjects.Remove(instance);
        }

        #endregion

        #region MIXER SNAPSHOTS

        /// <summary>
        /// This method is mean to be used by the gameplay scene and changed the state of the gameplay mixer
        /// </summary>
        public void FadeToMixerSnapshotData(string snapshotDataId, float duration = 0)
        {
                // The outgoing snapshot is remembered as previous only if it actually started,
                // because a failed start leaves the current id empty.
                if (!string.IsNullOrEmpty(_currentSnapshotId))
                {
                        _previousSnapshotId = _currentSnapshotId;
                        // ALLOWFADEOUT lets FMOD blend the old snapshot out rather than cut it
                        // off.
                        _currentSnapshotInstance.stop(STOP_MODE.ALLOWFADEOUT);
                        _currentSnapshotInstance.release();
                }

                _currentSnapshotId = snapshotDataId;
                AudioMixerSnapshotData snap = _sfxSo.GetSnapshotData(snapshotDataId);
                try
                {
                        _currentSnapshotInstance = FMODUnity.RuntimeManager.CreateInstance(snap.fmodEvent);
                        _currentSnapshotInstance.start();
                }
                catch (FMODUnity.EventNotFoundException e)
                {
                        WLog.LogWarning("[FadeToMixerSnapshotData] " + snapshotDataId + " : fmod event not selected " + Time.time, WLog.LogLevel.verbose);
                        // Clearing the id means this failed snapshot is never stored as previous
                        // on the next call.
                        _currentSnapshotId = string.Empty;
                }
        }

        public void FadeToPreviousMixerSnapshotData(float duration = 0)
        {
                // With no recorded previous snapshot, the combat transposition snapshot is used.
                // Because switching records the current id as previous, repeated calls toggle:
                // with current A and previous B, one call gives current B and previous A, and the
                // next gives current A again.
                if (string.IsNullOrEmpty(_previousSnapshotId)) _previousSnapshotId = SNAPSHOT_TRANSPOSITION_COMBAT;
                FadeToMixerSnapshotData(_previousSnapshotId, duration);
        }

        #endregion

        public void ReleaseAll(bool releaseOnlyLoops = false)
        {
                // Loops only: each tracked loop is stopped, then the list is emptied. If the list
                // is null, even a loops-only request falls through to stopping everything.
                if (releaseOnlyLoops && _activeLoopingSoundObjects != null)
                {
                        for (int i = 0; i < _activeLoopingSoundObjects.Count; i++)
                        {
                                _activeLoopingSoundObjects[i].Release();
                        }

                        _activeLoopingSoundObjects.Clear();
                        return;
                }

                // The full path empties the list without stopping each handle; stopping all events
                // on the master bus with fade-out covers loops and one-shots alike.
                _activeLoopingSoundObjects?.Clear();

                _masterBus.stopAllEvents(STOP_MODE.ALLOWFADEOUT);
        }

        public SoundData GetSoundData(SFXType type, string id)
        {
                return _sfxSo.GetSFX(type, id);
        }

        public void ChangeVolumeMultiplier(string mixerGroupId, float value)
        {
                FMOD.Studio.Bus bus = new FMOD.Studio.Bus();
                // Only four ids are mapped, and the gameplay SFX id sets the parent SFX bus. Any
                // other id, including the thought ambient and menu SFX group constants, is logged
                // as an error.
                switch (mixerGroupId)
                {
                        case MIXER_GROUP_MASTER:
                                bus = _masterBus;
                                break;
                        case MIXER_GROUP_MUSIC:
                                bus = _musicBus;
                                break;
                        case MIXER_GROUP_AMBIENT:
                                bus = _ambientBus;
                                break;
                        case MIXER_GROUP_GAMEPLAY_SFX:
                                bus = _sfxBus;
                                break;
                        default:
                                WLog.LogError("Calling AudioManager.ChangeVolumeMultiplier() with unknown id " + mixerGroupId, WLog.LogLevel.fundamental);
                                break;
                }

                bus.setVolume(value);
        }

        /// <summary>
        /// This method is currently being used to silence all current loops when entering a craftPopup, then putting the volume back to normal when closing it
        /// </summary>
        public void MultiplyCurrentActiveLoopsVolumeBy(float multiplier)
        {
                if (_activeLoopingSoundObjects == null)
                {
                        return;
                }

                // Each loop's current volume is scaled, so calls compound: two calls with 0.5
                // leave a quarter of the volume.
                for (int i = 0; i < _activeLoopingSoundObjects.Count; i++)
                {
                        _activeLoopingSoundObjects[i].Volume *= multiplier;
                }
        }

        public bool IsSameIdLoopPlaying(string id)
        {
                // True for as long as a handle with that id is in the list. Only
                // ReleaseSoundObject and ReleaseAll remove handles, so a loop that is still fading
                // out counts as playing.
                return _activeLoopingSoundObjects?.Find(x => x.id == id) != null;
        }
}

/// <summary>
/// A sound object is generated by the AudioManager and handled all changes to
/// It acts as a handle between all audio related object (mostly loops, which are endless and need us to keep track of them)
/// </summary>
public class SoundObject
{
        private AudioManager _audioManager;
        private EventInstance _eventInstance;
        private float _currentVolume;

        public float originalDataVolume;
        public string id;
        private bool isLooping;
        public FMODUnity.EventReference fmodEvent;
        public Tween volumeFadeTween;

        /// <summary>
        /// Setting Volume writes straight to the FMOD instance; the fade tweens in AudioManager
        /// drive the sound through this property.
        /// </summary>
        public float Volume
        {
                get => _currentVolume;
                set
                {
                        _currentVolume = value;
                        _eventInstance.setVolume(_currentVolume);
                }
        }

        /// <summary>
        /// originalDataVolume is the target level and volume is the level to start at. AudioManager
        /// passes 0 as the start level for fade-ins.
        /// </summary>
        public void Play(string id, FMODUnity.EventReference fmodEvent, float originalDataVolume, float volume, bool isLooping = false)
        {
                this.id = id;
                this.originalDataVolume = originalDataVolume;
                this.fmodEvent = fmodEvent;
                this._currentVolume = volume;
                this.isLooping = isLooping;

                try
                {
                        // create the instance from the SFXData's reference to an FMOD event
                        this._eventInstance = FMODUnity.RuntimeManager.CreateInstance(fmodEvent.Guid);

                        // set the events volume
                        this._eventInstance.setVolume(volume);

                        // start playing 
                        this._eventInstance.start();

                        // release instance from the project
                        this._eventInstance.release();
                }
                catch (FMODUnity.EventNotFoundException e)
                {
                        WLog.LogWarning("[SoundObject] " + id + " : fmod event not found " + Time.time, WLog.LogLevel.verbose);
                }
        }

        /// <summary>
        /// Only stops the event with fade-out. Removing the handle from the AudioManager list is
        /// left to the caller, as ReleaseSoundObject and ReleaseAll do.
        /// </summary>
        public void Release()
        {
                //This method does not destroys SoundObject!
                this._eventInstance.stop(STOP_MODE.ALLOWFADEOUT);
        }

        public SoundObject(AudioManager audioManager)
        {
                _audioManager = audioManager;
        }

        public SoundObject()
        {
        }
}

/// <summary>
/// This is a class, not a struct, so PlaySound changes the entry stored in the
/// dictionary in place.
/// </summary>
public class RecentlyPlayedSfx
{
        /// <summary>
        /// Number of plays of one type inside the current window. PlaySound multiplies it by
        /// RECENTLY_PLAYED_SFX_DUR to get the volume reduction.
        /// </summary>
        public int recentlyPlayedCount;
        /// <summary>
        /// Time.unscaledTime of the latest play, so throttling ignores the time scale.
        /// </summary>
        public float lastPlayed;

        public RecentlyPlayedSfx(int recentlyPlayedCount, float lastPlayed)
        {
                this.recentlyPlayedCount = recentlyPlayedCount;
                this.lastPlayed = lastPlayed;
        }
}
