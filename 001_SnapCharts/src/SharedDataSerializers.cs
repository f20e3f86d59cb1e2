/*
 * Serializes three dictionary shapes to a NetBuffer, each as an entry count followed by key and
 * value pairs. Read follows Write's order, and GetSize estimates the bytes. Only the string-to-int
 * serializer tells null apart from empty, by writing a count of -1; the other two expect a
 * non-null dictionary. Dictionary.Add throws on read if a key repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Copper;
using Lidgren.Network;
using Allera;

public class DictionaryIntListStringSerializer : ICopperSerializer<Dictionary<int, List<string>>>
	{
		

		public DictionaryIntListStringSerializer(){
		}

		/// <summary>
		/// The dictionary count and each key use variable-length ints, but each list count is a
		/// fixed Int32. Read must use the same widths in the same places, or every later field
		/// shifts.
		/// </summary>
		public void Write( NetBuffer buf, ref Dictionary<int, List<string>> dict )
		{
			
			buf.WriteVariableInt32(dict.Count);
			
			foreach(var kvp in dict)
			{
							buf.WriteVariableInt32( kvp.Key );

				{
							
				// Each list must be non-null; its count is written before its strings.
				List<string> storedCargoBefore = kvp.Value;
				buf.Write(storedCargoBefore.Count);
				foreach(var sc in storedCargoBefore)
				{
					
					buf.Write(sc);

				}
				}
			}
		}

		public void Read( NetBuffer buf, out Dictionary<int, List<string>> st )
		{
			st = new Dictionary<int, List<string>>();
			int dictCount = buf.ReadVariableInt32();
			for(int i=0;i<dictCount;++i)
			{
				int key = buf.ReadVariableInt32();

				int listCount = buf.ReadInt32();
				// Each string is treated as at least one byte, so a list count above the bytes
				// left is rejected: with 40 bits left, at most 5 strings pass.
				if (listCount < 0 || listCount > (buf.LengthBits - buf.Position) / 8)
					throw new NetException("Invalid list count: " + listCount);

				List<string> value = new List<string>( listCount );
				for(int j = 0; j < listCount; ++j)
				{
				string stringValue = buf.ReadString();
								value.Add( stringValue);
				}
				
				st.Add( key, value );
			}
		}

		public int GetSize( ref Dictionary<int, List<string>> dict )
		{

			int size = 0;
			size += 3; // count
			foreach(var kvp in dict)
			{
				size += 3; // key
				
				{
				size += 3; // listCount
				List<string> storedCargoBefore = kvp.Value;
				int l = storedCargoBefore.Count;
				for(int j = 0; j < l; ++j)
				{
					
					size += storedCargoBefore[ j ].GetCopperSerializedSize();

				}
				}
			}

			return size;
		}
	}

	///////////////////////////////////////////////////////////////////////

// 			null values are written as "len = -1"

public class DictionaryStringIntSerializer : ICopperSerializer<Dictionary<string, int>>
	{
		

		public DictionaryStringIntSerializer(){
		}

		public void Write( NetBuffer buf, ref Dictionary<string,int> dict )
		{
			// -1 marks a null dictionary. Read maps any negative count to null, while 0 still
			// means an empty dictionary.
			if (dict == null) {
				buf.Write (-1);
			} else {
				buf.Write( dict.Count );
				
				foreach(var kvp in dict)
				{
					buf.Write( kvp.Key );
					buf.Write( kvp.Value );
				}
			}
		}

		public void Read( NetBuffer buf, out Dictionary<string,int> st )
		{
			int dictCount = buf.ReadInt32();
			if (dictCount < 0) {  // dict is null
				st = null;
			} else {
				st = new Dictionary<string, int> ();			
				for(int i=0;i<dictCount;++i)
				{
					string key = buf.ReadString();
					int value = buf.ReadInt32();
					st.Add( key, value );
				}
			}
		}

		public int GetSize( ref Dictionary<string, int> st )
		{

			int size = 0;
			// The 4-byte count is included even for null, to match the -1 that Write puts out.
			size += 4; // count
			if (st != null) {
				foreach(var kvp in st)
				{
					size += kvp.Key.GetCopperSerializedSize();
					size += 4; 
				}
			}

			return size;
		}
	}


public class DictionaryStringBoolSerializer : ICopperSerializer<Dictionary<string, bool>>
	{
		

		public DictionaryStringBoolSerializer(){
		}

		public void Write( NetBuffer buf, ref Dictionary<string,bool> dict )
		{
			
			buf.Write( dict.Count );
			
			foreach(var kvp in dict)
			{
				buf.Write( kvp.Key );
				buf.Write( kvp.Value );
			}
		}

		public void Read( NetBuffer buf, out Dictionary<string,bool> st )
		{
			st = new Dictionary<string, bool>();
			int dictCount = buf.ReadInt32();
			for(int i=0;i<dictCount;++i)
			{
				string key = buf.ReadString();
				bool value = buf.ReadBoolean();
				st.Add( key, value );
			}
		}

		public int GetSize( ref Dictionary<string, bool> st )
		{

			int size = 0;
			size += 4; // count
			foreach(var kvp in st)
			{
				size += kvp.Key.GetCopperSerializedSize();
				size += 1;
			}

			return size;
		}
	}
