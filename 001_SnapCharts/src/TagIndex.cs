using System.Collections.Generic;

/// <summary>
/// Entities by tag. An entity is filed under the tags it reports when added, and removing it
/// takes it out of those same tags even if its tags have changed since.
/// </summary>
public class TagIndex
{
    readonly Dictionary<string, HashSet<Entity>> byTag = new Dictionary<string, HashSet<Entity>>();
    readonly Dictionary<Entity, List<string>> tagsOf = new Dictionary<Entity, List<string>>();

    public void AddToIndex(Entity e)
    {
        RemoveFromIndex(e);
        var tags = new List<string>();
        e.GetTags(tags);
        tagsOf[e] = tags;
        foreach (string tag in tags)
        {
            HashSet<Entity> set;
            if (!byTag.TryGetValue(tag, out set))
            {
                set = new HashSet<Entity>();
                byTag[tag] = set;
            }
            set.Add(e);
        }
    }

    public void RemoveFromIndex(Entity e)
    {
        List<string> tags;
        if (!tagsOf.TryGetValue(e, out tags))
            return;
        tagsOf.Remove(e);
        foreach (string tag in tags)
        {
            HashSet<Entity> set;
            if (byTag.TryGetValue(tag, out set))
            {
                set.Remove(e);
                if (set.Count == 0)
                    byTag.Remove(tag);
            }
        }
    }
}
