/*
 * Serializes replay values into a growing MemoryStream in call order, with no type tags or field
 * names, so a reader must read the same types in the same order. Numbers use BitConverter in the
 * machine's byte order, strings carry an int byte-length prefix, and vectors are written as
 * consecutive floats.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Replays
{
    internal class RecordBuffer : IReplayBuffer
    {
        private readonly MemoryStream data;
        private readonly float timestamp;
        private readonly List<IReplayable> replayables;

        public RecordBuffer(int byteCapacity, float timestamp, IList<IReplayable> replayables)
        {
            this.timestamp = timestamp;

			data = new MemoryStream(byteCapacity);
            // Copies the list so later changes to the caller's list are not seen here.
            this.replayables = new List<IReplayable>(replayables);
        }

        public float Timestamp => timestamp;

        public MemoryStream Data => data;

        public IList<IReplayable> Replayables => replayables;

		public void Update(ref CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat val) => WriteFloat(val);

        public void Update(ref float val) => WriteFloat(val);

		public void Update(ref int val)
		{
			var bytes = System.BitConverter.GetBytes(val);
			data.Write(bytes, 0, bytes.Length);
		}
		public void Update(ref uint val)
		{
			var bytes = System.BitConverter.GetBytes(val);
			data.Write(bytes, 0, bytes.Length);
		}
        /// <summary>
        /// Booleans take one byte, 1 or 0.
        /// </summary>
        public void Update(ref bool val) => data.WriteByte((byte)(val ? 1 : 0));

		/// <summary>
		/// The prefix is the UTF-8 byte count, not the character count, written as a 4-byte int
		/// before the bytes.
		/// </summary>
		public void Update(ref string val)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(val);
			var len = bytes.Length;
			this.Update(ref len);
			data.Write(bytes, 0, bytes.Length);
		}

		public void Update(ref UnityEngine.Vector3 val)
		{
			this.WriteFloat(val.x);
			this.WriteFloat(val.y);
			this.WriteFloat(val.z);
		}

		public void Update(ref UnityEngine.Vector2 val)
		{
			this.WriteFloat(val.x);
			this.WriteFloat(val.y);
		}

		public void UpdatePosition(UnityEngine.Transform t)
		{
			var pos = t.position;
			this.Update(ref pos);
		}

		/// <summary>
		/// Rotation is stored as three Euler angles in degrees, as Unity reports them, not as a
		/// quaternion.
		/// </summary>
		public void UpdateRotation(UnityEngine.Transform t)
		{
			var euler = t.rotation.eulerAngles;
			this.Update(ref euler);
		}

		public void UpdateLocalScale(UnityEngine.Transform t)
		{
			var scale = t.localScale;
			this.Update(ref scale);
		}

		private void WriteFloat(float f)
		{
			var bytes = System.BitConverter.GetBytes(f);
			data.Write(bytes, 0, bytes.Length);
		}
    }
}
