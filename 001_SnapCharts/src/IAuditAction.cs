using System;

/// <summary>
/// One action a player took, as the audit log records it on the server and on the client's mirror
/// (ALInputAction, ALInvAction, ALManeuver), so the two histories can be compared entry by entry.
/// </summary>
public interface IAuditAction : IEquatable<IAuditAction>
{
    /// <summary>The client's fixed time when it took the action.</summary>
    float ClientTime { get; }
}
