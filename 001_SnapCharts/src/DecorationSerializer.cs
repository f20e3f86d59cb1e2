/*
 * Serializes a Decoration as one presence byte followed only by the fields that are present. Bits
 * 0x1, 0x2 and 0x4 flag the three colors, 0x8 the livery, 0x10 the normal trail and 0x20 the super
 * trail. For example, a decoration with only color1 and a super trail writes mask 0x21, then the
 * color, then a 16-bit id. Read decodes the mask and fields in the same order as Write, so the two
 * must change together.
 */
using UnityEngine;
using Lidgren.Network;
using Copper;

public class DecorationSerializer : ICopperSerializer<Decoration>
{

    ColorSerializer colorSerializer = new ColorSerializer();

    public void Read (NetBuffer buf, out Decoration deco)
	{
		// Fields whose bit is clear keep the values a new Decoration has.
		deco = new Decoration();

		byte mask = buf.ReadByte ();
		var hasColor1 = (mask & 0x1) > 0;
		var hasColor2 = (mask & 0x2) > 0;
		var hasColor3 = (mask & 0x4) > 0;
		var hasLivery = (mask & 0x8) > 0;
		var hasNormalTrail = (mask & 0x10) > 0;
		var hasSuperTrail = (mask & 0x20) > 0;

		if (hasColor1) {
			Color unwrapped;
			colorSerializer.Read (buf, out unwrapped);
			deco.color1 = unwrapped;
		}
		if (hasColor2) {
			Color unwrapped;
			colorSerializer.Read (buf, out unwrapped);
			deco.color2 = unwrapped;
		}
		if (hasColor3) {
			Color unwrapped;
			colorSerializer.Read (buf, out unwrapped);
			deco.color3 = unwrapped;
		}
		if (hasLivery) {
            // An empty livery is never written, because Write clears the 0x8 bit for it, so Read
            // never gets one back.
            deco.livery = buf.ReadStringWithNullEmpty ();
		}
		if (hasNormalTrail) {
			deco.normalTrailId = buf.ReadInt16 ();
		}
		if (hasSuperTrail) {
			deco.superTrailId = buf.ReadInt16 ();
		}
	}

	public void Write (NetBuffer buf, ref Decoration deco)
	{
		// A null or empty livery sets no bit, so no livery data follows the mask.
		byte mask = (byte)(
			(deco.color1.HasValue ? 0x1 : 0x0) | 
			(deco.color2.HasValue ? 0x2 : 0x0) | 
			(deco.color3.HasValue ? 0x4 : 0x0) |
            (string.IsNullOrEmpty(deco.livery) ? 0x0 : 0x8) |
			(deco.normalTrailId.HasValue ? 0x10 : 0x0) |
			(deco.superTrailId.HasValue ? 0x20 : 0x0));

		buf.Write (mask);
        
        if (deco.color1.HasValue)
        {
            var color = deco.color1.Value;
            colorSerializer.Write(buf, ref color);
        }
        if (deco.color2.HasValue)
        {
            var color = deco.color2.Value;
            colorSerializer.Write(buf, ref color);
        }
        if (deco.color3.HasValue)
        {
            var color = deco.color3.Value;
            colorSerializer.Write(buf, ref color);
        }
		if (!string.IsNullOrEmpty(deco.livery)) {
			buf.Write (deco.livery);
		}
		if (deco.normalTrailId.HasValue) {
			buf.Write (deco.normalTrailId.Value);
		}
		if (deco.superTrailId.HasValue) {
			buf.Write (deco.superTrailId.Value);
		}
	}

	/// <summary>
	/// Writes whatever a freshly built Decoration serializes to.
	/// </summary>
	public void WriteEmpty (NetBuffer buf)
	{
		var deco = new Decoration ();
		Write (buf, ref deco);
	}

	/// <summary>
	/// Gives a fixed sum of three floats, the livery's serialized size and three shorts, whichever
	/// mask bits are set.
	/// </summary>
	public int GetSize (ref Decoration deco)
	{
		return 3 * (sizeof(float)) + 
			deco.livery.GetCopperSerializedSize () + 
			sizeof(short) + // normalTrail
			sizeof(short) + // superTrail
			sizeof(short);
		
	}

}
