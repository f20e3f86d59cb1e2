/*
 * Binary serializers for Copper over Lidgren NetBuffers; each type has a Write, a Read that
 * consumes fields in the same order, and a GetSize. Vectors are written as raw floats and colors
 * are packed into one uint. Inventory and loot types use strings, with an empty string standing
 * for null or none. InstantLoot prefixes its string arrays with counts that are checked against
 * the bytes left. The buffer carries no field tags, so reader and writer must stay in step field
 * by field.
 */
using Copper;
using Lidgren.Network;
using UnityEngine;
using TDYR;

public class Vector3Serializer : ICopperSerializer<Vector3>
{
    public void Write(NetBuffer buf, ref Vector3 vec)
    {
        buf.Write(vec.x);
        buf.Write(vec.y);
        buf.Write(vec.z);
    }

    public void Read(NetBuffer buf, out Vector3 vec)
    {
        float x = buf.ReadFloat();
        float y = buf.ReadFloat();
        float z = buf.ReadFloat();
        vec = new Vector3(x, y, z);
    }

    public int GetSize(ref Vector3 vec)
    {
        // Three 4-byte floats make 12 bytes.
        return 12;
    }
}

public class Vector2Serializer : ICopperSerializer<Vector2>
{
    public void Write(NetBuffer buf, ref Vector2 vec)
    {
        buf.Write(vec.x);
        buf.Write(vec.y);
    }

    public void Read(NetBuffer buf, out Vector2 vec)
    {
        float x = buf.ReadFloat();
        float y = buf.ReadFloat();
        vec = new Vector2(x, y);
    }

    public int GetSize(ref Vector2 vec)
    {
        return 8;
    }
}

public class ColorSerializer : ICopperSerializer<Color>
{
    public void Write(NetBuffer buf, ref Color color)
    {
        // Converting to Color32 cuts each channel to one byte, so a Color read back is only 8-bit
        // accurate. Channels pack with R in the high byte down to A in the low byte, so
        // (255,128,0,255) becomes 0xFF8000FF.
        var c32 = (Color32)color;
        var v = ((uint)c32.r << 24) | ((uint)c32.g << 16) | ((uint)c32.b << 8) | ((uint)c32.a);
        buf.Write(v);
    }

    public void Read(NetBuffer buf, out Color color)
    {
        var v = buf.ReadUInt32();
        // Casting each shifted value to byte keeps its low 8 bits, which undoes the packing.
        var c32 = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        color = c32;
    }

    public int GetSize(ref Color color)
    {
        return 4;
    }
}

public class Color32Serializer : ICopperSerializer<Color32>
{
    public void Write(NetBuffer buf, ref Color32 c32)
    {
        var v = ((uint)c32.r << 24) | ((uint)c32.g << 16) | ((uint)c32.b << 8) | ((uint)c32.a);
        buf.Write(v);
    }

    public void Read(NetBuffer buf, out Color32 c32)
    {
        var v = buf.ReadUInt32();
        c32 = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    public int GetSize(ref Color32 color)
    {
        return 4;
    }
}

public class InventoryItemSerializer : ICopperSerializer<InventoryItem>
{
	public void Write(NetBuffer buf, ref InventoryItem item)
	{
		// A null item or empty defId is sent as a single empty string. Read sees it and returns
		// null without reading further.
		if (item == null || string.IsNullOrEmpty(item.defId))
		{
			buf.Write(string.Empty);
			return;
		}
		
		// Fields follow in the order Read expects: defId, id string, variable-length uses, then
		// the soulbound flag.
		buf.Write(item.defId);
		buf.Write(item.id.ToString());
		buf.WriteVariableInt32(item.uses);
		buf.Write(item.soulboundInstance);
	}

	public void Read(NetBuffer buf, out InventoryItem invItem)
	{
		invItem = null;
		var defId = buf.ReadString();
		if (string.IsNullOrEmpty(defId))
		{
			return;
		}
		var guid = buf.ReadString();
		var uses = buf.ReadVariableInt32();
		var soulbound = buf.ReadBoolean();

		invItem = new InventoryItem(defId, InventoryId.Create(guid), uses);
		invItem.soulboundInstance = soulbound;
	}

