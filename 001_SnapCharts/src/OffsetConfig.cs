/*
 * Describes an offset both as a position and as an angle plus a distance, together with an extra
 * rotation and relative/continuous flags. FromDoc fills the fields from a config node and then
 * recomputes the form the node did not set, so the two forms stay consistent. Default and
 * DefaultAbsolute differ only in isRelative, and GetDefault returns the given offset unless it is
 * null.
 */
using UnityEngine;
using DarkConfig;
using Smooth.Algebraics;
using VeldeNia.Common;

public class OffsetConfig
{
    public Vector3 pos;
    public float angle;
    public float distance;
    public float addRotation;
    public bool isRelative;
    public bool isContinuous;

    public static readonly OffsetConfig Default;
    public static readonly OffsetConfig DefaultAbsolute;

    static OffsetConfig()
    {
        Default = new OffsetConfig
        {
            pos = Vector3.zero,
            angle = 0,
            distance = 0,
            addRotation = 0,
            isRelative = true,
            isContinuous = false,
        };

        DefaultAbsolute = new OffsetConfig
        {
            pos = Vector3.zero,
            angle = 0,
            distance = 0,
            addRotation = 0,
            isRelative = false,
            isContinuous = false,
        };
    }

    public static OffsetConfig GetDefault(OffsetConfig offset, OffsetConfig defaultOffset)
    {
        if (offset != null)
            return offset;
        return defaultOffset;
    }

    public static Vector3 PosFromAngle(float angle, float distance)
    {
        // Vector3.up is rotated by angle degrees about Vector3.back, so angle 0 points along +y
        // and angle 90 along +x. A negative distance points the opposite way.
        var dir = Quaternion.AngleAxis(angle, Vector3.back) * Vector3.up;
        return (dir * distance).XY();
    }

    public static Tuple<float, float> AngleFromPos(Vector3 pos)
    {
        var angle = Utils.RotationFromDirection(pos.XY());
        // The distance is the full vector length, including z, while the angle comes only from x
        // and y.
        var distance = pos.magnitude;
        return Tuple.Create(angle, distance);
    }

    public static OffsetConfig FromDoc(OffsetConfig existing, DocNode node)
    {
        if (existing == null)
            existing = new OffsetConfig();

        ConfigReifier.SetFieldsOnObject(ref existing, node);

        // When the node sets both angle and pos, pos is first overwritten from the angle here. The
        // block below then recomputes angle and distance from that pos, so the node's own pos is
        // discarded.
        if (node.ContainsKey("angle"))
        {
            existing.angle = existing.angle.NormalizeAngle();
            existing.pos = PosFromAngle(existing.angle, existing.distance);
            if (existing.distance < 0.0f && !node.ContainsKey("rotate"))
                existing.addRotation = 180;
        }

        if (node.ContainsKey("pos"))
        {
            var result = AngleFromPos(existing.pos);
            existing.angle = result.Item1;
            existing.distance = result.Item2;
        }

        return existing;
    }

    public override string ToString()
    {
        return $"OffsetConfig({angle}, {distance}, isRel: {isRelative}, isCont: {isContinuous})";
    }
}
