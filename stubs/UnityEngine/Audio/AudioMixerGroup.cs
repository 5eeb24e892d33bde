// Stand-in for Unity's UnityEngine.Audio.AudioMixerGroup: a placeholder asset (the game's sound goes through FMOD).
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
