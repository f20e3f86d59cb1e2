/*
 * Carries the flags and optional inventory, pilot and buff overrides used when an entity is set
 * up. It also adds flag helpers: Is tests that every bit of a query is set, and DefaultFlags
 * builds the server and client bits from a GameBase.
 */
using System;
using System.Threading.Tasks;
using Inventory;


public struct EntityParams {
    public EntityFlags Flags;

    public StandardInventory InvOverride;
    public Pilot PilotOverride;
    public BuffList BuffsOverride;

    public EntityParams(EntityFlags flags, StandardInventory invOverride, Pilot pilotOverride, BuffList buffsOverride) {
        this.Flags = flags;
        this.InvOverride = invOverride;
        this.PilotOverride = pilotOverride;
        this.BuffsOverride = buffsOverride;
    }
}

public static class EntityFlagExtensions {
    public static bool Is(this EntityFlags flags, EntityFlags queryFlag) {
        // All queried bits must be present, so Is(IsServer | IsClient) holds only when both are
        // set, and a query of None is always true.
        return (flags & queryFlag) == queryFlag;
    }

    public static EntityFlags DefaultFlags(this GameBase gb) {
        EntityFlags flags_init = EntityFlags.None;
        EntityFlags flags_is_server = gb.IsServer ? EntityFlags.IsServer : EntityFlags.None;
        EntityFlags flags_is_client = gb.IsClient ? EntityFlags.IsClient : EntityFlags.None;

        return flags_init | flags_is_server | flags_is_client;
    }
}
