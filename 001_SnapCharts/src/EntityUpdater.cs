/*
 * Drives per-tick updates for entities kept in three EntityLists by update type: authoritative,
 * submissive and orphan. FixedUpdate walks the enabled entities of each list in that order. It
 * calls EarlyFixedUpdate, the type-specific fixed update and LateFixedUpdate on each entity. When
 * IsServer is set, it also calls ServerFixedUpdate just before LateFixedUpdate, and each batch is
 * wrapped in an AnomalyScript detector block named for the list. Update calls FrameUpdate on
 * authoritative and submissive entities only.
 */
using System.Collections.Generic;
using VeldeNia.Common;

public class EntityUpdater
{
    /// <summary>
    /// Selects which list an entity joins and therefore which type-specific fixed update it
    /// receives.
    /// </summary>
    public enum Type
    {
        Authoritative,
        Submissive,
        Orphan,
    }

    private readonly EntityList authoritives = new EntityList();
    private readonly EntityList submissives = new EntityList();
    private readonly EntityList orphans = new EntityList();

    /// <summary>
    /// Chooses the server branch of FixedUpdate; it is a plain field, so the owner must set it.
    /// </summary>
    public bool IsServer;

    public void RegisterEntity(Entity newEntity, Type updateType)
    {
        var entityList = GetListFromType(updateType);
        // The entity's active state at this moment decides whether it starts in the enabled list
        // or the disabled set.
        entityList.RegisterEntity(newEntity);
    }

    public void UnregisterEntity(Entity existingEntity)
    {
        // The list is found by searching authoritative, then submissive; an entity in neither is
        // handed to the orphan list, which warns if it is not there either.
        var listType = authoritives.Contains(existingEntity) ? Type.Authoritative
            : submissives.Contains(existingEntity) ? Type.Submissive
            : Type.Orphan;
            
        var entityList = GetListFromType(listType);
        entityList.UnregisterEntity(existingEntity);
    }

    public bool ContainsActive(Entity existingEntity)
    {
        // Counts enabled membership only, whereas Contains also counts disabled entities.
        return authoritives.EnabledContains(existingEntity)
            || submissives.EnabledContains(existingEntity)
            || orphans.EnabledContains(existingEntity);
    }

    public bool Contains(Entity existingEntity)
    {
        return authoritives.Contains(existingEntity)
            || submissives.Contains(existingEntity)
            || orphans.Contains(existingEntity);
    }

    public void Clear()
    {
        authoritives.Clear();
        submissives.Clear();
        orphans.Clear();
    }

    // List of entities that were known to be enabled at frame update start. This is used as a filter of enabled entities
    // so that calling code can avoid calling IsObjectActive.
    public void GetKnownActiveEntities<T>(ICollection<T> resultsOut) where T : Entity
    {
        authoritives.GetKnownActiveEntities<T>(resultsOut);
        submissives.GetKnownActiveEntities<T>(resultsOut);
        orphans.GetKnownActiveEntities<T>(resultsOut);
    }

