/*
 * Serializes quest, speech, reward and legal-notice records to a Lidgren NetBuffer field by field,
 * and GetSize adds up the bytes for each field. Each Read takes the fields back in exactly the
 * order its Write puts them out. Every record type has an element serializer. Most also have a
 * dictionary serializer that writes an Int32 entry count, then each key followed by its value,
 * which goes through an element serializer the dictionary serializer keeps in a field. DateTime
 * values travel only as their Ticks, so they read back with DateTimeKind.Unspecified.
 */
using System;
using System.Collections.Generic;
using System.Linq; 
using Copper;
using Lidgren.Network;

	public class PlayerQuestDataSerializer : ICopperSerializer<PlayerQuestData>
	{
		

		public PlayerQuestDataSerializer()
		{
		}

		/// <summary>
		/// The field order here is the wire format: Read below takes the same seven header fields
		/// in this order, then the two counted lists.
		/// </summary>
		public void Write( NetBuffer buf, ref PlayerQuestData pqd )
		{
			buf.Write( pqd.configId );
			buf.Write( pqd.configHash );
			buf.Write( pqd.seed );
			buf.Write( pqd.startTime.Ticks);
			buf.Write( pqd.endTime.Ticks );
			buf.Write( pqd.completeAtGiver );
			buf.Write( pqd.playerStartTime.Ticks);
			
			// A null goalProgress is written as length zero, so Read returns an empty array rather
			// than null. triggeredEvents below follows the same rule and reads back as an empty
			// list.
			if( pqd.goalProgress != null )
			{
				buf.Write( pqd.goalProgress.Length );
				for( int i=0;i < pqd.goalProgress.Length;++i )
				{
					buf.Write( pqd.goalProgress[ i ] );
				}
			}
			else
			{
				buf.Write( 0 );
			}
			
			if( pqd.triggeredEvents != null)
			{
				buf.Write( pqd.triggeredEvents.Count );
				foreach( string eve in pqd.triggeredEvents )
				{
					buf.Write( eve );
				}
			}
			else
			{
				buf.Write( 0 );
			}
		}

		public void Read( NetBuffer buf, out PlayerQuestData pqd )
		{
			pqd = new PlayerQuestData();
			pqd.configId = buf.ReadString();
			pqd.configHash = buf.ReadInt32();
			pqd.seed = buf.ReadInt32();
			pqd.startTime = new DateTime( buf.ReadInt64() );
			pqd.endTime = new DateTime( buf.ReadInt64() );
			pqd.completeAtGiver = buf.ReadString(); ;
			pqd.playerStartTime = new DateTime( buf.ReadInt64() );
			
			int goalsCount = buf.ReadInt32();
			// Each float takes 32 bits, so the count must fit in the bits still unread: with 100
			// bits left, up to 3 goals pass and 4 throws.
			if( goalsCount < 0 || goalsCount > (buf.LengthBits - buf.Position) / 32 )
				throw new NetException( "Invalid goal count: " + goalsCount );
			pqd.goalProgress = new float[goalsCount];
			for( int i=0;i < goalsCount;++i )
			{
				pqd.goalProgress[ i ] = buf.ReadFloat();
			}
			
			// A negative events count skips the loop and leaves the list empty.
			int eventsCount = buf.ReadInt32();
			pqd.triggeredEvents = new List<string>();
			for( int i=0;i < eventsCount;++i )
			{
				pqd.triggeredEvents.Add( buf.ReadString() );
			}
		}

		/// <summary>
		/// The sum must match what Write puts out, field by field; for example, three goals add 4 +
		/// 4*3 = 16 bytes for the length and the values.
		/// </summary>
		public int GetSize( ref PlayerQuestData pqd )
		{
			  int size = pqd.configId.GetCopperSerializedSize() // configId
								+ 4 // configHash
								+ 4 // seed
								+ 8 // startTime
								+ 8 // endTime
								+ pqd.completeAtGiver.GetCopperSerializedSize()
								+ 8 // playerStartTime
								+ 4 + 4 * (pqd.goalProgress == null ? 0 : pqd.goalProgress.Length) // length + values
								+ 4; // triggeredEvents count
			if( pqd.triggeredEvents != null )
			{
				foreach( string eve in pqd.triggeredEvents )
				{
					size += eve.GetCopperSerializedSize();
				}
			}
			
			
			
			return size;
		}
	}
	
	
	/// <summary>
	/// Writes the entry count, then each key and its PlayerQuestData through the shared element
	/// serializer. Write and GetSize expect a non-null dictionary.
	/// </summary>
	public class PlayerQuestsSerializer : ICopperSerializer< Dictionary<string,PlayerQuestData> >
	{
		private PlayerQuestDataSerializer playerQuestDataSerializer = new PlayerQuestDataSerializer();

		public PlayerQuestsSerializer()
		{
		}

		public void Write( NetBuffer buf, ref Dictionary<string,PlayerQuestData> dict )
		{
			buf.Write( dict.Count );
			foreach( var kvp in dict )
			{
				
				buf.Write( kvp.Key );
				
				
					// kvp.Value is a property and cannot be passed by ref, so it is first copied
					// into a local. Every dictionary serializer below uses the same pattern.
					var tmp = kvp.Value;
					playerQuestDataSerializer.Write( buf, ref tmp );
				
				
			}
		}

		public void Read( NetBuffer buf, out Dictionary<string,PlayerQuestData> dict )
		{
			dict = new Dictionary<string, PlayerQuestData>();
			int dictCount = buf.ReadInt32();
			for( int i = 0; i < dictCount; ++i )
			{
				string key = buf.ReadString();

				PlayerQuestData value;
				playerQuestDataSerializer.Read( buf, out value );

				// Dictionary.Add throws on a duplicate key, so a stream that carries the same key
				// twice fails the whole read.
				dict.Add( key, value );
			}
		}

		public int GetSize( ref Dictionary<string,PlayerQuestData> dict )
		{
			int size = 4; // count
			foreach (var kvp in dict)
			{
					size += kvp.Key.GetCopperSerializedSize();
					{
							var tmp = kvp.Value;
							size += playerQuestDataSerializer.GetSize(ref tmp);
					}
			}

			return size;
		}
	}
	
	
	
	
	
	
	/// <summary>
	/// Writes only the last time, as Ticks, and the success flag.
	/// </summary>
	public class PrevQuestDataSerializer : ICopperSerializer<PlayerPreviousQuestData>
	{
		public PrevQuestDataSerializer(){
		}

		public void Write( NetBuffer buf, ref PlayerPreviousQuestData ppqd )
		{
			buf.Write( ppqd.lastTime.Ticks );
			buf.Write( ppqd.successful );
		}

		public void Read( NetBuffer buf, out PlayerPreviousQuestData ppqd )
		{
			ppqd = new PlayerPreviousQuestData();
			ppqd.lastTime = new DateTime( buf.ReadInt64() );
			ppqd.successful = buf.ReadBoolean();	
		}

		public int GetSize( ref PlayerPreviousQuestData ppqd )
		{
			return 8 + 4; // lasttime + successful
		}
	}
	
	/// <summary>
	/// Same count-then-pairs layout as PlayerQuestsSerializer, with each value handled by
	/// PrevQuestDataSerializer.
	/// </summary>
	public class PrevQuestsSerializer : ICopperSerializer< Dictionary<string,PlayerPreviousQuestData> >
	{
		private PrevQuestDataSerializer prevQuestDataSerializer = new PrevQuestDataSerializer();
		
		public PrevQuestsSerializer()
		{
		}

		public void Write( NetBuffer buf, ref Dictionary<string,PlayerPreviousQuestData> dict )
		{
			buf.Write( dict.Count );
			foreach( var kvp in dict )
			{
				buf.Write( kvp.Key );
				
					var tmp = kvp.Value;
					prevQuestDataSerializer.Write( buf, ref tmp );
				
			}
		}

		public void Read( NetBuffer buf, out Dictionary<string,PlayerPreviousQuestData> dict )
		{
			dict = new Dictionary<string, PlayerPreviousQuestData>();
			int dictCount = buf.ReadInt32();
			for( int i = 0; i < dictCount; ++i )
			{
				string key = buf.ReadString();

				PlayerPreviousQuestData value;
				prevQuestDataSerializer.Read( buf, out value );

				dict.Add( key, value );
			}
		}

		public int GetSize( ref Dictionary<string,PlayerPreviousQuestData> dict )
		{
			int size = 4;
			foreach (var kvp in dict)
			{
					size += kvp.Key.GetCopperSerializedSize();
					{
							var tmp = kvp.Value;
							size += prevQuestDataSerializer.GetSize(ref tmp);
					}
			}

			return size;
		}
	}
	
	
	/// <summary>
	/// A null record is written as just an empty configId. Read treats an empty or null configId as
	/// null and reads no further fields, so a non-null record needs a non-empty configId to
	/// round-trip.
	/// </summary>
	public class GiverQuestDataSerializer : ICopperSerializer<GiverQuestData>
	{
		public GiverQuestDataSerializer(){
		}

		public void Write( NetBuffer buf, ref GiverQuestData gqd )
		{
			if( gqd != null )
			{
				buf.Write( gqd.configId );
				buf.Write( gqd.configHash );
				buf.Write( gqd.seed );
				buf.Write( gqd.startTime.Ticks );
				buf.Write( gqd.endTime.Ticks );
			}
			else
			{
				// signals null if configId is empty
				buf.Write( String.Empty );
			}
		}

		public void Read( NetBuffer buf, out GiverQuestData gqd )
		{
			// configId is read first so that the empty-string marker can decide whether the other
			// four fields follow.
			string configId = buf.ReadString();
			if( !String.IsNullOrEmpty( configId ) )
			{
				gqd = new GiverQuestData();
				gqd.configId = configId;
				gqd.configHash = buf.ReadInt32();
				gqd.seed = buf.ReadInt32();
				gqd.startTime = new DateTime( buf.ReadInt64() );
				gqd.endTime = new DateTime( buf.ReadInt64() );
			}
			else
			{
				gqd = null;
			}
		}

		public int GetSize( ref GiverQuestData gqd )
		{
			if( gqd != null )
			{
				return gqd.configId.GetCopperSerializedSize() // configId
								+ 4 // configHash
								+ 4 // seed
								+ 8 // startTime
								+ 8; // endTime
			}
			else
			{
				return 4; // empty string
			}
		}
	}
	
	
	/// <summary>
	/// Unlike the quest dictionaries, a null dictionary is written as count zero and reads back as
	/// an empty dictionary. Null values are handled by the element serializer's empty-configId
	/// marker.
	/// </summary>
	public class GiverQuestsSerializer : ICopperSerializer< Dictionary<string,GiverQuestData> >
	{
		private GiverQuestDataSerializer GiverQuestDataSerializer = new GiverQuestDataSerializer();

		public GiverQuestsSerializer()
		{
		}

		public void Write( NetBuffer buf, ref Dictionary<string,GiverQuestData> dict )
		{
			if( dict != null )
			{
				buf.Write( dict.Count );
				foreach( var kvp in dict )
				{
					buf.Write( kvp.Key );
					
						var tmp = kvp.Value;
						GiverQuestDataSerializer.Write( buf, ref tmp );
					
				}
			}
			else
			{
				buf.Write( 0 );
			}
		}

		public void Read( NetBuffer buf, out Dictionary<string,GiverQuestData> dict )
		{
			dict = new Dictionary<string, GiverQuestData>();
			int dictCount = buf.ReadInt32();
			for( int i = 0; i < dictCount; ++i )
			{
				string key = buf.ReadString();

				GiverQuestData value;
				GiverQuestDataSerializer.Read( buf, out value );

				dict.Add( key, value );
			}
		}

		public int GetSize( ref Dictionary<string,GiverQuestData> dict )
		{
			if( dict != null )
			{
				int size = 4;
				foreach (var kvp in dict)
				{
						size += kvp.Key.GetCopperSerializedSize();
						{
								var tmp = kvp.Value;
								size += GiverQuestDataSerializer.GetSize(ref tmp);
						}
				}

				return size;
			}
			else
			{
				return 4;
			}
		}
	}
	
	
	
	
	
	
	/// <summary>
	/// format is written as a single byte, so AISpeechFormat values must lie between 0 and 255 to
	/// read back unchanged.
	/// </summary>
	public class BatchSpeechDataSerializer : ICopperSerializer<BatchSpeechData>
	{
		public BatchSpeechDataSerializer(){
		}

		public void Write( NetBuffer buf, ref BatchSpeechData bsd )
		{
			buf.Write( (byte)bsd.format );
			buf.Write( bsd.portrait );
			buf.Write( bsd.message );
			buf.Write( bsd.lifetime );
			buf.Write( bsd.delay );
			buf.Write( bsd.audio );
		}

		public void Read( NetBuffer buf, out BatchSpeechData bsd )
		{
			bsd = new BatchSpeechData();
			bsd.format = (AISpeechFormat)buf.ReadByte();
			bsd.portrait = buf.ReadString();
			bsd.message = buf.ReadString();
			bsd.lifetime = buf.ReadFloat();
			bsd.delay = buf.ReadFloat();
			bsd.audio = buf.ReadString();
		}

		public int GetSize( ref BatchSpeechData bsd )
		{
			return 1 // format
								+ bsd.portrait.GetCopperSerializedSize()
								+ bsd.message.GetCopperSerializedSize()
								+ 4 // lifetime
								+ 4 // delay
								+ bsd.audio.GetCopperSerializedSize();
		}
	}
	
	
	public class QuestRewardDataSerializer : ICopperSerializer<QuestRewardData>
	{
		public QuestRewardDataSerializer(){
		}

		public void Write( NetBuffer buf, ref QuestRewardData qrd )
		{
			buf.Write( (byte)qrd.type );
			buf.Write( qrd.id );
			buf.Write( qrd.data );
			if( qrd.slot != null )
			{
				 // Bit 128 marks that a slot is present and the low six bits (63) carry its value:
				 // slot 5 is written as 133, and 133 & 63 gives 5 back. Slot values above 63 are
				 // masked, so 70 would come back as 6. A null slot is the zero byte.
				 buf.Write((byte)(128 | ((byte)qrd.slot.Value & 63)));
			}
			else
			{
				 buf.Write((byte)0);
			}
			buf.Write(qrd.probWeight);
			buf.Write(qrd.probCategory);
		}

		public void Read( NetBuffer buf, out QuestRewardData qrd )
		{
			qrd = new QuestRewardData();
			qrd.type = (QuestRewardType)buf.ReadByte();
			qrd.id = buf.ReadString();
			qrd.data = buf.ReadInt32();
			var b = buf.ReadByte();
			if((b & 128) != 0)
			{
				qrd.slot = ((EquipmentSlot)(b & 63));
			}
			else
				qrd.slot = null;
			qrd.probWeight = buf.ReadFloat();
			qrd.probCategory = buf.ReadString();
		}

		/// <summary>
		/// The bare 4 is probWeight's float.
		/// </summary>
		public int GetSize( ref QuestRewardData qrd )
		{
			return 1 // type
								+ qrd.id.GetCopperSerializedSize() 
								+ 4 // data
								+ 1 // slot
												+ 4
													+ qrd.probCategory.GetCopperSerializedSize();
		}
	}
	
	
	
	/// <summary>
	/// Writes the acceptance time as Ticks, then the text hash, then the locale and build strings;
	/// Read takes them back in the same order.
	/// </summary>
	public class LegalNoticeAcceptanceSerializer : ICopperSerializer<LegalNoticeAcceptance>
	{
		public LegalNoticeAcceptanceSerializer(){
		}

		public void Write( NetBuffer buf, ref LegalNoticeAcceptance lna )
		{
			buf.Write( lna.timestamp.Ticks );
			buf.Write( lna.textHash );
			buf.Write( lna.locale );
			buf.Write( lna.buildVersion );
			buf.Write( lna.buildCommit );
		}

		public void Read( NetBuffer buf, out LegalNoticeAcceptance lna )
		{
			lna = new LegalNoticeAcceptance();
			lna.timestamp = new DateTime( buf.ReadInt64() );
			lna.textHash = buf.ReadInt32();
			lna.locale = buf.ReadString();
			lna.buildVersion = buf.ReadString();
			lna.buildCommit = buf.ReadString();
		}

		public int GetSize( ref LegalNoticeAcceptance lna )
		{
			return 8 + 4 // timestamp + textHash
					+ lna.locale.GetCopperSerializedSize()
					+ lna.buildVersion.GetCopperSerializedSize()
					+ lna.buildCommit.GetCopperSerializedSize();
		}
	}
	
	
	/// <summary>
	/// Same layout as the giver dictionary: a null dictionary is written as count zero and comes
	/// back as an empty one.
	/// </summary>
	public class LegalNoticeAcceptancesSerializer : ICopperSerializer< Dictionary<string,LegalNoticeAcceptance> >
	{
		private LegalNoticeAcceptanceSerializer LegalNoticeAcceptanceSerializer = new LegalNoticeAcceptanceSerializer();

		public LegalNoticeAcceptancesSerializer()
		{
		}

		public void Write( NetBuffer buf, ref Dictionary<string,LegalNoticeAcceptance> dict )
		{
			if( dict != null )
			{
				buf.Write( dict.Count );
				foreach( var kvp in dict )
				{
					buf.Write( kvp.Key );
					var tmp = kvp.Value;
					LegalNoticeAcceptanceSerializer.Write( buf, ref tmp );
					
				}
			}
			else
			{
				buf.Write( 0 );
			}
		}

		public void Read( NetBuffer buf, out Dictionary<string,LegalNoticeAcceptance> dict )
		{
			dict = new Dictionary<string, LegalNoticeAcceptance>();
			int dictCount = buf.ReadInt32();
			for( int i = 0; i < dictCount; ++i )
			{
				string key = buf.ReadString();

				LegalNoticeAcceptance value;
				LegalNoticeAcceptanceSerializer.Read( buf, out value );

				dict.Add( key, value );
			}
		}

		public int GetSize( ref Dictionary<string,LegalNoticeAcceptance> dict )
		{
			if( dict != null )
			{
				int size = 4;
				foreach (var kvp in dict)
				{
						size += kvp.Key.GetCopperSerializedSize();
						{
								var tmp = kvp.Value;
								size += LegalNoticeAcceptanceSerializer.GetSize(ref tmp);
						}
				}

				return size;
			}
			else
			{
				return 4;
			}
		}
	}
