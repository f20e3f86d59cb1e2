using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The trigger on the "bashCollider" child of a plane, switched on for the bash maneuver. The
/// local player's client reports each other unit it rams, once per bash, to the server, which
/// assesses the damage.
/// </summary>
public class BashColliderScript : MonoBehaviour
{
    [HideInInspector]
    public float Damage;
    [HideInInspector]
    public string ManeuverID;

    UnitScript owner;
    readonly HashSet<UnitScript> hitThisBash = new HashSet<UnitScript>();

    void Awake()
    {
        owner = GetComponentInParent<UnitScript>();
    }

    /// <summary>
    /// The collider is switched on at the start of each bash.
    /// </summary>
    void OnEnable()
    {
        hitThisBash.Clear();
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        if (owner == null || owner != UnitScript.localPlayerUnitScript || !GameClient.IsConnected)
        {
            return;
        }
        UnitScript target = Entity.GetUnitScriptFromCollider(other);
        if (target == null || target == owner || target.team == owner.team || !hitThisBash.Add(target))
        {
            return;
        }
        GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReportUnitDamage(
            owner.shortId, target.shortId, ManeuverID.GetReliableHash(), EffectType.Bash, 0f, 0f, Damage, target.transform.position));
    }
}
