/*
 * Copper serializers that move trade offers through a Lidgren NetBuffer. OfferPartSerializer
 * handles one side, and OfferCompleteSerializer writes the fee fields followed by two parts.
 * OfferSerializer handles a one-sided offer that carries its own fee fields. Each Read must take
 * fields in exactly the order its Write puts them. Item lists are sent as a variable-length count
 * followed by each item. A null list goes out as zero items and comes back as an empty list.
 */
using System;
using System.Collections.Generic;
using Copper;

namespace SecureTrade
{
    public class OfferPartSerializer : ICopperSerializer<OfferPart>
    {
        InventoryItemSerializer inventoryItemSerializer = new InventoryItemSerializer();

        public void Write(Lidgren.Network.NetBuffer buf, ref OfferPart data)
        {
            buf.Write(data.PlayerShortId);
            buf.Write(data.CurrencyKey);
            buf.Write(data.CurrencyVal);
            buf.Write(data.Accepted);
            // A null Items list is written as count 0.
            int count = (data.Items == null) ? 0 : data.Items.Count;
            buf.WriteVariableInt32(count);
            for (int i = 0; i < count; i ++)
            {
                var val = data.Items[i];
                inventoryItemSerializer.Write(buf, ref val);
            }
        }

        public void Read(Lidgren.Network.NetBuffer buf, out OfferPart data)
        {
            int playerShortId = buf.ReadInt32();
            string currencyKey = buf.ReadStringWithNullEmpty();
            int currencyVal = buf.ReadInt32();
            bool accepted = buf.ReadBoolean();

            int count = buf.ReadVariableInt32();
            // The loop still reads count items; only the list's starting capacity is limited, to
            // the bytes left in the buffer.
            var items = new List<InventoryItem>(InitialItemCapacity(buf, count));
            int i;
            InventoryItem val;
            for (i = 0; i < count; i++)
            {
                inventoryItemSerializer.Read(buf, out val);
                items.Add(val);
            }

            data = new OfferPart()
            {
                PlayerShortId = playerShortId,
                CurrencyKey = currencyKey,
                CurrencyVal = currencyVal,
                Items = items,
                Accepted = accepted
            };
        }

        private static int InitialItemCapacity(Lidgren.Network.NetBuffer buf, int count)
        {
            // LengthBits and Position count bits, so dividing by 8 gives whole bytes left. For
            // example, a 100-bit buffer at position 36 leaves 8 bytes.
            long remainingBytes = (buf.LengthBits - buf.Position) / 8;
            // A negative count gives capacity 0, and the read loop then runs zero times. A count
            // of 1,000,000 with 40 bytes left gives capacity 40.
            return (int)Math.Max(0L, Math.Min((long)count, remainingBytes));
        }

        public int GetSize(ref OfferPart data)
        {
            int itemsCount = (data.Items == null) ? 0 : data.Items.Count;
            int itemsSize = 0;
            for (int i = 0; i < itemsCount; i++)
            {
                InventoryItem invItem = data.Items[i];
                itemsSize += inventoryItemSerializer.GetSize(ref invItem);
            }
            // Sums fixed field sizes (4, 4 and 4 for the ints and the item count, 1 for Accepted),
            // the currency key's serialized size, and each item's size.
            return 4 + data.CurrencyKey.GetCopperSerializedSize() + 4 + 4 + 1 + itemsSize;
        }
    }

    public class OfferCompleteSerializer : ICopperSerializer<OfferComplete>
    {
        OfferPartSerializer offerPartSerializer = new OfferPartSerializer();

        public void Write(Lidgren.Network.NetBuffer buf, ref OfferComplete obj)
        {
            // The enums travel as single bytes, and Read casts them back, so their values must fit
            // in 0 to 255.
            buf.Write((byte)obj.Fee);
            buf.Write((byte)obj.FeeCurrency);
            buf.WriteVariableInt32(obj.FeeCurrencyVal);
            offerPartSerializer.Write(buf, ref obj.Initiator);
            offerPartSerializer.Write(buf, ref obj.Target);
        }

        public void Read(Lidgren.Network.NetBuffer buf, out OfferComplete obj)
        {
            obj = new OfferComplete();
            obj.Fee = (FeeMode)buf.ReadByte();
            obj.FeeCurrency = (FeeCurrencyMode)buf.ReadByte();
            obj.FeeCurrencyVal = buf.ReadVariableInt32();
            // Reading out into these fields replaces the OfferPart instances that the
            // OfferComplete constructor created.
            offerPartSerializer.Read(buf, out obj.Initiator);
            offerPartSerializer.Read(buf, out obj.Target);
        }

        public int GetSize(ref OfferComplete obj)
        {
            // One byte for each fee enum, 4 for FeeCurrencyVal, then the size of each part.
            return 1 + 1 + 4 + offerPartSerializer.GetSize(ref obj.Initiator) + offerPartSerializer.GetSize(ref obj.Target);
        }
    }

    public class OfferSerializer : ICopperSerializer<Offer>
    {
        InventoryItemSerializer inventoryItemSerializer = new InventoryItemSerializer();

        public void Write(Lidgren.Network.NetBuffer buf, ref Offer data)
        {
            // Uses the same layout as OfferPart up to CurrencyVal, then the two fee enum bytes in
            // place of Accepted, then the items.
            buf.Write(data.PlayerShortId);
            buf.Write(data.CurrencyKey);
            buf.Write(data.CurrencyVal);
            buf.Write((byte)data.Fee);
            buf.Write((byte)data.FeeCurrency);
            int count = (data.Items == null) ? 0 : data.Items.Count;
            buf.WriteVariableInt32(count);
            for (int i = 0; i < count; i++)
            {
                var val = data.Items[i];
                inventoryItemSerializer.Write(buf, ref val);
            }
        }

        public void Read(Lidgren.Network.NetBuffer buf, out Offer data)
        {
            int playerShortId = buf.ReadInt32();
            string currencyKey = buf.ReadStringWithNullEmpty();
            int currencyVal = buf.ReadInt32();
            FeeMode fee = (FeeMode)buf.ReadByte();
            FeeCurrencyMode feeCurrency = (FeeCurrencyMode)buf.ReadByte();
            int count = buf.ReadVariableInt32();
            var items = new List<InventoryItem>(InitialItemCapacity(buf, count));
            int i;
            InventoryItem val;
            for (i = 0; i < count; i++)
            {
                inventoryItemSerializer.Read(buf, out val);
                items.Add(val);
            }

            data = new Offer()
            {
                PlayerShortId = playerShortId,
                CurrencyKey = currencyKey,
                CurrencyVal = currencyVal,
                Fee = fee,
                FeeCurrency = feeCurrency,
                Items = items
            };
        }

        private static int InitialItemCapacity(Lidgren.Network.NetBuffer buf, int count)
        {
            long remainingBytes = (buf.LengthBits - buf.Position) / 8;
            return (int)Math.Max(0L, Math.Min((long)count, remainingBytes));
        }

        public int GetSize(ref Offer data)
        {
            int itemsCount = (data.Items == null) ? 0 : data.Items.Count;
            int itemsSize = 0;
            for (int i = 0; i < itemsCount; i++)
            {
                InventoryItem invItem = data.Items[i];
                itemsSize += inventoryItemSerializer.GetSize(ref invItem);
            }
            // Sums 4 for PlayerShortId, the currency key's size, 4 for CurrencyVal, 1 and 1 for
            // the fee enums, 4 for the item count, and each item's size.
            return 4 + data.CurrencyKey.GetCopperSerializedSize() + 4 + 1 + 1 + 4 + itemsSize;
        }
    }
}