    // Physical world updated at fixed period for deterministic behavior
    public void FixedUpdate(float elapsed)
    {
        if (IsServer)
        {
            // Server block labels carry an S prefix that the client labels lack, and each label is
            // passed the list's enabled count.
            using (AnomalyScript.Detector.Block("SAuthoritatives", authoritives.EnabledEntities.Count))
            {
                for (int i = 0; i < this.authoritives.EnabledEntities.Count; i++)
                {
                    var entity = this.authoritives.EnabledEntities[i];
                    
                    // Stopwatches are optional per entity and are timed only here, around the four
                    // server-side authoritative update calls.
                    if (entity.StopWatchSAuthorativesTotal != null)
                    {
                        entity.StopWatchSAuthorativesTotal.Start();
                    }
                        
                    if (entity.StopWatchSAuthorativesMax != null)
                    {
                        entity.StopWatchSAuthorativesMax.Start();
                    }

                    // Server order for every type: EarlyFixedUpdate, the type-specific update,
                    // ServerFixedUpdate, then LateFixedUpdate.
                    entity.EarlyFixedUpdate(elapsed);
                    entity.AuthoritativeFixedUpdate(elapsed);
                    entity.ServerFixedUpdate(elapsed);
                    entity.LateFixedUpdate(elapsed);
                    
                    if (entity.StopWatchSAuthorativesTotal != null)
                    {
                        entity.StopWatchSAuthorativesTotal.Stop();
                    }

                    if (entity.StopWatchSAuthorativesMax != null)
                    {
                        entity.StopWatchSAuthorativesMax.Stop();
                    }
                }
            }
            using (AnomalyScript.Detector.Block("SSubmissives", submissives.EnabledEntities.Count))
            {
                for (int i = 0; i < this.submissives.EnabledEntities.Count; i++)
                {
                    var entity = this.submissives.EnabledEntities[i];
                    entity.EarlyFixedUpdate(elapsed);
                    entity.SubmissiveFixedUpdate(elapsed);
                    entity.ServerFixedUpdate(elapsed);
                    entity.LateFixedUpdate(elapsed);

                }

            }
            using (AnomalyScript.Detector.Block("SOrphans", orphans.EnabledEntities.Count))
            {
                for (int i = 0; i < this.orphans.EnabledEntities.Count; i++)
                {
                    var entity = this.orphans.EnabledEntities[i];
                    entity.EarlyFixedUpdate(elapsed);
                    entity.OrphanFixedUpdate(elapsed);
                    entity.ServerFixedUpdate(elapsed);
                    entity.LateFixedUpdate(elapsed);
                }

            }
        }
        else 
        {
            // On a client the three lists run in the same order, but ServerFixedUpdate is never
            // called and no stopwatches are timed.
            using (AnomalyScript.Detector.Block("Authoritatives", authoritives.EnabledEntities.Count))
            {
                for (int i = 0; i < this.authoritives.EnabledEntities.Count; i++)
                {
                    var entity = this.authoritives.EnabledEntities[i];
                    entity.EarlyFixedUpdate(elapsed);
                    entity.AuthoritativeFixedUpdate(elapsed);
                    entity.LateFixedUpdate(elapsed);
                }

            }
            using (AnomalyScript.Detector.Block("Submissives", submissives.EnabledEntities.Count))
            {
                for (int i = 0; i < this.submissives.EnabledEntities.Count; i++)
                {
                    var entity = this.submissives.EnabledEntities[i];
                    entity.EarlyFixedUpdate(elapsed);
                    entity.SubmissiveFixedUpdate(elapsed);
                    entity.LateFixedUpdate(elapsed);

                }

            }
            using (AnomalyScript.Detector.Block("Orphans", orphans.EnabledEntities.Count))
            {
                for (int i = 0; i < this.orphans.EnabledEntities.Count; i++)
                {
                    var entity = this.orphans.EnabledEntities[i];
                    entity.EarlyFixedUpdate(elapsed);
                    entity.OrphanFixedUpdate(elapsed);
                    entity.LateFixedUpdate(elapsed);
                }
            }
        }
    }

    // Render updates can occur any time between LateFixedUpdate and it's next fixed update.
    public void Update(float elapsed)
    {
        // Orphans get no FrameUpdate; only authoritative and then submissive entities are
        // frame-updated.
        for (int i = 0; i < this.authoritives.EnabledEntities.Count; i++)
        {
            this.authoritives.EnabledEntities[i].FrameUpdate(elapsed);
        }

        for (int i = 0; i < this.submissives.EnabledEntities.Count; i++)
        {
            this.submissives.EnabledEntities[i].FrameUpdate(elapsed);
        }
    }

    /// <summary>
    /// Copies the enabled and disabled counts of each list into the caller's stats struct, which is
    /// passed by ref so the writes land in the caller's value.
    /// </summary>
    public void ReadStats(ref EntityHandler.Stats stats)
    {
        stats.AuthorativeEnabled = this.authoritives.EnabledEntities.Count;
        stats.AuthorativeDisabled = this.authoritives.DisabledEntities.Count;
        stats.SubmissiveEnabled = this.submissives.EnabledEntities.Count;
        stats.SubmissiveDisabled = this.submissives.DisabledEntities.Count;
        stats.OrphanEnabled = this.orphans.EnabledEntities.Count;
        stats.OrphanDisabled = this.orphans.DisabledEntities.Count;
    }

    private EntityList GetListFromType(Type listTypeToGet)
    {
        // Any value other than Authoritative or Submissive maps to the orphan list.
        return listTypeToGet == Type.Authoritative ? this.authoritives
             : listTypeToGet == Type.Submissive ? this.submissives
             : this.orphans;
    }
}
