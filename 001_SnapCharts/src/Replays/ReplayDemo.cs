/*
 * Demonstrates the replay controller with sprite entities, each with a grey mirror showing where
 * the entity was a set delay earlier. Every Update records the world at the current time and
 * rewinds the mirrors to that time minus Delay. TransformReplayable writes its position when
 * recording and reads it back, shifted by MirrorOffset, when rewinding. RewindBuffer reads a
 * snapshot's byte stream back in write order. AddEntity and RemoveLastEntity register and
 * unregister entity pairs while the scene runs.
 */
using UnityEngine;
using System.Collections.Generic;
using VeldeNia.Common;

namespace Replays
{
	public class ReplayDemoScene : MonoBehaviour
	{
		public GameObject Prefab;
		public float Delay = 5f;
		[HideInInspector]
		public List<GameObject> Entities = new List<GameObject>();
		private ReplayController controller;
		private float startTime;

        public void AddEntity()
        {
	        // Awake deactivates Prefab as a template, so each copy is activated here.
	        GameObject original = Instantiate(Prefab);
			original.SetActive(true);
	        // Random hue at full saturation with brightness between 0.5 and 1, forced opaque.
	        Color color = Random.ColorHSV(0f, 1f, 1f, 1f, 0.5f, 1f).SetA(1f);
	        original.GetComponent<SpriteRenderer>().color = color;
			original.transform.position = 4f * Random.insideUnitCircle;
			var transformReplayable = original.GetComponent<TransformReplayable>();

	        Entities.Add(original);
	        original.name = "Entity " + Entities.Count;

	        // Cloned after colour and name are set; the mirror is then given a grey matching the
	        // colour's grayscale value.
	        GameObject mirror = Instantiate(original);
	        var mirrorAgent = mirror.GetComponent<TransformReplayable>();
	        var mirrorRenderer = mirror.GetComponent<SpriteRenderer>();
	        mirrorRenderer.color = (Color.white * color.grayscale).SetA(1f);

	        controller.RegisterReplayable(transformReplayable, mirrorAgent);
        }

		public void RemoveLastEntity()
		{
			var last = Entities.Last();
			// Only the original's replayables are unregistered; the controller keeps its mirror as
			// an orphan for older snapshots.
			var replayables = last.GetComponentsInChildren<IReplayable>();
			foreach (var replayable in replayables)
			{
				controller.UnregisterReplayable(replayable);
			}
			Entities.Remove(last);
			Destroy(last);
		}

	    public void Rewind()
	    {
		    // Makes later frames replay from the start. With startTime 0, pressing at 12 seconds
		    // sets Delay to 12, so at 15 seconds the mirrors show the state at 3.
		    Delay = Time.timeSinceLevelLoad - startTime;
	    }

		private void Awake()
		{
			controller = new ReplayController();
			// With no entities assigned, the prefab is hidden as a template and one entity is
			// spawned. Assigned entities instead register with themselves as mirrors.
			if (Entities.Count == 0)
			{
				Prefab.SetActive(false);
				AddEntity();
			}
			else
			{
				foreach (GameObject entity in Entities)
				{
					RegisterReplayables(entity);
				}				
			}
			startTime = Time.timeSinceLevelLoad;
		}

		private void Update()
		{
			float timestamp = Time.timeSinceLevelLoad;
			controller.RecordWorldAt(timestamp);
			// Until Delay seconds have passed, the target time precedes every snapshot and
			// FindBuffer falls back to the oldest one.
			controller.RewindWorldTo(timestamp - Delay);
		}

		private void RegisterReplayables(GameObject entity)
		{
			var agents = entity.GetComponentsInChildren<IReplayable>();
			foreach (IReplayable agent in agents)
			{
				controller.RegisterReplayable(agent);
			}
		}
	}

	internal class RewindBuffer : IReplayBuffer
	{
		private readonly System.IO.MemoryStream data;
		private static readonly byte[] scratch = new byte[1000];

		public RewindBuffer(RecordBuffer source)
		{
			data = source.Data;
			// Reuses the recording's stream and seeks it to the start, so reads begin at the
			// snapshot's first value.
			data.Seek(0, System.IO.SeekOrigin.Begin);
		}
		
		public void Update(ref CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat val)
		{
			val = ReadFloat();
		}

		public void Update(ref float val)
		{
			val = ReadFloat();
		}

		public void Update(ref int val)
		{
			// Ints are 4 bytes in the machine's byte order, as BitConverter uses.
			const int intSize = 4;
			int read = data.Read(scratch, 0, intSize);
			object.Equals(intSize, read);
			val = System.BitConverter.ToInt32(scratch, 0);
		}

		public void Update(ref uint val)
		{
			const int intSize = 4;
			int read = data.Read(scratch, 0, intSize);
			object.Equals(intSize, read);
			val = System.BitConverter.ToUInt32(scratch, 0);
		}

		public void Update(ref string val)
		{
			// A string is a 4-byte length followed by that many UTF-8 bytes.
			int length = 0;
			Update(ref length);
			int read = data.Read(scratch, 0, length);
			object.Equals(length, read);
			val = System.Text.Encoding.UTF8.GetString(scratch, 0, length);
		}

		public void Update(ref bool val)
		{
			// One byte per bool; any nonzero byte reads as true.
			val = data.ReadByte() != 0;
		}

		public void Update(ref Vector3 val)
		{
			val.x = ReadFloat();
			val.y = ReadFloat();
			val.z = ReadFloat();
		}

		public void Update(ref Vector2 val)
		{
			val.x = ReadFloat();
			val.y = ReadFloat();
		}

        public void UpdatePosition(Transform t)
        {
            Vector3 f = Vector3.zero;
            Update(ref f);
            t.position = f;
        }

        public void UpdateRotation(Transform t)
        {
            Vector3 f = Vector3.zero;
            Update(ref f);
            // Rotation is stored as Euler angles, not as a quaternion.
            t.rotation = Quaternion.Euler(f);
        }

        public void UpdateLocalScale(Transform t)
        {
            Vector3 f = Vector3.zero;
            Update(ref f);
            t.localScale = f;
        }

		private float ReadFloat()
		{
			const int floatSize = 4;
			int read = data.Read(scratch, 0, floatSize);
			object.Equals(floatSize, read);
			return System.BitConverter.ToSingle(scratch, 0);
		}
	}

	class TransformReplayable : MonoBehaviour, IReplayable
	{
		public Vector3 MirrorOffset = Vector3.down * 3f;

		public void UpdateReplayBuffer(IReplayBuffer buff, bool isRecording)
		{
			// Reactivated on every record and replay, which undoes OnReplayHide whenever a
			// snapshot includes this object again.
			gameObject.SetActive(true);
			var position = transform.position;
			buff.Update(ref position);
			if (!isRecording)
			{
				// Only replayed positions are shifted, 3 units down by default, so the mirror sits
				// below where the entity was.
				position += MirrorOffset;
			}
            transform.position = position;
		}

		public void OnReplayHide()
		{
			gameObject.SetActive(false);
		}
	}
}
