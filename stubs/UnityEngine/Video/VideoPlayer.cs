// Stand-in for Unity's UnityEngine.Video.VideoPlayer: the video is not in the source, so Play plays a clip of no length: loopPointReached is raised
// at the end of the next frame.
namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        bool hooked;

        public event EventHandler loopPointReached;

        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
            if (!hooked)
            {
                hooked = true;
                EngineLoop.FrameEnded += Advance;
            }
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
            isPlaying = false;
            loopPointReached?.Invoke(this);
        }
    }
}
