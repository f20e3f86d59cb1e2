using System.Collections.Generic;
using Copper;
using PVS;
using UnityEngine;
using VeldeNia.Common;

/// <summary>
/// The server's sends to one viewer, metered: each pass drains the viewpoint's queues of units to
/// remove and to add, and sends state updates of the units the viewer has, each within its byte
/// budget. Removes and adds go in queue order on the reliable unit-creation channel, so the
/// viewer gets them once and in order, and each pass acknowledges what it sent. Updates go to the
/// units whose update interval for this viewer has passed, the longest waiting first.
/// </summary>
public class PlayerMeteredUpdates
{
    public int maxAddBytes = 400;
    public int maxRemoveBytes = 200;
    public int maxUpdateBytes = 900;

    private readonly EntityHandler entHand;
    private readonly PeerId owner;
    private readonly ViewpointDescriptor<EntityKillStruct> descriptor;

    // When each unit's state was last sent to the viewer.
    private readonly Dictionary<int, double> lastUpdateSent = new Dictionary<int, double>();
    // The units of the last update batch, for DebugDraw.
    private readonly List<int> lastUpdated = new List<int>();

    private static readonly EntitySpawnStructSerializer s_spawnSerializer = new EntitySpawnStructSerializer();
    private static readonly EntityKillStructSerializer s_killSerializer = new EntityKillStructSerializer();
    private static readonly EntityUpdateStructSerializer s_updateSerializer = new EntityUpdateStructSerializer();

    public PlayerMeteredUpdates(EntityHandler entHand, PeerId owner, ViewpointDescriptor<EntityKillStruct> descriptor)
    {
        this.entHand = entHand;
        this.owner = owner;
        this.descriptor = descriptor;
    }

    /// <summary>
    /// Sends queued removes, at least one, until the next would pass maxRemoveBytes.
    /// </summary>
    public void ProgressRemoves(double now)
    {
        var removes = descriptor.batchedRemoves;
        if (removes.Count == 0)
        {
            return;
        }
        var kills = new List<EntityKillStruct>();
        int bytes = 0;
        for (int i = 0; i < removes.Count; ++i)
        {
            var kill = removes[i].removalInfo;
            kill.shortId = removes[i].shortId;
            int size = s_killSerializer.GetSize(ref kill);
            if (kills.Count > 0 && bytes + size > maxRemoveBytes)
            {
                break;
            }
            kills.Add(kill);
            bytes += size;
            lastUpdateSent.Remove(kill.shortId);
        }
        entHand.Peer.SendToPeer(owner, ChannelIndex.UnitCreation, GeneratedDispatcher.Pack_KillUnitsBatch(kills));
        descriptor.AckRemoves(kills.Count);
    }

    /// <summary>
    /// Sends queued adds, at least one, until the next would pass maxAddBytes. A unit the server
    /// no longer has is dropped from the queue unsent.
    /// </summary>
    public void ProgressAdds(double now)
    {
        var adds = descriptor.batchedAdds;
        if (adds.Count == 0)
        {
            return;
        }
        var spawns = new List<EntitySpawnStruct>();
        int bytes = 0;
        int taken = 0;
        for (; taken < adds.Count; ++taken)
        {
            NetworkUnitRecord record;
            if (!entHand._knownUnits.TryGetValue(adds[taken], out record) || record.entity == null)
            {
                continue;
            }
            var spawn = GetSpawn(record);
            int size = s_spawnSerializer.GetSize(ref spawn);
            if (spawns.Count > 0 && bytes + size > maxAddBytes)
            {
                FieldUpdate.Put(spawn.fields);
                break;
            }
            spawns.Add(spawn);
            bytes += size;
            // The full state goes with the spawn, so the next update waits its interval.
            lastUpdateSent[spawn.shortId] = now;
        }
        if (spawns.Count > 0)
        {
            entHand.Peer.SendToPeer(owner, ChannelIndex.UnitCreation, GeneratedDispatcher.Pack_SpawnUnitsBatch(spawns));
        }
        foreach (var spawn in spawns)
        {
            FieldUpdate.Put(spawn.fields);
        }
        descriptor.AckAdds(taken);
    }

