/*
 * Encodes a FieldUpdate as a sparse record whose shape its mask decides. Write and Read test the
 * mask bits in one shared sequence and must stay in step. Adding a field means inserting it at the
 * same place in Write, Read and GetSize. GetSize returns an upper bound rather than an exact
 * count, because it charges every variable-length number its largest size. Scaled numbers go
 * through WriteScaled and ReadScaled, effect states through WriteEffectState and ReadEffectState,
 * and decoration through one nested serializer.
 */
using Copper;
using Lidgren.Network;
using UnityEngine;

/// <summary>
/// Writes the field mask, then only the fields it marks, in mask-bit order. Positions, velocities,
/// angles, health, energy, scale and colour go as whole numbers of their FieldUpdate scale
/// (1/1024 of a world unit for a position, 1/32 of a degree for a rotation ...); the effect states
/// as their config id and source; a variant id of null (the default one) goes as the empty string
/// and is read back as null. Read takes a FieldUpdate from its pool.
/// </summary>
public class FieldUpdateSerializer : ICopperSerializer<FieldUpdate>
{
    /// <summary>
    /// A single DecorationSerializer is shared by every Write, Read and GetSize call on every
    /// instance of this class.
    /// </summary>
    static readonly DecorationSerializer s_decorationSerializer = new DecorationSerializer();

    public void Write(NetBuffer buf, ref FieldUpdate fu)
    {
        // The mask goes first as a variable-length number, 1 to 5 bytes depending on its highest
        // set bit. The reader therefore learns which fields follow before it reads any of them.
        buf.WriteVariableUInt32(fu.fieldMask);
        if (fu.HasField(FieldUpdate.FIELDMASK_POS))
        {
            WriteScaled(buf, fu.fieldPosition.x, FieldUpdate.POS_SCALE);
            WriteScaled(buf, fu.fieldPosition.y, FieldUpdate.POS_SCALE);
        }
        if (fu.HasField(FieldUpdate.FIELDMASK_VEL))
        {
            WriteScaled(buf, fu.fieldVelocity.x, FieldUpdate.VEL_SCALE);
            WriteScaled(buf, fu.fieldVelocity.y, FieldUpdate.VEL_SCALE);
        }
        if (fu.HasField(FieldUpdate.FIELDMASK_ROT)) WriteScaled(buf, fu.fieldRotation, FieldUpdate.ROT_SCALE);
        if (fu.HasField(FieldUpdate.FIELDMASK_HEALTH)) WriteScaled(buf, fu.fieldHealth, FieldUpdate.HEALTH_SCALE);
        if (fu.HasField(FieldUpdate.FIELDMASK_ENERGY)) WriteScaled(buf, fu.fieldEnergy, FieldUpdate.ENERGY_SCALE);
        // Ammo and state are whole numbers sent without a scale. WriteVariableInt32 zigzag-encodes
        // its value, so small negative numbers stay as short as small positive ones.
        if (fu.HasField(FieldUpdate.FIELDMASK_AMMO)) buf.WriteVariableInt32(fu.fieldAmmo);
        if (fu.HasField(FieldUpdate.FIELDMASK_AIM)) WriteScaled(buf, fu.fieldAim, FieldUpdate.AIM_SCALE);
        if (fu.HasField(FieldUpdate.FIELDMASK_STATE)) buf.WriteVariableInt32((int)fu.fieldState);
        // When both the ALPHA and COLOR bits are set, alpha is written twice: once here and again
        // as the fourth colour channel below. On reading, the COLOR value is the one that remains,
        // because it is assigned last.
        if (fu.HasField(FieldUpdate.FIELDMASK_ALPHA)) WriteScaled(buf, fu.fieldColor.a, FieldUpdate.COLOR_SCALE);
        if (fu.HasField(FieldUpdate.FIELDMASK_COLOR))
        {
            WriteScaled(buf, fu.fieldColor.r, FieldUpdate.COLOR_SCALE);
            WriteScaled(buf, fu.fieldColor.g, FieldUpdate.COLOR_SCALE);
            WriteScaled(buf, fu.fieldColor.b, FieldUpdate.COLOR_SCALE);
            WriteScaled(buf, fu.fieldColor.a, FieldUpdate.COLOR_SCALE);
        }
        // The name is a plain Lidgren string: a variable-length byte count followed by its UTF-8
        // bytes.
        if (fu.HasField(FieldUpdate.FIELDMASK_NAME)) buf.Write(fu.fieldName);
        if (fu.HasField(FieldUpdate.FIELDMASK_FLAGS)) buf.Write(fu.fieldFlags);
        if (fu.HasField(FieldUpdate.FIELDMASK_GUNS))
        {
            // Lidgren's byte-array Write adds no length of its own, so the count is written first.
            // Read needs it to know how many bytes to take back.
            buf.WriteVariableUInt32((uint)fu.fieldGuns.Length);
            buf.Write(fu.fieldGuns);
        }
        if (fu.HasField(FieldUpdate.FIELDMASK_EFFECTSTATE1)) WriteEffectState(buf, fu.fieldEffectState1);
        if (fu.HasField(FieldUpdate.FIELDMASK_EFFECTSTATE2)) WriteEffectState(buf, fu.fieldEffectState2);
        if (fu.HasField(FieldUpdate.FIELDMASK_SCALE)) WriteScaled(buf, fu.fieldScale, FieldUpdate.SCALE_SCALE);
        if (fu.HasField(FieldUpdate.FIELDMASK_DECORATION)) s_decorationSerializer.Write(buf, ref fu.fieldDecoration);
        if (fu.HasField(FieldUpdate.FIELDMASK_GUNRANGE)) buf.Write(fu.fieldGunRange);
        if (fu.HasField(FieldUpdate.FIELDMASK_BULLETSPEED)) buf.Write(fu.fieldBulletSpeed);
        if (fu.HasField(FieldUpdate.FIELDMASK_VARIANT)) buf.Write(fu.fieldVariant);
    }

