/*
 * Serializes lists of entity spawns, kills, updates, instant loot, quest rewards and store
 * currency packages to and from a Lidgren NetBuffer. Each list class hands its elements to one
 * shared static element serializer. Every list goes on the wire as a variable-length count holding
 * the list length plus one, with 0 kept for null, followed by the elements back to back. Read must
 * consume exactly what Write produced, in the same order, or every later field in the message is
 * misread. GetSize estimates the size of the same encoding without touching a buffer.
 */
using System;
using System.Collections.Generic;
using Copper;
using Lidgren.Network;

public partial class GeneratedDispatcher : CopperDispatcher {
	
	/// <summary>
	/// Writes an EntitySpawnStruct list; the kill, update, loot and quest reward classes below
	/// follow the same steps and differ only in element type.
	/// </summary>
	public class ListEntitySpawnStructCopperSerializer : ICopperSerializer<List<EntitySpawnStruct>> {
		public void Write(NetBuffer buf, ref List<EntitySpawnStruct> lst) {
			// Starting at 0 means a null list writes the single null marker and nothing else.
			UInt32 count = 0;
			if (lst == null) {
				buf.WriteVariableUInt32(count);
				return;
			}
			// Shifting by one keeps 0 free for null, so an empty list writes 1 and reads back as
			// an empty list, and three spawns write 4 followed by three elements.
			count = ((UInt32) (lst.Count + 1));
			buf.WriteVariableUInt32(count);
			// The loop runs count-1 times, which is exactly lst.Count; each element is copied to a
			// local because the element serializer takes it by ref.
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				var elVal = lst[(Int32) listidx];
				s_EntitySpawnStructSerial.Write(buf, ref elVal);
			}
		}
		