    private static EntitySpawnStruct GetSpawn(NetworkUnitRecord record)
    {
        var entity = record.entity;
        var config = SBConfig.Instance;
        var unitScript = entity as UnitScript;
        var parent = unitScript != null ? unitScript.GetParent() : null;
        var artReplacement = entity.GetArtReplacement();

        var spawn = new EntitySpawnStruct();
        spawn.spawnTime = record.spawnTime;
        spawn.prefabId = record.prefabId;
        spawn.shortId = record.shortId;
        spawn.templateHash = config.GetTemplateHash(entity.templateName);
        spawn.familyRootTemplateHash = unitScript != null ? config.GetTemplateHash(unitScript.familyRootTemplateName) : spawn.templateHash;
        spawn.parentShortId = parent != null ? parent.shortId : 0;
        spawn.teamIndex = record.team.teamIndex;
        spawn.playerAuthority = record.playerAuthority;
        spawn.artReplacement = artReplacement == null ? (short)0 : artReplacement.netIdShort;
        spawn.entOptions = entity.GetEntOptions();
        spawn.fields = entity.GetFullFields();
        return spawn;
    }

    /// <summary>
    /// Sends the changes of the units that are due, at least one, until the next would pass
    /// maxUpdateBytes; the others stay due for the next pass.
    /// </summary>
    public void ProgressUpdates(double now)
    {
        lastUpdated.Clear();
        var due = new List<KeyValuePair<double, Entity>>();
        foreach (var shortId in descriptor.ackedEnts)
        {
            EntityDescriptor ed;
            NetworkUnitRecord record;
            if (!descriptor.visibleEnts.TryGetValue(shortId, out ed) ||
                !entHand._knownUnits.TryGetValue(shortId, out record) || record.entity == null)
            {
                continue;
            }
            float interval;
            if (!ed.perPeerUpdateIntervals.TryGetValue(owner, out interval))
            {
                interval = ed.minUpdateInterval;
            }
            double sent;
            if (!lastUpdateSent.TryGetValue(shortId, out sent))
            {
                sent = double.MinValue;
            }
            if (now - sent >= interval)
            {
                due.Add(new KeyValuePair<double, Entity>(sent, record.entity));
            }
        }
        if (due.Count == 0)
        {
            return;
        }
        due.Sort((a, b) => a.Key.CompareTo(b.Key));

        var updates = new List<EntityUpdateStruct>();
        int bytes = 0;
        foreach (var pair in due)
        {
            var entity = pair.Value;
            var update = new EntityUpdateStruct();
            update.shortId = (uint)entity.shortId;
            // The delta becomes the baseline of the next one; it stays with the entity.
            update.fields = entity.DeltaFieldUpdate(owner);
            int size = s_updateSerializer.GetSize(ref update);
            if (updates.Count > 0 && bytes + size > maxUpdateBytes)
            {
                break;
            }
            updates.Add(update);
            bytes += size;
            lastUpdateSent[entity.shortId] = now;
            lastUpdated.Add(entity.shortId);
        }
        entHand.Peer.SendToPeer(owner, ChannelIndex.UnitUpdates, GeneratedDispatcher.Pack_UpdateUnitsBatch(updates, (float)now));
    }

    /// <summary>
    /// Draws the viewer's range, and a line to each unit of the last update batch.
    /// </summary>
    public void DebugDraw(double now)
    {
        descriptor.position.DrawCircle(descriptor.viewingRadius, Color.cyan);
        foreach (var shortId in lastUpdated)
        {
            EntityDescriptor ed;
            if (descriptor.visibleEnts.TryGetValue(shortId, out ed))
            {
                Debug.DrawLine(descriptor.position, ed.position, Color.green);
            }
        }
        foreach (var shortId in descriptor.batchedAdds)
        {
            EntityDescriptor ed;
            if (descriptor.visibleEnts.TryGetValue(shortId, out ed))
            {
                DebugPlus.DrawCross(ed.position, Color.yellow);
            }
        }
    }
}