    public void Read(NetBuffer buf, out FieldUpdate fu)
    {
        // Fields whose bit is clear are never assigned here. They keep whatever the pooled object
        // holds when Get returns it.
        fu = FieldUpdate.Get();
        uint mask = buf.ReadVariableUInt32();
        if ((mask & FieldUpdate.FIELDMASK_POS) != 0)
        {
            float x = ReadScaled(buf, FieldUpdate.POS_SCALE);
            float y = ReadScaled(buf, FieldUpdate.POS_SCALE);
            fu.fieldPosition = new Vector2(x, y);
        }
        if ((mask & FieldUpdate.FIELDMASK_VEL) != 0)
        {
            float x = ReadScaled(buf, FieldUpdate.VEL_SCALE);
            float y = ReadScaled(buf, FieldUpdate.VEL_SCALE);
            fu.fieldVelocity = new Vector2(x, y);
        }
        if ((mask & FieldUpdate.FIELDMASK_ROT) != 0) fu.fieldRotation = ReadScaled(buf, FieldUpdate.ROT_SCALE);
        if ((mask & FieldUpdate.FIELDMASK_HEALTH) != 0) fu.fieldHealth = ReadScaled(buf, FieldUpdate.HEALTH_SCALE);
        if ((mask & FieldUpdate.FIELDMASK_ENERGY) != 0) fu.fieldEnergy = ReadScaled(buf, FieldUpdate.ENERGY_SCALE);
        if ((mask & FieldUpdate.FIELDMASK_AMMO) != 0) fu.fieldAmmo = buf.ReadVariableInt32();
        if ((mask & FieldUpdate.FIELDMASK_AIM) != 0) fu.fieldAim = ReadScaled(buf, FieldUpdate.AIM_SCALE);
        if ((mask & FieldUpdate.FIELDMASK_STATE) != 0) fu.fieldState = (UnitScript.States)buf.ReadVariableInt32();
        // An alpha-only update changes just the alpha channel. r, g and b keep the values the
        // pooled object already held.
        if ((mask & FieldUpdate.FIELDMASK_ALPHA) != 0) fu.fieldColor.a = ReadScaled(buf, FieldUpdate.COLOR_SCALE);
        if ((mask & FieldUpdate.FIELDMASK_COLOR) != 0)
        {
            float r = ReadScaled(buf, FieldUpdate.COLOR_SCALE);
            float g = ReadScaled(buf, FieldUpdate.COLOR_SCALE);
            float b = ReadScaled(buf, FieldUpdate.COLOR_SCALE);
            float a = ReadScaled(buf, FieldUpdate.COLOR_SCALE);
            fu.fieldColor = new Color(r, g, b, a);
        }
        if ((mask & FieldUpdate.FIELDMASK_NAME) != 0) fu.fieldName = buf.ReadString();
        if ((mask & FieldUpdate.FIELDMASK_FLAGS) != 0) fu.fieldFlags = buf.ReadUInt32();
        if ((mask & FieldUpdate.FIELDMASK_GUNS) != 0)
        {
            uint count = buf.ReadVariableUInt32();
            // Position and LengthBits are both in bits, so the right-hand side is the number of
            // whole bytes left. With 800 bits in the message and the read position at 480, 40
            // bytes remain: a count of 41 throws before anything is allocated, while a count of 40
            // is read.
            if (count > (buf.LengthBits - buf.Position) / 8)
            {
                throw new NetException("Gun state of " + count + " bytes exceeds remaining message size");
            }
            // The check above keeps count no larger than the bytes left, so the cast to int cannot
            // overflow.
            fu.fieldGuns = buf.ReadBytes((int)count);
        }
        if ((mask & FieldUpdate.FIELDMASK_EFFECTSTATE1) != 0) fu.fieldEffectState1 = ReadEffectState(buf);
        if ((mask & FieldUpdate.FIELDMASK_EFFECTSTATE2) != 0) fu.fieldEffectState2 = ReadEffectState(buf);
        if ((mask & FieldUpdate.FIELDMASK_SCALE) != 0) fu.fieldScale = ReadScaled(buf, FieldUpdate.SCALE_SCALE);
        if ((mask & FieldUpdate.FIELDMASK_DECORATION) != 0) s_decorationSerializer.Read(buf, out fu.fieldDecoration);
        if ((mask & FieldUpdate.FIELDMASK_GUNRANGE) != 0) fu.fieldGunRange = buf.ReadFloat();
        if ((mask & FieldUpdate.FIELDMASK_BULLETSPEED) != 0) fu.fieldBulletSpeed = buf.ReadFloat();
        if ((mask & FieldUpdate.FIELDMASK_VARIANT) != 0) fu.fieldVariant = buf.ReadStringWithNullEmpty();
        // The mask is stored only after every marked field has been read, so a read that throws
        // leaves fu without this mask. Bits that no test above covers are still kept exactly as
        // received.
        fu.fieldMask = mask;
    }

