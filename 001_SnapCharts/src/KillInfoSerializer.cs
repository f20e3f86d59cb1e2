/*
 * Encodes a kill as a reason byte and, unless the reason is OutOfView, a quantized position,
 * rotation and hit result.
 */
using Lidgren.Network;

public class KillInfoSerializer : Copper.ICopperSerializer<KillInfo> {

    /// <summary>
    /// Positions are ranged singles over -2000..2000 in 16 bits, a step of 4000/65535 ≈ 0.061;
    /// rotation uses 8 bits over -180..180, a step of about 1.41 degrees.
    /// </summary>
    const float posRange = 2000.0f;
    const int posBits = 16;
    const int rotBits = 8;

	#region ICopperSerializer<KillInfo> Members

	public void Write(NetBuffer buf, ref KillInfo k) {
        buf.Write((byte)k.killReason);
        if (k.killReason != KillReason.OutOfView) {
            buf.WriteRangedSingle(k.pos.x, -posRange, posRange, posBits);
            buf.WriteRangedSingle(k.pos.y, -posRange, posRange, posBits);
            buf.WriteRangedSingle(k.rotation, -180.0f, 180.0f, rotBits);
            buf.Write((byte)k.bulletHitResult);
        }
	}

	public void Read(NetBuffer buf, out KillInfo k) {
        // Starting from a new KillInfo leaves pos, rotation and hit result at their defaults when
        // the reason is OutOfView.
        k = new KillInfo();
        k.killReason = (KillReason) buf.ReadByte();
        if (k.killReason != KillReason.OutOfView) {
            k.pos = new UnityEngine.Vector2(
                buf.ReadRangedSingle(-posRange, posRange, posBits),
                buf.ReadRangedSingle(-posRange, posRange, posBits)
            );
            k.rotation = buf.ReadRangedSingle(-180.0f, 180.0f, rotBits);
            k.bulletHitResult = (BulletHitResult) buf.ReadByte();
        }
	}

	public int GetSize(ref KillInfo k) {
		return 1 + 2 + 2 + 1 + 1; // reason + x + y + rotation + hit result
	}

	#endregion
}
