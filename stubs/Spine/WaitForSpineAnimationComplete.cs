// Stand-in for the Spine Unity runtime's (Spine.Unity) WaitForSpineAnimationComplete: a coroutine yield that waits until a track entry raises Complete (or End, if asked).
using System.Collections;

namespace Spine.Unity
{
    public class WaitForSpineAnimationComplete : IEnumerator
    {
        bool done;

        public WaitForSpineAnimationComplete(TrackEntry trackEntry, bool includeEndEvent = false)
        {
            if (trackEntry == null)
            {
                done = true;
                return;
            }
            trackEntry.Complete += entry => done = true;
            if (includeEndEvent)
                trackEntry.End += entry => done = true;
        }

        public object Current => null;
        public bool MoveNext() => !done;
        public void Reset() => done = false;
    }
}
