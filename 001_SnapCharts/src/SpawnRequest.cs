using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pooled msg container for unit spawning.
/// </summary>
/// This object groups all the important info about Spawn requests
/// and then gets re-created by Action handling the requests. 
/// This way we can immediatelly destroy the source GO without 
/// stopping the Coroutine and without losing the spawn data.
/// Because all data from original GO destroying the GO afterwards is safe.
public class SpawnRequest
{
    public UnitScript sourceUnit;
    public Vector3 sourcePosition;
    public float sourceRotation;
    public int sourceShortId;

    public string templateName;
    public int number;
    public float angle;
    public float distance;
    public bool isAngleRelative;
    public float addRotationToSpawned;

    public Dictionary<string, int> vars;
    public Team team;
    public ArtReplacementConfig artReplacement;

    /// <summary>
    /// Valid only while the source object still exists and still carries the shortId captured at
    /// request time, so a reused id slot or a replaced unit reads as invalid.
    /// </summary>
    public bool IsValid { get { return sourceUnit != null && sourceUnit.shortId == sourceShortId; } }

    protected SpawnRequest(){}

    /// <summary>
    /// src must not be null here: its transform, rotation and shortId are read before any null
    /// check.
    /// </summary>
    public static SpawnRequest Get(UnitScript src, string name, int num, float ang, float dist, bool isAngleRelative, Dictionary<string, int> vars, Team teamOverride = null)
    {
        SpawnRequest msg = Get();
        msg.sourceUnit = src;
        // Position, rotation and id are copied now so spawning can use them after the source
        // GameObject is destroyed.
        msg.sourcePosition = src.transform.position;
        msg.sourceRotation = src.currentRotation;
        msg.sourceShortId = src.shortId;
        msg.templateName = name;
        msg.number = num;
        msg.angle = ang;
        msg.distance = dist;
        msg.isAngleRelative = isAngleRelative;
        msg.addRotationToSpawned = 0f;
        msg.vars = vars;
        // A null override falls back to the source's team at request time.
        msg.team = teamOverride != null ? teamOverride : src.team;
        msg.artReplacement = src != null ? src.GetArtReplacement() : null;
        return msg;
    }

    /// <summary>
    /// Same as the angle/distance overload, but also carries the offset's extra rotation for
    /// spawned units.
    /// </summary>
    public static SpawnRequest Get(UnitScript src, string name, int num, OffsetConfig offset, Dictionary<string, int> vars, Team teamOverride = null)
    {
        SpawnRequest msg = Get(src, name, num, offset.angle, offset.distance, offset.isRelative, vars, teamOverride);
        msg.addRotationToSpawned = offset.addRotation;
        return msg;
    }

    static List<SpawnRequest> m_msgInfoPool = new List<SpawnRequest>(40);

    /// <summary>
    /// Takes from the end of the list so removal does not shift the other elements; an empty pool
    /// allocates a new instance.
    /// </summary>
    static SpawnRequest Get()
    {
        SpawnRequest msgInfo;
        if (m_msgInfoPool.Count == 0)
        {
            msgInfo = new SpawnRequest();
        }
        else
        {
            int last = m_msgInfoPool.Count;
            msgInfo = m_msgInfoPool[last - 1];
            m_msgInfoPool.RemoveAt(last - 1);
        }
        return msgInfo;
    }

    /// <summary>
    /// Fields are not cleared here; every public Get overwrites them all before handing the object
    /// out again.
    /// </summary>
    public static void Put(SpawnRequest msgInfo)
    {
        m_msgInfoPool.Add(msgInfo);
    }
}

public struct DamagePair
{
    public float physical;
    public float elemental;
    public DamagePair(float p, float e)
    {
        physical = p;
        elemental = e;
    }
    public override string ToString()
    {
		return string.Format("DamagePair({0}, {1})", physical, elemental);
    }
}
