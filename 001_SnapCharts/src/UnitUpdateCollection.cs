/*
 * Keeps the recent state history of one networked unit, identified by ShortId, as partial
 * FieldUpdate records sorted by sender time. Updates holds the raw records, and Checkpoints holds,
 * index for index, the running merge of every record up to that one, so a full state at any index
 * is a single lookup. Add inserts a record in time order, rebuilds the later checkpoints and trims
 * both lists to 30. GetBracketing finds the states around a time, Interpolate blends them linearly
 * or along a Hermite curve, and Extrapolate projects forward from the newest. FieldUpdate objects
 * come from a pool through Get and go back through Put when trimmed.
 */
using System.Collections.Generic;
using Smooth.Algebraics;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.Networking;

public class UnitUpdateCollection {
    public int ShortId;

    /// <summary>
    /// Kept the same length as Checkpoints. Checkpoints[j] is Checkpoints[j-1] merged with
    /// Updates[j], and Checkpoints[0] may also hold state from records already trimmed away.
    /// </summary>
    public List<UpdatePair> Updates = new List<UpdatePair>();
    public List<UpdatePair> Checkpoints = new List<UpdatePair>();

    /// <summary>
    /// Used only for logging, and may be null.
    /// </summary>
    EntityHandler netMan;

    /// <summary>
    /// Local Time.time of the most recent Add, not a sender time.
    /// </summary>
    private float m_lastAddedLocalTime;


    public UnitUpdateCollection(EntityHandler netMan, int shortId) {
        this.netMan = netMan;
        this.ShortId = shortId;
    }


    public void Add(float senderTime, FieldUpdate update) {
        // find index in Updates to insert into - loop starts from the end, by the way
        var pair = new UpdatePair { Time = senderTime, Fields = update };
        m_lastAddedLocalTime = Time.time;

        var i = Updates.Count;
        // Walks back from the newest to the last pair with Time <= senderTime and inserts just
        // after it, so equal times keep arrival order; e.g. times 1, 2, 4 with senderTime 3 give i
        // = 2. If no pair qualifies, because the list is empty or every time is later, i ends at
        // -1.
        while (i-- > 0) {
            var existingPair = Updates[i];
            if (existingPair.Time <= senderTime) {
                i++;
                break;
            }
        }
        if (i < 0) i = 0; // only true if our list is 0 length, in which case we are sure we want to be inserted at 0
        // Logs only when the pair lands before the current newest, i.e. arrived out of order.
        if (i < Updates.Count && netMan != null) {
            netMan.LogNetwork("InsertionIndex", this.ShortId, i, Updates.Count, "times", senderTime, "<", Updates[Updates.Count-1].Time);
        }
        Updates.Insert(i, pair);

        // create a new checkpoint here
        var checkpoint = FieldUpdate.Get();
        // The new checkpoint is the previous checkpoint and then this update, merged in that
        // order.
        if (i > 0) {
            checkpoint.Merge(Checkpoints[i-1].Fields);
        }
        checkpoint.Merge(update);
        Checkpoints.Insert(i, new UpdatePair { Time = senderTime, Fields = checkpoint });

        // now loop forward through all subsequent checkpoints and assemble their states
        for (int j = i+1; j < Checkpoints.Count; j++) {
            // Every later checkpoint is rebuilt in place from its predecessor and its own update,
            // so an out-of-order insert costs a pass over the rest of the list; the existing
            // Fields objects are reused.
            var field = (Checkpoints[j]).Fields;
            field.Reset();
            field.Merge((Checkpoints[j - 1]).Fields);
            field.Merge(Updates[j].Fields);
        }

        // remove values too far away
        while (Updates.Count > 30) {
            // Drops the oldest pair from both lists together, keeping them aligned, and returns
            // valid Fields to the pool. The new first checkpoint keeps its merged state, so the
            // effect of dropped updates stays in it.
            var u = Updates[0];
            Updates.RemoveAt(0);
            if (u.IsValid) FieldUpdate.Put(u.Fields);

            u = Checkpoints[0];
            Checkpoints.RemoveAt(0);
            if (u.IsValid) FieldUpdate.Put(u.Fields);
        }
    }


