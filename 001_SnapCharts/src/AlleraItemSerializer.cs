/*
 * Writes an Allera.Item to a NetBuffer as its item id, then a variable-length tag count, then each
 * tag, and Read takes them back in that same order, so the two must change together. A null tag
 * array is written as count zero and reads back as null, not as an empty array. The extension
 * method reports whether an item carries any of six fixed tags.
 */
using System;
using System.Linq;
using Copper;
using Lidgren.Network;
using Allera;

public class AlleraItemSerializer : ICopperSerializer<Allera.Item>
{
	public AlleraItemSerializer()
	{

	}

	public int GetSize(ref Allera.Item obj)
	{
		int tagCount = obj.Tags == null ? 0 : obj.Tags.Length;
		int size = obj.ItemId.GetCopperSerializedSize() + 4;
		for (int i = 0; i < tagCount; ++i)
			size += obj.Tags[i].GetCopperSerializedSize();
		return size;
	}

	public void Read(NetBuffer buf, out Allera.Item obj)
	{
		obj = new Allera.Item();
		obj.ItemId = buf.ReadStringWithNullEmpty();
		int count = buf.ReadVariableInt32();
		if (count > 0)
		{
			// The check treats each tag as at least one byte: with 80 bits left, counts up to 10
			// pass and 11 throws.
			if (count > (buf.LengthBits - buf.Position) / 8)
				throw new NetException("Invalid tag count: " + count);
			obj.Tags = new string[count];
			for (int i = 0; i < count; ++i)
				obj.Tags[i] = buf.ReadStringWithNullEmpty();
		}
	}

	public void Write(NetBuffer buf, ref Allera.Item obj)
	{
		buf.Write(obj.ItemId);
		if (obj.Tags != null)
		{
			buf.WriteVariableInt32(obj.Tags.Length);
			foreach (var tag in obj.Tags)
				buf.Write(tag);
		}
		else
			buf.WriteVariableInt32(0);
	}
}

public static class AlleraItemExtensions
{
	public static bool IsOnlyOnServer(this Allera.Item item)
	{
		return item != null
		       && item.Tags != null
		       && (item.Tags.Contains("shared_cargo") || item.Tags.Contains("admin") || item.Tags.Contains("cheater")
		           || item.Tags.Contains("allaccess") || item.Tags.Contains("friend") || item.Tags.Contains("vip"));
	}
}