	public int GetSize(ref InventoryItem item)
	{
		if (item == null)
		{
			return 4;
		}
		return item.defId.GetCopperSerializedSize() + item.id.ToString().GetCopperSerializedSize() + 1 + 1 + 4;
	}
}

public class InstantLootSerializer : ICopperSerializer<InstantLoot>
{
    public void Write(NetBuffer buf, ref InstantLoot instant)
    {
        buf.Write(instant.planeXp);
        buf.Write(instant.pilotXp);
		buf.Write(instant.currency_id);
        buf.Write(instant.currency_amount);
		// A null array is written as count 0, so Read returns an empty array rather than null.
		if (instant.unlocks != null)
		{
			buf.Write(instant.unlocks.Length);
			for (int i = 0; i < instant.unlocks.Length; ++i)
			{
				buf.Write(instant.unlocks[i]);
			}
		}
		else
		{
			buf.Write(0);
		}

		if (instant.quests != null)
		{
			buf.Write(instant.quests.Length);
			for (int i = 0; i < instant.quests.Length; ++i)
			{
				buf.Write(instant.quests[i]);
			}
		}
		else
		{
			buf.Write(0);
		}

		buf.Write(instant.popupSetpiece);
		buf.Write(instant.conversation);
		buf.Write(instant.buff);
  }

    public void Read(NetBuffer buf, out InstantLoot instant)
    {
		instant = new InstantLoot();
		instant.planeXp = buf.ReadInt32();
        instant.pilotXp = buf.ReadInt32();
        instant.currency_id = buf.ReadStringWithNullEmpty();
		instant.currency_amount = buf.ReadInt32();

		var unlockCount = ReadCount(buf);
		instant.unlocks = new string[unlockCount];
		for (int i = 0; i < unlockCount; ++i)
		{
			instant.unlocks[i] = buf.ReadString();
		}

		var questCount = ReadCount(buf);
		instant.quests = new string[questCount];
		for (int i = 0; i < questCount; ++i)
		{
			instant.quests[i] = buf.ReadString();
		}
		instant.popupSetpiece = buf.ReadStringWithNullEmpty();
		instant.conversation = buf.ReadStringWithNullEmpty();
		instant.buff = buf.ReadStringWithNullEmpty();
    }

	// Each string takes at least one byte, so a count can never exceed the bytes left in the buffer.
	private static int ReadCount(NetBuffer buf)
	{
		// For example, if 80 bits remain, 10 bytes are left, so a count of 11 or any negative
		// count throws NetException before an array is allocated.
		var count = buf.ReadInt32();
		long remainingBytes = (buf.LengthBits - buf.Position) / 8;
		if (count < 0 || count > remainingBytes)
		{
			throw new NetException("Invalid element count " + count);
		}
		return count;
	}

    public int GetSize(ref InstantLoot instant)
    {
        return 4 + 4 + 4
			+ 4 * (instant.unlocks == null ? 0 : instant.unlocks.Length)
			+ 4 + 4 * (instant.quests == null ? 0 : instant.quests.Length)
			+ (instant.popupSetpiece == null ? 4 : instant.popupSetpiece.GetCopperSerializedSize())
			+ (instant.conversation == null ? 4 : instant.conversation.GetCopperSerializedSize())
			+ (instant.buff == null ? 4 : instant.buff.GetCopperSerializedSize());
    }
}

public class InventoryIdSerializer : ICopperSerializer<InventoryId>
{
	public void Write(NetBuffer buf, ref InventoryId id)
	{
		// InventoryId.None is sent as an empty string, and Read maps an empty string back to None.
		if (id == InventoryId.None)
		{
			buf.Write(string.Empty);
			return;
		}
		buf.Write(id.ToString());
	}

	public void Read(NetBuffer buf, out InventoryId id)
	{
		var guid = buf.ReadString();
		if (string.IsNullOrEmpty(guid))
		{
			id = InventoryId.None;
			return;
		}
		id = InventoryId.Create(guid);
	}

	public int GetSize(ref InventoryId id)
	{
		return 1 + id.Length;
	}
}

public static class StandartSerializer
{
	/// <summary>
	/// A single shared instance for callers that need this serializer.
	/// </summary>
	public static readonly DictionaryStringIntSerializer DictionaryStringInt = new DictionaryStringIntSerializer();
}// StandartSerializer

public class SpawningTerritoryDataSerializer : ICopperSerializer<SpawningTerritoryData>
{
    public void Write(NetBuffer buf, ref SpawningTerritoryData st)
    {
        // Writes radius, center x, center y and config index: four 4-byte values, matching the
        // fixed size of 16.
        buf.Write(st.radius);
        buf.Write(st.center.x);
        buf.Write(st.center.y);
        buf.Write(st.territoryConfigIndex);
    }

    public void Read(NetBuffer buf, out SpawningTerritoryData st)
    {
        st = new SpawningTerritoryData();
        st.radius = buf.ReadFloat();
        st.center.x = buf.ReadFloat();
        st.center.y = buf.ReadFloat();
        st.territoryConfigIndex = buf.ReadInt32();
    }

    public int GetSize(ref SpawningTerritoryData st)
    {
        return 16;
    }
}