    /// <summary>
    /// On an empty list the index is -1, but GetCheckpointAt returns a default pair before
    /// indexing.
    /// </summary>
    public UpdatePair GetLatest() {
        return GetFullUpdateAt(Updates.Count-1);
    }


    public UpdatePair GetFullUpdateAt(int index) {
        var cp = GetCheckpointAt(index);
        // An invalid pair, such as a default one, is returned as is. A valid one is returned
        // through Clone instead of the stored checkpoint, and Extrapolate applies its changes to
        // that returned pair.
        if (!cp.IsValid) return cp;
        else return cp.Clone();
    }

    /// <summary>
    /// Only the empty case is guarded; otherwise index must lie between 0 and Count-1.
    /// </summary>
    private UpdatePair GetCheckpointAt(int index) {
        if (Updates.Count == 0) return default(UpdatePair);
        return Checkpoints[index];
    }


    /// <summary>
    /// Returns a before and after pair of valid states that bracker the given time.
    /// </summary>
    public void GetBracketing(double time, out UpdatePair before, out UpdatePair after) {
        // A missing side comes back as a default pair. With times 1, 2, 3: time 2.5 gives the full
        // states at 2 and 3; time 5 gives the state at 3 and no after; time 0.5 gives no before
        // and the first record as after.
        var n = Updates.Count;
        if (n == 0) {
            before = default(UpdatePair); after = default(UpdatePair);
            return;
        }
        // With a single record, its time must be strictly earlier to count as before; an equal
        // time makes it the after side.
        if (n == 1) {
            // there is ONLY ONE value!
            var u = Checkpoints[0];
            if (u.Time < time) {
                before = u.Clone();
                after = default(UpdatePair);
            } else {
                before = default(UpdatePair);
                after = u.Clone();
            }
            return;
        }

        // we know there are AT LEAST two entries at this point
        before = default(UpdatePair);
        after = default(UpdatePair);
        var last = n - 1;
        var found = false;
        // The newest record at or before time becomes the before side and the next one, if any,
        // the after side; a time past the newest record leaves after as default.
        for (int i = last; i >= 0; i--) {
            var u = Updates[i];
            if (u.Time > time) continue;
            found = true;
            before = GetFullUpdateAt(i);
            if (i < last) {
                after = GetFullUpdateAt(i+1);
            }
            break;
        }

        // Reached only when every record is later than time; after then gets a clone of the first
        // entry in Updates.
        if (!found) {
            var first = Updates[0];
            if (first.Time > time) {
                after = Updates[0].Clone();
            }
        }
    }

    public enum InterpolationType {
        Linear,
        Cubic
    }

    public UpdatePair Interpolate(double time, UpdatePair before, UpdatePair after,
        InterpolationType interpolationType = InterpolationType.Cubic,
        bool netDebugDraw = true) {

        // t is the fraction of the way from before to after; e.g. times 1.0 and 1.2 with time 1.05
        // give t = 0.25. It is not clamped here, and a span under 0.00001 leaves t at 0 instead of
        // dividing by almost zero.
        var diff = after.Time - before.Time;
        double t = 0;
        if (diff > 0.00001) {
            t = (time - before.Time) / (diff);
        }
        UpdatePair result;


        switch (interpolationType) {
            case InterpolationType.Linear:
                result = Lerp(t, before, after, netDebugDraw);
                break;
            case InterpolationType.Cubic:
                result = CubicInterp(t, before, after, netDebugDraw);
                break;

            default:
                result = default(UpdatePair);
                break;
        }

        // The result is stamped with the requested time, not either source time.
        result.Time = (float)time;
        return result;
    }


