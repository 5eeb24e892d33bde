/*
 * Plays the splash video together with its sound, and when the video reaches its end, shows
 * _visual and loads the main menu scene through Addressables.
 */
using FMODUnity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

public class FirstSceneOnBuild : MonoBehaviour
{
    private const string AUDIO_ID = "Splash sequence";
    [SerializeField] private AssetReference _mainMenuSceneReference;
    [SerializeField] private VideoPlayer _videoPlayer;
    [SerializeField] private SFXScriptableObject _sfxSo;
    [SerializeField] private GameObject _visual;

    private void Start()
    {
        RuntimeManager.PlayOneShot(_sfxSo.GetSFX(AudioManager.SFXType.menuSFX, AUDIO_ID).fmodEvent);

        _videoPlayer.Play();
        _videoPlayer.loopPointReached += SplashSequenceDone;
    }

    private void SplashSequenceDone(VideoPlayer vp)
    {
        _visual.SetActive(true);
        // Single mode replaces the splash scene, true activates the scene once it is loaded, and
        // 100 is the load priority.
        Addressables.LoadSceneAsync(_mainMenuSceneReference, LoadSceneMode.Single, true, 100);
    }
}
