/*
 * Holds the id, start time and origin fields that BuffInstance.GetPersistData copies out.
 */
using System;
using VeldeNia.Common;
using UnityEngine;

public class BuffPersistData
{
    public string id;
    public DateTime startTime;
    public string startProcId;
    public string startCharacterId;
}