    public int GetSize(ref FieldUpdate fu)
    {
        // Up to 5 bytes for each whole number, 4 for each float and the flags.
        int size = 5;
        // Two scaled numbers cost 10 bytes; the full colour below costs 20 for four. A mask with
        // only POS set gives a bound of 5 + 10 = 15 bytes.
        if (fu.HasField(FieldUpdate.FIELDMASK_POS)) size += 10;
        if (fu.HasField(FieldUpdate.FIELDMASK_VEL)) size += 10;
        if (fu.HasField(FieldUpdate.FIELDMASK_ROT)) size += 5;
        if (fu.HasField(FieldUpdate.FIELDMASK_HEALTH)) size += 5;
        if (fu.HasField(FieldUpdate.FIELDMASK_ENERGY)) size += 5;
        if (fu.HasField(FieldUpdate.FIELDMASK_AMMO)) size += 5;
        if (fu.HasField(FieldUpdate.FIELDMASK_AIM)) size += 5;
        if (fu.HasField(FieldUpdate.FIELDMASK_STATE)) size += 5;
        // ALPHA and COLOR are counted separately, in line with Write, which sends alpha under each
        // bit that is set.
        if (fu.HasField(FieldUpdate.FIELDMASK_ALPHA)) size += 5;
        if (fu.HasField(FieldUpdate.FIELDMASK_COLOR)) size += 20;
        if (fu.HasField(FieldUpdate.FIELDMASK_NAME)) size += fu.fieldName.GetCopperSerializedSize();
        if (fu.HasField(FieldUpdate.FIELDMASK_FLAGS)) size += 4;
        // The count prefix is charged at its 5-byte maximum, plus one byte for each byte of gun
        // state.
        if (fu.HasField(FieldUpdate.FIELDMASK_GUNS)) size += 5 + fu.fieldGuns.Length;
        // 3 bytes matches the 16-bit id and the one-byte source that ReadEffectState takes back.
        if (fu.HasField(FieldUpdate.FIELDMASK_EFFECTSTATE1)) size += 3;
        if (fu.HasField(FieldUpdate.FIELDMASK_EFFECTSTATE2)) size += 3;
        if (fu.HasField(FieldUpdate.FIELDMASK_SCALE)) size += 5;
        if (fu.HasField(FieldUpdate.FIELDMASK_DECORATION)) size += s_decorationSerializer.GetSize(ref fu.fieldDecoration);
        if (fu.HasField(FieldUpdate.FIELDMASK_GUNRANGE)) size += 4;
        if (fu.HasField(FieldUpdate.FIELDMASK_BULLETSPEED)) size += 4;
        if (fu.HasField(FieldUpdate.FIELDMASK_VARIANT)) size += fu.fieldVariant.GetCopperSerializedSize();
        return size;
    }

    static void WriteScaled(NetBuffer buf, float value, float scale)
    {
        // The value times the scale is rounded to the nearest whole number, and the product must
        // fit in an int. For example, with a scale of 1024, 3.2 gives RoundToInt(3276.8) = 3277,
        // which reads back as 3277 / 1024 ≈ 3.2002. The error is at most half a step, 1/2048 in
        // that case.
        buf.WriteVariableInt32(Mathf.RoundToInt(value * scale));
    }

    static float ReadScaled(NetBuffer buf, float scale)
    {
        // An int divided by a float gives a float. This undoes WriteScaled only up to the rounding
        // done there.
        return buf.ReadVariableInt32() / scale;
    }

    static void WriteEffectState(NetBuffer buf, StatefulEffectInstance state)
    {
        // Only the id and the source are sent. Anything else the instance holds is not part of the
        // message.
        buf.Write(state.ID);
        buf.Write((byte)state.Source);
    }

    static StatefulEffectInstance ReadEffectState(NetBuffer buf)
    {
        var state = new StatefulEffectInstance();
        // The id is read as 16 bits and turned back into a config through SBConfig. The reader
        // therefore gets a fresh instance with config and Source set, not the sender's object.
        state.config = SBConfig.Instance.FindStatefulEffect(buf.ReadInt16());
        state.Source = (StatefulEffectInstance.SourceType)buf.ReadByte();
        return state;
    }
}
