/*
 * Starts one looping sound when the object starts and stops it when the object is destroyed. Start
 * plays the loop only if the AudioManager has no active loop with the same id, so several of these
 * components share one loop.
 */
using UnityEngine;
using Mitevel.Patterns;

public class AddAudioLoop : MonoBehaviour
{
        [SerializeField] private AudioManager.SFXType _sfxType;
        [SerializeField] private string _sfxId;
        private AudioManager _audioManager;
        private SoundObject _cachedLoop;

        private void Start()
        {
                _audioManager = FindObjectOfType<AudioManager>();

                if (!_audioManager.IsSameIdLoopPlaying(_sfxId))
                {
                        _cachedLoop = _audioManager.PlaySound(_sfxType, _sfxId);
                }
        }

        private void OnDestroy()
        {
                // _cachedLoop is only set when this component started the loop, and PlaySound
                // returns null for non-looping sounds, so in those cases nothing is released here.
                if (_cachedLoop != null && _audioManager != null)
                {
                        _audioManager.ReleaseSoundObject(_cachedLoop);
                }
        }
}
