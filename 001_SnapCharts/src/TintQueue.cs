using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Short colour flashes on units' art, such as the flash of a unit the local player hits. A tint
/// is put on at the next Update and taken off once its time is up; a new tint on a unit replaces
/// the one it has. Units are found by short id among the local client's units; a unit that is gone
/// loses its tint.
/// </summary>
public class TintQueue
{
    class Tint
    {
        public int shortId;
        public Color color;
        public float duration;
        public float endTime;
        public bool applied;
    }

    readonly List<Tint> tints = new List<Tint>();

    public void AddTint(Color color, int shortId, float duration)
    {
        var tint = tints.Find(t => t.shortId == shortId);
        if (tint == null)
        {
            tint = new Tint { shortId = shortId };
            tints.Add(tint);
        }
        tint.color = color;
        tint.duration = duration;
        tint.applied = false;
    }

    public void Update()
    {
        if (tints.Count == 0 || GameClient.Instance == null || GameClient.Instance.EntHand == null)
        {
            return;
        }

        var now = Time.time;
        for (int i = tints.Count - 1; i >= 0; --i)
        {
            var tint = tints[i];
            var entity = GameClient.Instance.EntHand._lookupUnitNoRequest(tint.shortId);
            if (entity == null)
            {
                tints.RemoveAt(i);
                continue;
            }
            if (!tint.applied)
            {
                entity.ApplyArtTint(tint.color);
                tint.applied = true;
                tint.endTime = now + tint.duration;
            }
            else if (now >= tint.endTime)
            {
                entity.ApplyArtTint(Color.clear);
                tints.RemoveAt(i);
            }
        }
    }
}