    public static UpdatePair Lerp(double t, UpdatePair before, UpdatePair after,
        bool netDebugDraw = false) {

        // The result starts as before merged with after; the position, velocity, rotation and aim
        // computed below then replace those fields.
        var result = new UpdatePair();
        result.Fields = FieldUpdate.Get();
        result.Fields.Merge(before.Fields);
        result.Fields.Merge(after.Fields);

        // position
        var position = Vector2.Lerp(before.Fields.fieldPosition, after.Fields.fieldPosition, (float)t);
        // Position is always blended, whether or not the records carry the position field;
        // Vector2.Lerp clamps t to 0..1.
        result.Fields.ApplyPosition(position);

        // velocity
        var velocity = Vector2.zero;
        // Velocity is only replaced when both sides have it; Slerp turns the direction and blends
        // the length.
        if (before.Fields.HasField(FieldUpdate.FIELDMASK_VEL) && after.Fields.HasField(FieldUpdate.FIELDMASK_VEL)) {
            velocity = Vector3.Slerp(before.Fields.fieldVelocity, after.Fields.fieldVelocity, (float)t).XY();
            result.Fields.ApplyVelocity(velocity);
        }

        // rotation
        if (before.Fields.HasField(FieldUpdate.FIELDMASK_ROT) && after.Fields.HasField(FieldUpdate.FIELDMASK_ROT)) {
            // LerpAngle takes the short way round, e.g. 350 to 10 at t = 0.5 gives 360 rather than
            // 180. When only one side has the angle, that value is used unchanged.
            var rotation = Mathf.LerpAngle(before.Fields.fieldRotation, after.Fields.fieldRotation, (float)t);
            result.Fields.ApplyRotation(rotation);
        }
        else if (before.Fields.HasField(FieldUpdate.FIELDMASK_ROT)) {
            result.Fields.ApplyRotation(before.Fields.fieldRotation);
        }
        else if (after.Fields.HasField(FieldUpdate.FIELDMASK_ROT)) {
            result.Fields.ApplyRotation(after.Fields.fieldRotation);
        }

        // aim
        if (before.Fields.HasField(FieldUpdate.FIELDMASK_AIM) && after.Fields.HasField(FieldUpdate.FIELDMASK_AIM)) {
            var aim = Mathf.LerpAngle(before.Fields.fieldAim, after.Fields.fieldAim, (float)t);
            result.Fields.ApplyAim(aim);
        }
        else if (before.Fields.HasField(FieldUpdate.FIELDMASK_AIM)) {
            result.Fields.ApplyAim(before.Fields.fieldAim);
        }
        else if (after.Fields.HasField(FieldUpdate.FIELDMASK_AIM)) {
            result.Fields.ApplyAim(after.Fields.fieldAim);
        }

        // Debug marks shift from red at t = 0 to yellow at t = 1.
        if (netDebugDraw) {
            var c = Color.Lerp(Color.red, Color.yellow, (float)t);
            DebugPlus.DrawTick(position, c, 0.02f);
            DebugPlus.DrawArrow(position, FromRotation(result.Fields.fieldRotation).Left2D() * 0.2f,
                c.SetA(0.3f), 0.02f);
        }

        return result;
    }

