/*
 * Serializes store currency packages, shelf items and whole shelves to a NetBuffer, and each Read
 * takes fields in exactly the order its Write produced them. A shelf writes its ids, filler state
 * and timestamp, then an Int32 item count, then each item through a shelf-item serializer kept in
 * a field. GetSize adds up the same parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Copper;
using Lidgren.Network;

	//////////////////////////////////////////////////////////

	public class StoreCurrencyPackageSerializer : ICopperSerializer<global::StoreCurrencyPackage>
	{
		public StoreCurrencyPackageSerializer(){
		}

		/// <summary>
		/// The two bare 4s are currency_val and money, four bytes each.
		/// </summary>
		public int GetSize( ref global::StoreCurrencyPackage obj )
		{
			return obj.id.GetCopperSerializedSize () 
								+ 4
								+ obj.currency_id.GetCopperSerializedSize()
									+ obj.extra_text.GetCopperSerializedSize()
											+ 4;
		}

		

		public void Read (NetBuffer buf, out StoreCurrencyPackage obj)
		{
			obj = new StoreCurrencyPackage ();

			obj.id = buf.ReadStringWithNullEmpty();
			obj.currency_val = buf.ReadInt32();
			obj.currency_id = buf.ReadStringWithNullEmpty();
			obj.extra_text = buf.ReadStringWithNullEmpty();
			obj.money = buf.ReadFloat();
		}

		public void Write (NetBuffer buf, ref StoreCurrencyPackage obj)
		{
			
			buf.Write(obj.id);
			buf.Write(obj.currency_val);
			buf.Write(obj.currency_id);
			buf.Write(obj.extra_text);
			buf.Write(obj.money);
		}
	}

	////////////////////////////////////////////////////////////

	public class StoreShelveItemSerializer : ICopperSerializer<StoreShelveItem>
	{
		public StoreShelveItemSerializer(){
		}

		public int GetSize( ref StoreShelveItem obj )
		{
			// 17 is four Int32 fields at 4 bytes each, 16, plus 1 for has_limited_amount; only
			// product varies in size.
			return 17 + obj.product.GetCopperSerializedSize();
		}

		public void Read (NetBuffer buf, out StoreShelveItem obj)
		{
			obj = new StoreShelveItem ();
			obj.amount = buf.ReadInt32();
			obj.expires_timestamp = buf.ReadInt32();
			obj.sort_order = buf.ReadInt32();
			obj.has_limited_amount = buf.ReadBoolean();
			obj.product = buf.ReadString();
			obj.discount = buf.ReadInt32();
		}

		public void Write (NetBuffer buf, ref StoreShelveItem obj)
		{
			buf.Write(obj.amount);
			buf.Write(obj.expires_timestamp);
			buf.Write(obj.sort_order);
			buf.Write(obj.has_limited_amount);
			buf.Write(obj.product);
			buf.Write(obj.discount);	
		}
	}

	/////////////////////////////////////////////////////////////

	public class StoreShelveSerializer : ICopperSerializer<StoreShelve>
	{
		/// <summary>
		/// One shelf-item serializer is reused for every item on every shelf; it keeps no state
		/// between calls.
		/// </summary>
		private StoreShelveItemSerializer storeShelveItemSerializer = new StoreShelveItemSerializer();
		

		public StoreShelveSerializer(){
		}
		

		public void Write ( NetBuffer buf, ref StoreShelve s)
		{
			buf.Write (s.store_id);
			buf.Write (s.section_id);
			buf.Write (s.active_filler);
			buf.Write (s.filler_end_timestamp);
			// A null items list is written as count zero, so it reads back as an empty list, never
			// as null.
			if (s.items != null) {
				buf.Write (s.items.Count);
				for (int k = 0; k < s.items.Count; ++k) {
					var tempStoreItem = s.items [k];
					storeShelveItemSerializer.Write (buf, ref tempStoreItem);

				}
			} else {
				buf.Write (0);
			}

		}

		public void Read(NetBuffer buf, out StoreShelve s){
			s = new StoreShelve ();
			s.store_id = buf.ReadString ();
			s.section_id = buf.ReadString ();
			s.active_filler = buf.ReadString ();
			s.filler_end_timestamp = buf.ReadInt32 ();
			// The item count is used as read; a zero or negative count leaves items empty.
			var StoreItemsCount = buf.ReadInt32 ();
				s.items = new List<StoreShelveItem> ();
				for (int j = 0; j < StoreItemsCount; ++j) {
					StoreShelveItem tempStItem = null;
					storeShelveItemSerializer.Read (buf, out tempStItem);
					s.items.Add (tempStItem);
				}
			
		} 

		public int GetSize( ref StoreShelve s )
		{
			int size = 0;
			size += s.store_id.GetCopperSerializedSize ();
			size += s.section_id.GetCopperSerializedSize ();
			size += s.active_filler.GetCopperSerializedSize ();
			size += 4; // s.filler_end_timestamp
			size += 4; // s.items.Count, 0 when there are none
				if (s.items  != null) {
					foreach (var t in s.items) {
						var ls = t;
						size += storeShelveItemSerializer.GetSize (ref ls);		
					}
				}
			return size;
		}
	}

	/////////////////////////////////////////////////////////////
