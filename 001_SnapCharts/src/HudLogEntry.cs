/*
 * A HUD log line holding text, colour and the time since level load when created.
 */
using System.Collections.Concurrent;
using VeldeNia;
using VeldeNia.Common;

using UnityEngine;
using Jot = VeldeNia.Common.Jot;

public class HudLogEntry {
    public string text;
    public Color color;
    public float timestamp;
    public HudLogEntry(string t,Color c) { text = t; color = c; timestamp = Time.timeSinceLevelLoad; }
}