    public static UpdatePair CubicInterp(double t, UpdatePair before, UpdatePair after,
        bool netDebugDraw = false) {

        // hermite curve must not have a null vector at either point
        if (!before.Fields.HasField(FieldUpdate.FIELDMASK_VEL) || !after.Fields.HasField(FieldUpdate.FIELDMASK_VEL)) {
            // Without velocity at both ends there are no tangents, so the linear blend is used
            // instead.
            return Lerp(t, before, after, netDebugDraw);
        }

        var result = new UpdatePair();
        result.Fields = FieldUpdate.Get();
        result.Fields.Merge(before.Fields);
        result.Fields.Merge(after.Fields);
        // Segment duration, used to turn velocities into tangents for a curve parameterised by t
        // from 0 to 1.
        var dt = (float)(after.Time - before.Time);

        // position
        var velBefore = before.Fields.fieldVelocity * dt;
        // Tangents are velocity times duration; e.g. a velocity of (2, 0) over a 0.1 s gap gives
        // (0.2, 0). Unscaled velocities would bend the curve as if the gap were one second.
        var velAfter = after.Fields.fieldVelocity * dt;
        var position = HermiteCubic.PointOnCurve(before.Fields.fieldPosition, velBefore, after.Fields.fieldPosition, velAfter, (float)t);
        result.Fields.ApplyPosition(position);

        // velocity is interpolated only linearly, as it is intended mostly for debug, and if we are relying on velocity,
        // hopefully the updates are coming consistently and our rotation will be directional
        var velocity = Vector3.Slerp(before.Fields.fieldVelocity, after.Fields.fieldVelocity, (float)t).XY();
        result.Fields.ApplyVelocity(velocity);

        // rotation
        if (before.Fields.HasField(FieldUpdate.FIELDMASK_ROT) && after.Fields.HasField(FieldUpdate.FIELDMASK_ROT)) {
            // Rotation and aim follow the same rules as in Lerp.
            var rotation = Mathf.LerpAngle(before.Fields.fieldRotation, after.Fields.fieldRotation, (float)t);
            result.Fields.ApplyRotation(rotation);
        }
        else if (before.Fields.HasField(FieldUpdate.FIELDMASK_ROT)) {
            result.Fields.ApplyRotation(before.Fields.fieldRotation);
        }
        else if (after.Fields.HasField(FieldUpdate.FIELDMASK_ROT)) {
            result.Fields.ApplyRotation(after.Fields.fieldRotation);
        }

        // aim
        if (before.Fields.HasField(FieldUpdate.FIELDMASK_AIM) && after.Fields.HasField(FieldUpdate.FIELDMASK_AIM)) {
            var aim = Mathf.LerpAngle(before.Fields.fieldAim, after.Fields.fieldAim, (float)t);
            result.Fields.ApplyAim(aim);
        }
        else if (before.Fields.HasField(FieldUpdate.FIELDMASK_AIM)) {
            result.Fields.ApplyAim(before.Fields.fieldAim);
        }
        else if (after.Fields.HasField(FieldUpdate.FIELDMASK_AIM)) {
            result.Fields.ApplyAim(after.Fields.fieldAim);
        }

        if (netDebugDraw) {
            var c = Color.Lerp(Color.red, Color.yellow, (float)t);
            DebugPlus.DrawTick(position, c, 0.02f);
            DebugPlus.DrawTick(before.Fields.fieldPosition, Color.white, 0.03f);
            HermiteCubic.DrawPathSegment(
                before.Fields.fieldPosition, velBefore,
                after.Fields.fieldPosition, velAfter,
                Color.red
            );
        }

        return result;
    }


    private static Vector2 FromRotation(float rotation) {
        // Converts a rotation to a direction through FromAngle(90 - rotation), so the sign is
        // flipped and offset by 90 degrees.
        return Vector2Extensions.FromAngle(-rotation + 90);
    }


