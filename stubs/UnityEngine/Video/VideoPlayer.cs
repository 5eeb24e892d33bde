// Stand-in for Unity's UnityEngine.Video.VideoPlayer: plays its clip (a placeholder of no length unless set) on the frame loop and raises
// loopPointReached when the clip ends.
namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
        public double length { get; set; }
    }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        bool hooked;

        public event EventHandler loopPointReached;
        public event EventHandler started;

        public VideoClip clip { get; set; }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        public double time { get; set; }
        public float playbackSpeed { get; set; } = 1f;

        public double length
        {
            get { return clip != null ? clip.length : 0.0; }
        }

        public void Play()
        {
            isPlaying = true;
            if (!hooked)
            {
                hooked = true;
                EngineLoop.FrameEnded += Advance;
            }
            started?.Invoke(this);
        }

        public void Pause()
        {
            isPlaying = false;
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0.0;
        }

        void Advance()
        {
            if (!Alive(this))
            {
                EngineLoop.FrameEnded -= Advance;
                return;
            }
            if (!isPlaying || !enabled || !gameObject.activeInHierarchy)
                return;
            time += Time.unscaledDeltaTime * playbackSpeed;
            if (time + 1e-6 < length)
                return;
            time = 0.0;
            if (!isLooping)
                isPlaying = false;
            loopPointReached?.Invoke(this);
        }
    }
}
