using System.Collections;
using Spine;
using Spine.Unity;

namespace Mitevel.Utility {

	/// <summary>
	/// Coroutine yield that waits until the skeleton's animation state raises the Spine event of
	/// the given name, on any track. It unsubscribes once the event has come.
	/// </summary>
	public class WaitForSpineEvent : IEnumerator {
		private readonly string _eventName;
		private readonly Spine.AnimationState _state;
		private bool _eventFired;

		public WaitForSpineEvent(SkeletonAnimation skeletonAnimation, string eventName) {
			_eventName = eventName;
			_state = skeletonAnimation.AnimationState;
			_state.Event += HandleEvent;
		}

		private void HandleEvent(TrackEntry trackEntry, Spine.Event e) {
			if (e.Data.Name != _eventName) {
				return;
			}
			_eventFired = true;
			_state.Event -= HandleEvent;
		}

		public object Current => null;

		public bool MoveNext() {
			return !_eventFired;
		}

		public void Reset() {
		}
	}
}