    public UpdatePair Extrapolate(double time, bool netDebugDraw = false) {
        // Starts from the newest full state and modifies it in place before returning it.
        var before = GetFullUpdateAt(Updates.Count-1);

        // convert braink to arcade for some reason lost to the ages
        var dt = Mathf.Max((float)(time - before.Time), 0.001f);

        // dt above is at least 0.001, so a time at or before the newest record still projects a
        // small step; linear velocity stays zero when the newest state has none.
        var linearVelocity = Vector2.zero;
        if (before.Fields.HasField(FieldUpdate.FIELDMASK_VEL)) {
            linearVelocity = before.Fields.fieldVelocity;
        }

        // get angular velocity from before-before
        var angularVelocity = 0.0f;
        // Angular velocity, in degrees per second, is the NormalizeAngle result of the rotation
        // change between the last two checkpoints, divided by their gap held at 0.01 s or more;
        // e.g. 80 then 90 degrees 0.1 s apart give 100.
        if (Updates.Count > 1) {
            var beforebefore = GetCheckpointAt(Updates.Count - 2);
            if (before.Fields.HasField(FieldUpdate.FIELDMASK_ROT) && beforebefore.Fields.HasField(FieldUpdate.FIELDMASK_ROT)) {
                var dt2 = Mathf.Max((float) (before.Time - beforebefore.Time), 0.01f);
                angularVelocity = MathPlus.NormalizeAngle(before.Fields.fieldRotation - beforebefore.Fields.fieldRotation) / dt2;
            }
        }
        // only rotate if we have enough data to overcome the network noise
        if (Mathf.Abs(angularVelocity) > 0.1f) {
            // Turning case: rotation advances by angularVelocity times dt, and the position
            // follows a circular arc instead of a straight line.
            var result = before.Fields.fieldRotation + angularVelocity*dt;
            before.Fields.ApplyRotation(result);

            // circular arc equations:
            //   xf = -r*(1-cos(t)) + x0
            //   yf = r*sin(t) + y0
            var turnDir = angularVelocity > 0;
            var linearMag = linearVelocity.magnitude;

            // Radius is speed over angular speed, with Rad2Deg turning degrees per second into
            // radians; e.g. speed 2 at 90 deg/s gives about 1.27.
            var turnRadius = linearMag / Mathf.Abs(angularVelocity) * Mathf.Rad2Deg;

            var angleDelta = Mathf.Abs(angularVelocity)*dt*Mathf.Deg2Rad; // angular velocity in deg/s
            // Over angleDelta the unit moves v forward along its velocity and h sideways along
            // Right2D of it, with the sign of h set by the turn direction; e.g. radius 1.27 and dt
            // 0.5 at 90 deg/s give 45 degrees, v about 0.90 and h about 0.37.
            var h = turnDir ?  turnRadius * (1 - Mathf.Cos(angleDelta)) : -turnRadius * (1 - Mathf.Cos(angleDelta));
            var v = turnRadius * Mathf.Sin(angleDelta);
            var unitLinear = linearVelocity.normalized;

            var resultPos = before.Fields.fieldPosition + unitLinear*v + unitLinear.Right2D()*h;
            if (netDebugDraw) {
                DebugPlus.DrawSquareArrow(before.Fields.fieldPosition, resultPos - before.Fields.fieldPosition, Color.green.SetA(0.4f), 0.02f);
            }
            before.Fields.ApplyPosition(resultPos);
        }
        else {
            // Below the threshold the position moves in a straight line by fieldVelocity times dt.
            var result = before.Fields.fieldPosition + before.Fields.fieldVelocity * dt;
            before.Fields.ApplyPosition(result);
        }

        if (netDebugDraw) {
            // dt only colours the debug marks; Color.Lerp clamps it, so the marks are black from
            // one second on.
            var c = Color.Lerp(Color.magenta, Color.black, dt);
            DebugPlus.DrawSquare(GetLatest().Fields.fieldPosition, Color.white.SetA(0.2f), 0.02f);
            DebugPlus.DrawTick(before.Fields.fieldPosition, c, 0.02f);
            DebugPlus.DrawArrow(before.Fields.fieldPosition, FromRotation(before.Fields.fieldRotation).Left2D() * 0.2f,
                c.SetA(0.3f), 0.02f);
        }

        // The projected state is stamped with the requested time.
        before.Time = (float)time;
        return before;
    }

    public float LastSenderTime() {
        // Sender time of the newest record, or 0 when empty.
        return Updates.Count == 0 ? 0f : Updates[Updates.Count - 1].Time;
    }

    public float LastReceivedUpdateTime() {
        // Local receive time recorded by Add, or 0 while nothing is stored.
        return Updates.Count == 0 ? 0f : m_lastAddedLocalTime;
    }
}
