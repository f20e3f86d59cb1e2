/*
 * Runs a short-lived pooled trigger zone on the client that answers a trade offer from the unit
 * with otherShortId. Init records the expiry and arming times. The trigger callbacks track whether
 * the local player is inside and send a decline when the other unit exits. Update despawns the
 * trigger on timeout or when the local player entity is missing. It arms once the delay has passed
 * with the local player outside, and sends an accept when an armed trigger has the local player
 * inside. Each response is sent reliably to the server and despawns the trigger.
 */
using PathologicalGames;
using VeldeNia.Common;
using UnityEngine;

public class TradeTrigger : MonoBehaviour {
    private int otherShortId;
    private float killTime, armedTime;
    private bool isArmed, isLocalPlayerInside;

    /// <summary>
    /// This is the delay in seconds before the trigger can arm.
    /// </summary>
    public float ArmedTimeout = 0.1f;

    public static void Spawn(Vector3 position, int otherShortId, float timeout)
    {
        var pool = PoolManager.Pools["ClientOnly"];
        var t = pool.Spawn("TradeTrigger");
        t.GetComponent<TradeTrigger>().Init(position, otherShortId, timeout);
    }
    public static void Kill(TradeTrigger tradeTrigger)
    {
        var pool = PoolManager.Pools["ClientOnly"];
        // The IsSpawned check lets Kill be reached more than once, for example a timeout Kill
        // followed by SendResponseAndKill in the same Update.
        if(pool.IsSpawned(tradeTrigger.transform))
            pool.Despawn(tradeTrigger.transform);
    }

    /// <summary>
    /// Every field is reset here because the pool reuses instances.
    /// </summary>
    private void Init(Vector3 position, int otherShortId, float timeout)
    {
        transform.position = position;
        this.otherShortId = otherShortId;
        killTime = Time.time + timeout;
        // For example, at Time.time 50 with ArmedTimeout 0.1, the trigger can arm from 50.1 on.
        armedTime = Time.time + ArmedTimeout;
        isArmed = false;
        isLocalPlayerInside = false;
    }
    private void OnTriggerEnter2D(Collider2D collider)
    {
        if (!GameClient.Instance.IsClient)
            return;
        UnitScript unitScript = Entity.GetUnitScriptFromCollider(collider);
        
        if (unitScript == null)
        {
            Jot.Warn("collider", collider, "triggered trade collider but without a UnitScript");
            return;
        }
        
        if (unitScript == UnitScript.localPlayerUnitScript)
            isLocalPlayerInside = true;
    }
    private void OnTriggerExit2D(Collider2D collider)
    {
        if (!GameClient.Instance.IsClient)
            return;
        UnitScript unitScript = Entity.GetUnitScriptFromCollider(collider);

        if (unitScript == null)
        {
            Jot.Warn("collider", collider, "triggered trade collider but without a UnitScript");
            return;
        }

        if (unitScript == UnitScript.localPlayerUnitScript)
            isLocalPlayerInside = false;
        
        // The other trade party leaving the zone counts as a decline.
        if(unitScript.shortId == otherShortId)
            SendResponseAndKill(false);
    }
    private void SendResponseAndKill(bool accept)
    {
        GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerResponseSecureTrade(otherShortId, accept));
        Kill(this);
    }
    private void Update()
    {
        var now = Time.time;
        if(killTime < now || GameClient.Instance == null || GameClient.Instance.GetLocalPlayerRecord() == null || GameClient.Instance.GetLocalPlayerRecord().entity == null)
            Kill(this);
        // Arming requires the player to be outside, so a player already standing here at spawn
        // must leave and re-enter to accept.
        if (armedTime < now && !isLocalPlayerInside && !isArmed)
        {
            isArmed = true;
        }
        if (isArmed && isLocalPlayerInside)
        {
            SendResponseAndKill(true);
        }
    }
}
