/*
 * Two serializable settings types: an angular offset and a named spawn parameter whose mod adds
 * to, subtracts from or sets a value.
 */
using UnityEngine;
using VeldeNia.Common;

[System.Serializable]
public class AngularOffsetParams {
    public float angle;
    public float distance;
    public bool isRelative;
    public bool isContinuous;

}

[System.Serializable]
public class SpawnParam
{
    // same as in validator
    public string type;
    public string name;
    public VariableChangeCode mod;
    public int value;
}
