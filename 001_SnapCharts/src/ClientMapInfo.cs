/*
 * Encodes per-map client settings and their scripted events into a Lidgren NetBuffer and back,
 * through nested ICopperSerializer implementations. ClientMapInfo.Serializer writes the respawn
 * class id, the persistent once keys, the events and two flags. It hands each event to
 * ClientEvent.Serializer, which in turn hands the optional condition and each Reaction to their
 * own serializers. Read must consume fields in exactly the order Write produced them, and each
 * GetSize adds up the same fields in the same way.
 */
using UnityEngine;
using System.Collections.Generic;
using Lidgren.Network;
using Copper;

[ConfigAllowMissing]
public class ClientEvent
{
    [ConfigMandatory]
    public string trigger;

    public string once_key;

    /// <summary>
    /// Null means no condition; the serializer sends a presence flag ahead of it so null survives
    /// the round trip.
    /// </summary>
    public ClientEventConditionEvaluator.Condition condition;

    /// <summary>
    /// May be null; it is written as a count of 0 and read back as null when the count is 0.
    /// </summary>
    public Reaction[] reactions;

    [System.Serializable]
    public class Reaction
    {
        [ConfigMandatory]
        public string reaction;

        public string parameter;

        public string asset;

        public float parameterF0;

        public float parameterF1;

        public float parameterF2;

        public float rotation;

        /// <summary>
        /// Writes three strings and then four floats in a fixed order; Read must take them in the
        /// same order, and GetSize counts the four floats as 16 bytes.
        /// </summary>
        public class Serializer : ICopperSerializer<Reaction>
        {
            public void Write(NetBuffer buf, ref Reaction o)
            {
                buf.Write(o.reaction);
                buf.Write(o.parameter);
                buf.Write(o.asset);
                buf.Write(o.parameterF0);
                buf.Write(o.parameterF1);
                buf.Write(o.parameterF2);
                buf.Write(o.rotation);
            }

            public void Read(NetBuffer buf, out Reaction o)
            {
                o = new Reaction();

                o.reaction = buf.ReadStringWithNullEmpty();
                o.parameter = buf.ReadStringWithNullEmpty();
                o.asset = buf.ReadStringWithNullEmpty();
                o.parameterF0 = buf.ReadFloat();
                o.parameterF1 = buf.ReadFloat();
                o.parameterF2 = buf.ReadFloat();
                o.rotation = buf.ReadFloat();
            }

            public int GetSize(ref Reaction o)
            {
                return o.reaction.GetCopperSerializedSize() + o.parameter.GetCopperSerializedSize() + o.asset.GetCopperSerializedSize() + sizeof(float) * 4;
            }
        }

        public override string ToString()
        {
            return string.Format("Reaction[Reaction={0}]", reaction);
        }
    }

    public override string ToString()
    {
        return string.Format("ClientEvent[Trigger={0} OnceKey={1} Reactions={2}]", trigger, once_key, reactions == null ? 0 : reactions.Length);
    }

    public class Serializer : ICopperSerializer<ClientEvent>
    {
        /// <summary>
        /// One instance of each nested serializer is kept per ClientEvent.Serializer and reused for
        /// every event it handles.
        /// </summary>
        ClientEventConditionEvaluator.Condition.Serializer conditionSerializer = new ClientEventConditionEvaluator.Condition.Serializer();
        Reaction.Serializer reactionSerializer = new Reaction.Serializer();

        public void Write(NetBuffer buf, ref ClientEvent o)
        {
            buf.Write(o.trigger);
            buf.Write(o.once_key);

            // A boolean presence flag comes before the condition so Read knows whether condition
            // bytes follow.
            if (o.condition != null)
            {
                buf.Write(true);
                conditionSerializer.Write(buf, ref o.condition);
            }
            else
            {
                buf.Write(false);
            }

            // The count is written even when reactions is null, as 0, so Read always finds an int
            // here.
            buf.Write(o.reactions == null ? 0 : o.reactions.Length);
            if (o.reactions != null)
            {
                foreach (var r in o.reactions)
                {
                    // Copied to a local because a foreach iteration variable cannot be passed by
                    // ref.
                    var rr = r;
                    reactionSerializer.Write(buf, ref rr);
                }
            }
        }