		public void Read(NetBuffer buf, out List<EntitySpawnStruct> lst) {
			UInt32 count = buf.ReadVariableUInt32();
			// A zero count is the null marker from Write, so null survives the round trip as null
			// rather than becoming an empty list.
			if (count == 0) {
				lst = null;
				return;
			}
			// The capacity comes from InitialListCapacity given the real element count, count-1,
			// not the raw wire value.
			lst = new List<EntitySpawnStruct>(InitialListCapacity(buf, count - 1));
			// Elements are read in the order Write emitted them, so list order is kept; a count of
			// 1 skips the loop and leaves an empty list.
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				EntitySpawnStruct elVal;
				s_EntitySpawnStructSerial.Read(buf, out elVal);
				lst.Add(elVal);
			}
		}
		
		public Int32 GetSize(ref List<EntitySpawnStruct> lst) {
			if (lst == null) {
				// Null is counted as the one byte its 0 marker takes.
				return 1;
			}
			Int32 size = 0;
			// The count prefix is counted as 4 bytes whatever its value, then each element adds
			// its own serializer's size.
			size += 4;
			for (int listidx = 0, len = lst.Count; listidx < len; listidx++) {
				var elVal = lst[listidx];
				size += s_EntitySpawnStructSerial.GetSize(ref elVal);
			}
			return size;
		}
		/// <summary>
		/// One element serializer is shared by every instance and call of this class.
		/// </summary>
		private static EntitySpawnStructSerializer s_EntitySpawnStructSerial = new EntitySpawnStructSerializer();
	}
	
	/// <summary>
	/// Same layout as the spawn list, for EntityKillStruct elements.
	/// </summary>
	public class ListEntityKillStructCopperSerializer : ICopperSerializer<List<EntityKillStruct>> {
		public void Write(NetBuffer buf, ref List<EntityKillStruct> lst) {
			UInt32 count = 0;
			if (lst == null) {
				buf.WriteVariableUInt32(count);
				return;
			}
			count = ((UInt32) (lst.Count + 1));
			buf.WriteVariableUInt32(count);
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				var elVal = lst[(Int32) listidx];
				s_EntityKillStructSerial.Write(buf, ref elVal);
			}
		}
		
		public void Read(NetBuffer buf, out List<EntityKillStruct> lst) {
			UInt32 count = buf.ReadVariableUInt32();
			if (count == 0) {
				lst = null;
				return;
			}
			lst = new List<EntityKillStruct>(InitialListCapacity(buf, count - 1));
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				EntityKillStruct elVal;
				s_EntityKillStructSerial.Read(buf, out elVal);
				lst.Add(elVal);
			}
		}
		
		public Int32 GetSize(ref List<EntityKillStruct> lst) {
			if (lst == null) {
				return 1;
			}
			Int32 size = 0;
			size += 4;
			for (int listidx = 0, len = lst.Count; listidx < len; listidx++) {
				var elVal = lst[listidx];
				size += s_EntityKillStructSerial.GetSize(ref elVal);
			}
			return size;
		}
		private static EntityKillStructSerializer s_EntityKillStructSerial = new EntityKillStructSerializer();
	}
	
	/// <summary>
	/// Same layout, for EntityUpdateStruct elements.
	/// </summary>
	public class ListEntityUpdateStructCopperSerializer : ICopperSerializer<List<EntityUpdateStruct>> {
		public void Write(NetBuffer buf, ref List<EntityUpdateStruct> lst) {
			UInt32 count = 0;
			if (lst == null) {
				buf.WriteVariableUInt32(count);
				return;
			}
			count = ((UInt32) (lst.Count + 1));
			buf.WriteVariableUInt32(count);
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				var elVal = lst[(Int32) listidx];
				s_EntityUpdateStructSerial.Write(buf, ref elVal);
			}
		}
		
		public void Read(NetBuffer buf, out List<EntityUpdateStruct> lst) {
			UInt32 count = buf.ReadVariableUInt32();
			if (count == 0) {
				lst = null;
				return;
			}
			lst = new List<EntityUpdateStruct>(InitialListCapacity(buf, count - 1));
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				EntityUpdateStruct elVal;
				s_EntityUpdateStructSerial.Read(buf, out elVal);
				lst.Add(elVal);
			}
		}
		
		public Int32 GetSize(ref List<EntityUpdateStruct> lst) {
			if (lst == null) {
				return 1;
			}
			Int32 size = 0;
			size += 4;
			for (int listidx = 0, len = lst.Count; listidx < len; listidx++) {
				var elVal = lst[listidx];
				size += s_EntityUpdateStructSerial.GetSize(ref elVal);
			}
			return size;
		}
		private static EntityUpdateStructSerializer s_EntityUpdateStructSerial = new EntityUpdateStructSerializer();
	}
	
	/// <summary>
	/// Same layout, for InstantLoot elements.
	/// </summary>
	public class ListInstantLootCopperSerializer : ICopperSerializer<List<InstantLoot>> {
		public void Write(NetBuffer buf, ref List<InstantLoot> lst) {
			UInt32 count = 0;
			if (lst == null) {
				buf.WriteVariableUInt32(count);
				return;
			}
			count = ((UInt32) (lst.Count + 1));
			buf.WriteVariableUInt32(count);
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				var elVal = lst[(Int32) listidx];
				s_InstantLootSerial.Write(buf, ref elVal);
			}
		}
		
		public void Read(NetBuffer buf, out List<InstantLoot> lst) {
			UInt32 count = buf.ReadVariableUInt32();
			if (count == 0) {
				lst = null;
				return;
			}
			lst = new List<InstantLoot>(InitialListCapacity(buf, count - 1));
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				InstantLoot elVal;
				s_InstantLootSerial.Read(buf, out elVal);
				lst.Add(elVal);
			}
		}
		
		public Int32 GetSize(ref List<InstantLoot> lst) {
			if (lst == null) {
				return 1;
			}
			Int32 size = 0;
			size += 4;
			for (int listidx = 0, len = lst.Count; listidx < len; listidx++) {
				var elVal = lst[listidx];
				size += s_InstantLootSerial.GetSize(ref elVal);
			}
			return size;
		}
		private static InstantLootSerializer s_InstantLootSerial = new InstantLootSerializer();
	}
	
	/// <summary>
	/// Same layout, for QuestRewardData elements.
	/// </summary>
	public class ListQuestRewardDataCopperSerializer : ICopperSerializer<List<QuestRewardData>> {
		public void Write(NetBuffer buf, ref List<QuestRewardData> lst) {
			UInt32 count = 0;
			if (lst == null) {
				buf.WriteVariableUInt32(count);
				return;
			}
			count = ((UInt32) (lst.Count + 1));
			buf.WriteVariableUInt32(count);
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				var elVal = lst[(Int32) listidx];
				s_QuestRewardDataSerial.Write(buf, ref elVal);
			}
		}
		
		public void Read(NetBuffer buf, out List<QuestRewardData> lst) {
			UInt32 count = buf.ReadVariableUInt32();
			if (count == 0) {
				lst = null;
				return;
			}
			lst = new List<QuestRewardData>(InitialListCapacity(buf, count - 1));
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				QuestRewardData elVal;
				s_QuestRewardDataSerial.Read(buf, out elVal);
				lst.Add(elVal);
			}
		}
		
		public Int32 GetSize(ref List<QuestRewardData> lst) {
			if (lst == null) {
				return 1;
			}
			Int32 size = 0;
			size += 4;
			for (int listidx = 0, len = lst.Count; listidx < len; listidx++) {
				var elVal = lst[listidx];
				size += s_QuestRewardDataSerial.GetSize(ref elVal);
			}
			return size;
		}
		private static QuestRewardDataSerializer s_QuestRewardDataSerial = new QuestRewardDataSerializer();
	}
	
	// The other half of the list serializer whose Write is in GeneratedDispatcher.PackSocialRpcsSerializers.cs.
	public partial class ListStoreCurrencyPackageCopperSerializer {
		/// <summary>
		/// Reads the count-plus-one layout, so it pairs only with a Write that emits the same
		/// encoding: 0 gives null, n gives n-1 packages.
		/// </summary>
		public void Read(NetBuffer buf, out List<StoreCurrencyPackage> lst) {
			UInt32 count = buf.ReadVariableUInt32();
			if (count == 0) {
				lst = null;
				return;
			}
			lst = new List<StoreCurrencyPackage>(InitialListCapacity(buf, count - 1));
			for (UInt32 listidx = 0; listidx < count-1; listidx++) {
				StoreCurrencyPackage elVal;
				s_StoreCurrencyPackageSerial.Read(buf, out elVal);
				lst.Add(elVal);
			}
		}
		
		/// <summary>
		/// Null sizes as 1 byte; otherwise 4 bytes for the count plus each package's own size.
		/// </summary>
		public Int32 GetSize(ref List<StoreCurrencyPackage> lst) {
			if (lst == null) {
				return 1;
			}
			Int32 size = 0;
			size += 4;
			for (int listidx = 0, len = lst.Count; listidx < len; listidx++) {
				var elVal = lst[listidx];
				size += s_StoreCurrencyPackageSerial.GetSize(ref elVal);
			}
			return size;
		}
		/// <summary>
		/// Shared element serializer used by Read and GetSize above.
		/// </summary>
		private static StoreCurrencyPackageSerializer s_StoreCurrencyPackageSerial = new StoreCurrencyPackageSerializer();
	}
}
