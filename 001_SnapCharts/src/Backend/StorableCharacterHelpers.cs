using System;
using System.Collections.Generic;
using Copper;
using Lidgren.Network;

namespace Backend {

	/// <summary>
	/// Keeps a value that has a network serializer (an inventory, the quest lists) in a character
	/// record's text data: the serializer's bytes, as base64.
	/// </summary>
	public static class StorableCharacterHelpers {

		public static void SetSerialized<T>(this Dictionary<string, string> data, string key, ICopperSerializer<T> serializer, T value) {
			var buf = new NetBuffer();
			serializer.Write(buf, ref value);
			// Whole bytes: the last one is padded with zero bits.
			buf.LengthBytes = buf.LengthBytes;
			buf.Position = 0;
			data[key] = Convert.ToBase64String(buf.ReadBytes(buf.LengthBytes));
		}

		/// <summary>
		/// A key the record does not hold gives the fallback.
		/// </summary>
		public static T GetSerialized<T>(this Dictionary<string, string> data, string key, ICopperSerializer<T> serializer, T fallback) {
			string text;
			if (!data.TryGetValue(key, out text) || text == null) {
				return fallback;
			}
			var buf = new NetBuffer();
			buf.Write(Convert.FromBase64String(text));
			buf.Position = 0;
			T value;
			serializer.Read(buf, out value);
			return value;
		}
	}
}