        public void Read(NetBuffer buf, out ClientEvent o)
        {
            o = new ClientEvent();
            o.trigger = buf.ReadString();
            o.once_key = buf.ReadStringWithNullEmpty();

            var hasCondition = buf.ReadBoolean();
            if (hasCondition)
            {
                conditionSerializer.Read(buf, out o.condition);
            }
            else
            {
                o.condition = null;
            }

            // A count of 0 or below leaves reactions null.
            var count = buf.ReadInt32();
            if (count > 0)
            {
                // Every reaction carries at least its four floats, so the count cannot exceed what is left in the buffer.
                long remainingBytes = (buf.LengthBits - buf.Position) / 8;
                // Position and LengthBits are in bits, hence the divide by 8. For example, 40
                // bytes left allows at most 40 / 16 = 2 reactions, so a count of 3 throws before
                // any array is allocated.
                if (count > remainingBytes / (sizeof(float) * 4))
                {
                    throw new NetException("Reaction count " + count + " exceeds remaining message data");
                }
                o.reactions = new Reaction[count];
                for (int i = 0; i < count; ++i)
                {
                    reactionSerializer.Read(buf, out o.reactions[i]);
                }
            }
        }

        public int GetSize(ref ClientEvent o)
        {
            // The fixed part is both strings, one bool for the presence flag, the condition only
            // when present, and the int count.
            var sum = o.trigger.GetCopperSerializedSize() + o.once_key.GetCopperSerializedSize() + sizeof(bool) + (o.condition == null ? 0 : conditionSerializer.GetSize(ref o.condition)) + sizeof(int);

            if (o.reactions != null)
            {
                foreach (var r in o.reactions)
                {
                    var rr = r;
                    sum += reactionSerializer.GetSize(ref rr);
                }
            }

            return sum;
        }
    }
}

[ConfigAllowMissing]
public class ClientMapInfo
{
    public List<ClientEvent> clientEvents;

    public string autoRespawnWithPlaneClassId;

    public List<string> persistentOnceKeys;

    public bool isStartingInAnyKeyScreen;

    public bool isTeleportDisabled;

    public class Serializer : ICopperSerializer<ClientMapInfo>
    {
        readonly ClientEvent.Serializer clientEventSerializer = new ClientEvent.Serializer();

        public void Write(NetBuffer buf, ref ClientMapInfo o)
        {
            // Field order here is the wire format: id, once-key count and keys, event count and
            // events, then the two flags.
            buf.Write(o.autoRespawnWithPlaneClassId);

            int len = o.persistentOnceKeys == null ? 0 : o.persistentOnceKeys.Count;
            // The count goes out as a 16-bit short, and Read takes it back with ReadInt16.
            buf.Write((short)len);

            for (int i = 0; i < len; ++i)
            {
                buf.Write(o.persistentOnceKeys[i]);
            }

            len = o.clientEvents == null ? 0 : o.clientEvents.Count;
            buf.Write((short)len);

            for (int i = 0; i < len; ++i)
            {
                // Copied to a local because the result of a list indexer cannot be passed by ref.
                var clientEvent = o.clientEvents[i];
                clientEventSerializer.Write(buf, ref clientEvent);
            }

            buf.Write(o.isStartingInAnyKeyScreen);
            buf.Write(o.isTeleportDisabled);
        }

        public void Read(NetBuffer buf, out ClientMapInfo o)
        {
            o = new ClientMapInfo();
            o.autoRespawnWithPlaneClassId = buf.ReadString();

            int len = buf.ReadInt16();

            // Lists are created only for a positive count, so an empty or null list on the sending
            // side arrives as null.
            if (len > 0)
            {
                o.persistentOnceKeys = new List<string>();
            }

            for (int i = 0; i < len; ++i)
            {
                o.persistentOnceKeys.Add(buf.ReadStringWithNullEmpty());
            }

            len = buf.ReadInt16();

            if (len > 0)
            {
                o.clientEvents = new List<ClientEvent>();
            }

            for (int i = 0; i < len; ++i)
            {
                ClientEvent clientEvent;
                clientEventSerializer.Read(buf, out clientEvent);
                o.clientEvents.Add(clientEvent);
            }

            o.isStartingInAnyKeyScreen = buf.ReadBoolean();
            o.isTeleportDisabled = buf.ReadBoolean();
        }

        public int GetSize(ref ClientMapInfo o)
        {
            // Each short count is added whether or not its list is null, matching Write, which
            // always writes both counts.
            int sum = o.autoRespawnWithPlaneClassId.GetCopperSerializedSize() + sizeof(short);

            if (o.persistentOnceKeys != null)
            {
                foreach (var onceKey in o.persistentOnceKeys)
                {
                    sum += onceKey.GetCopperSerializedSize();
                }
            }

            sum += sizeof(short);

            if (o.clientEvents != null)
            {
                foreach(var clientEvent in o.clientEvents)
                {
                    var ce = clientEvent;
                    sum += clientEventSerializer.GetSize(ref ce);
                }
            }

            // Two booleans are written after the events.
            sum += sizeof(bool) * 2;

            return sum;
        }
    }
}
