/*
 * Keeps a set of granted PermissionEnum values that callers add with Grant and check with Has, and
 * prints them comma-joined.
 */
using System;
using System.Collections.Generic;

public class PermissionsCache
{
    HashSet<PermissionEnum> staticPermissions;

    public PermissionsCache()
    {
        this.staticPermissions = new HashSet<PermissionEnum>(new PermissionEnumComparer());
    }

    public bool Has(PermissionEnum perm) { return this.staticPermissions.Contains(perm); }

    public void Grant(PermissionEnum perm)
    {
        this.staticPermissions.Add(perm);
    }

    public override string ToString() { return Utils.JoinSetMembers(this.staticPermissions, ", "); }
}          

public class PermissionEnumComparer : IEqualityComparer<PermissionEnum>
{
    public bool Equals(PermissionEnum a, PermissionEnum b) { return a == b; }
    /// <summary>
    /// Hashes by the value cast to byte, so values differing only above the low byte share a
    /// bucket, though Equals still separates them.
    /// </summary>
    public int GetHashCode(PermissionEnum obj) { return (byte)obj; }
}
