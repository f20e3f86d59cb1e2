/*
 * Tracks registered entities split into an enabled list and a disabled set, and moves each one
 * between them as its Enabled and Disabled events fire. The enabled list is paired with a map from
 * entity to list index, so membership checks and removals take constant time. Removal swaps the
 * last entry into the freed slot, so list order is not stable. Clear and UnregisterEntity detach
 * the handlers that registration attaches.
 */
using VeldeNia.Common;
using System.Collections.Generic;

internal class EntityList
{
    public readonly HashSet<Entity> DisabledEntities = new HashSet<Entity>();
    public readonly List<Entity> EnabledEntities = new List<Entity>();

    // NOTE: Map from Entity -> Index into EnabledEntities
    private Dictionary<Entity, int> EnabledEntitiesMap = new Dictionary<Entity, int>();

    public void RegisterEntity(Entity newEntity)
    {
        // Registering an entity that is already in the enabled list throws, since the map's Add
        // rejects a duplicate key.
        if (newEntity.IsObjectActive)
        {
            AddEnabledEntity(newEntity);
        }
        else
        {
            DisabledEntities.Add(newEntity);
        }

        newEntity.Enabled += OnEntityEnabled;
        newEntity.Disabled += OnEntityDisabled;
    }

    public void UnregisterEntity(Entity existingEntity)
    {
        // Unregistering an unknown entity only warns; the removals below then do nothing beyond
        // RemoveEnabledEntity's own warning.
        if (!EnabledEntitiesMap.ContainsKey(existingEntity) && !DisabledEntities.Contains(existingEntity))
        {
            Jot.Warn("double-unregistering entity", existingEntity, this.GetHashCode());
        }

        RemoveEnabledEntity(existingEntity);
        DisabledEntities.Remove(existingEntity);
        existingEntity.Enabled -= OnEntityEnabled;
        existingEntity.Disabled -= OnEntityDisabled;
    }

    public void Clear()
    {
        for (int i = 0; i < EnabledEntities.Count; i++)
        {
            var entity = EnabledEntities[i];
            entity.Enabled -= OnEntityEnabled;
            entity.Disabled -= OnEntityDisabled;
        }

        foreach (Entity disabled in DisabledEntities)
        {
            disabled.Enabled -= OnEntityEnabled;
            disabled.Disabled -= OnEntityDisabled;
        }

        EnabledEntities.Clear();
        DisabledEntities.Clear();
        EnabledEntitiesMap.Clear();
    }

    public bool Contains(Entity entity)
    {
        return EnabledEntitiesMap.ContainsKey(entity) || DisabledEntities.Contains(entity);
    }

    public bool EnabledContains(Entity entity)
    {
        return EnabledEntitiesMap.ContainsKey(entity);
    }

    public void GetKnownActiveEntities<T>(ICollection<T> resultOut) where T : Entity
    {
        for (int i = 0; i < EnabledEntities.Count; i++)
        {
            // Entities that are not a T are skipped, and results are appended to resultOut without
            // clearing it.
            var entity = EnabledEntities[i] as T;
            if (entity != null)
            {
                resultOut.Add(entity);
            }
        }
    }

    private void OnEntityEnabled(Entity enabled)
    {
        AddEnabledEntity(enabled);
        DisabledEntities.Remove(enabled);
    }

    private void OnEntityDisabled(Entity disabled)
    {
        // Only an entity found in the enabled list is moved to the disabled set.
        if (RemoveEnabledEntity(disabled))
        {
            DisabledEntities.Add(disabled);
        }
    }

    private void AddEnabledEntity(Entity entity)
    {
        // note: enabledEntities.Count tells what the _index_ of the added item will be, because index starts at 0
        EnabledEntitiesMap.Add(entity, EnabledEntities.Count);
        EnabledEntities.Add(entity);
    }

    private bool RemoveEnabledEntity(Entity entity)
    {
        // find the index of the entity to remove
        int index;
        if (!EnabledEntitiesMap.TryGetValue(entity, out index))
        {
            Jot.Warn("double-removing enabled entity", entity);
            return false;
        }

        // perform a swap-and-pop remove, to avoid deleting from the middle of the list
        int lastIndex = EnabledEntities.Count - 1;
        // Example: removing A from [A, B, C] copies C into slot 0 and drops the last slot, giving
        // [C, B] with C mapped to 0.
        Entity lastEntity = EnabledEntities[lastIndex];
        EnabledEntities[index] = lastEntity;
        EnabledEntities.RemoveAt(lastIndex);

        // update the map
        EnabledEntitiesMap[lastEntity] = index;
        // Writing the moved entry before this removal keeps removal of the last element correct:
        // there lastEntity is the entity itself, and this Remove deletes the entry just rewritten.
        EnabledEntitiesMap.Remove(entity);
        return true;
    }
}
