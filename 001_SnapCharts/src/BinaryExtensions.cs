/*
 * Writes a presence flag before an optional string, so ReadNullOK returns null when the flag is
 * false.
 */
using System.IO;

public static class BinaryExtensions {

	public static void WriteNullOK(this BinaryWriter bw, string s) {
		bw.Write(s != null);
		if(s != null) {
			bw.Write(s);
		}
	}

	public static string ReadNullOK(this BinaryReader br) {
		var present = br.ReadBoolean();
		if(present) {
			return br.ReadString();
		} else {
			return null;
		}
	}
}
