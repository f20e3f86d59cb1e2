/*
 * Swings the object's local rotation between start and end angles on three axes, all following one
 * sine wave that repeats every period seconds.
 */
using UnityEngine;

namespace Composites
{
	public class Swivel : MonoBehaviour
	{
		public float yawStart; public float yawEnd;
		public float rollStart; public float rollEnd;
		public float pitchStart; public float pitchEnd;
		public float period;

		float phase;
		float yawCenter; float yawAmp;
		float rollCenter; float rollAmp;
		float pitchCenter; float pitchAmp;

		void Start()
		{
			// Half the span is the amplitude and the midpoint is the center. yawStart 0 and yawEnd
			// 90 give center 45 and amplitude 45, so yaw sweeps from 0 to 90.
			yawAmp = (yawEnd - yawStart) * 0.5f;
			rollAmp = (rollEnd - rollStart) * 0.5f;
			pitchAmp = (pitchEnd - pitchStart) * 0.5f;
			yawCenter = yawStart + yawAmp;
			rollCenter = rollStart + rollAmp;
			pitchCenter = pitchStart + pitchAmp;
		}

		void Update()
		{
			phase = phase + (Time.deltaTime / period);
			if (phase > 1.0f) phase -= 1.0f;
			var sinRange = Mathf.Sin(phase * 2f * Mathf.PI);

			var yaw = yawCenter + sinRange * yawAmp;
			var roll = rollCenter + sinRange * rollAmp;
			var pitch = pitchCenter + sinRange * pitchAmp;

			transform.localEulerAngles = new Vector3(pitch, roll, yaw);
		}
	}
}
