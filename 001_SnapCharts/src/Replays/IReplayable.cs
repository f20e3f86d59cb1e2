/*
 * Declares the replay contract: an IReplayable pushes each tracked value and transform through an
 * IReplayBuffer, with isRecording telling it which direction applies. The ref parameters let the
 * buffer both read and assign each value.
 */
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;

namespace Replays {
	public interface IReplayable {

		void UpdateReplayBuffer(IReplayBuffer buff, bool isRecording);
		void OnReplayHide();
	}

	public interface IReplayBuffer {

		void Update(ref ObscuredFloat val);

		void Update(ref float val);

		void Update(ref int val);

		void Update(ref uint val);

		void Update(ref string val);

		void Update(ref bool val);

		void Update(ref Vector3 val);

		void Update(ref Vector2 val);

		void UpdatePosition(Transform t);
		void UpdateRotation(Transform t);
		void UpdateLocalScale(Transform t);

	}
}
