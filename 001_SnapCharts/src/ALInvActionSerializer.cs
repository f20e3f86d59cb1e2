/*
 * Writes, reads and sizes an inventory action on a NetBuffer, and all three methods must walk the
 * same field order, so a field added to Write also needs its step in Read and GetSize. Every
 * action carries its type byte, first character id, item, position and client time. Swap adds a
 * second item, position and character id, and Consume adds one boolean.
 */
using UnityEngine;
using Lidgren.Network;
using Copper;

public class ALInvActionSerializer : ICopperSerializer<ALInvAction>
{
	
	readonly InventoryItemSerializer invItemS = new InventoryItemSerializer();
	readonly InventoryPositionSerializer invPosS = new InventoryPositionSerializer();
	
	public ALInvActionSerializer()
	{
		
	}
	public void Write( NetBuffer buf, ref ALInvAction ali )
	{
		// The type goes first as one byte, because Read needs it before it can tell which optional
		// blocks follow.
		buf.Write( (byte)ali.InvAction );
		buf.Write( ali.InvACharID );
		invItemS.Write( buf, ref ali.ItemA );
		invPosS.Write( buf, ref ali.InvPosA );
		buf.Write( ali.clientTime );
		if (ali.InvAction == ALInvAction.InvActionEnum.Swap)
		{
			invItemS.Write( buf, ref ali.ItemB );
			invPosS.Write( buf, ref ali.InvPosB );
			// The second character id comes after the second item and position, unlike the first
			// id, and Read keeps the same order.
			buf.Write( ali.InvBCharID );
		}

		// Consume adds a boolean, which GetSize counts for Consume actions.
		if (ali.InvAction == ALInvAction.InvActionEnum.Consume)
		{
			buf.Write( ali.deleteAfterUse );
		}
	}
	
	public void Read( NetBuffer buf, out ALInvAction ali )
	{
		ali = new ALInvAction();
		ali.InvAction = (ALInvAction.InvActionEnum)buf.ReadByte();
		ali.InvACharID = buf.ReadString();
		invItemS.Read( buf, out ali.ItemA );
		invPosS.Read( buf, out ali.InvPosA );

		ali.clientTime = buf.ReadFloat();

		if (ali.InvAction == ALInvAction.InvActionEnum.Swap)
		{
			invItemS.Read( buf, out ali.ItemB );
			invPosS.Read( buf, out ali.InvPosB );
			ali.InvBCharID = buf.ReadString();
		}

		if (ali.InvAction == ALInvAction.InvActionEnum.Consume)
		{
			ali.deleteAfterUse = buf.ReadBoolean();
		}
	}
	public int GetSize( ref ALInvAction ali )
	{
		// object and individual fields
		int size = sizeof(byte) + ali.InvACharID.GetCopperSerializedSize() + invItemS.GetSize( ref ali.ItemA ) + invPosS.GetSize( ref ali.InvPosA ) + sizeof(float);

		if (ali.InvAction == ALInvAction.InvActionEnum.Swap)
		{
			size += invItemS.GetSize( ref ali.ItemB ) + invPosS.GetSize( ref ali.InvPosB ) + ali.InvBCharID.GetCopperSerializedSize();
		}

		if (ali.InvAction == ALInvAction.InvActionEnum.Consume)
		{
			size += sizeof(bool);
		}
		
		return size;
	}
	
}
