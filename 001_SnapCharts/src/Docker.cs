/*
 * A dock that pulls the local player's unit to a point on its rim when that unit enters its
 * trigger, then releases it a quarter second later with a damage boost. Three sets track each
 * unit's progress: attemptingToDock, docked, and undocking, which holds a cooldown timestamp. On
 * the server it also drops inventory items 120 seconds after they are added, and closes the dock
 * while an enemy is within EnemyRadius. Whenever the open or closed state changes, the client
 * animators are updated to match it.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using VeldeNia;
using VeldeNia.Common;

public class Docker : Entity {
    /// <summary>
    /// Stops a unit from sending a second dock request while its first is still in progress.
    /// </summary>
    HashSet<UnitScript> attemptingToDock = new HashSet<UnitScript>();
    HashSet<UnitScript> docked = new HashSet<UnitScript>();
    /// <summary>
    /// Maps each unit to the Time.time when its undock began; LateFixedUpdate drops the entry after
    /// 2 s, and until then OnTriggerEnter2D ignores the unit.
    /// </summary>
    Dictionary<UnitScript, float> undocking = new Dictionary<UnitScript, float>();
    public List<InventoryItem> inventory = new List<InventoryItem>();
    /// <summary>
    /// Holds an absolute Time.time deadline per item; an item added at time 30 expires once the
    /// time passes 150.
    /// </summary>
    public Dictionary<InventoryItem, float> expiration = new Dictionary<InventoryItem, float>();

    public float DockingRadius = 1.0f;
    private float EnemyRadius = 10f;

    Animator[] m_animators;

    protected override void Init(EntityParams initParams) {
        base.Init(initParams);

        // Only clients create the art and animators, so on the server m_animators stays null and
        // RenderDockable does nothing.
        if (initParams.Flags.Is(EntityFlags.IsClient)) {
            SetupArtObject("Docker", "Planes");
            m_animators = GetComponentsInChildren<Animator>();
        }
    }

    public void AddInventory(InventoryItem item) {
        // Adding an item that is already present is ignored, so its expiry deadline is not pushed
        // back.
        if (inventory.Contains(item))
            return;
        
        inventory.Add(item);
        expiration[item] = Time.time + 120.0f;
    }

    public void RemoveInventory(InventoryItem item) {
        if (!inventory.Contains(item))
            return;

        inventory.Remove(item);
        expiration.Remove(item);
    }

    public InventoryItem GetInventory(InventoryId id) {
        for (int i = 0; i < inventory.Count; ++i) {
            if (inventory[i].id == id)
                return inventory[i];
        }
        return null;
    }

    void OnTriggerEnter2D(Collider2D collider) {
        if (!isDockable)
            return;

        UnitScript us = GetUnitScriptFromCollider(collider);
        // Only the local player's unit can start docking here, and a unit that is docked, docking
        // or in its undock cooldown is ignored.
        if(us == UnitScript.localPlayerUnitScript) {
            if (docked.Contains(us) || attemptingToDock.Contains(us) || undocking.ContainsKey(us))
            return;

            Vector3 dir = (us.transform.position - transform.position).normalized;
            // The dock point lies on a circle of DockingRadius around the dock, toward the unit: a
            // unit offset by (3,4,0) gives a direction of (0.6,0.8,0) and, with radius 1, a point
            // at dock position plus (0.6,0.8,0).
            Vector3 dockPos = dir * DockingRadius + transform.position;
            attemptingToDock.Add(us);
            us.doDock(dockPos, Utils.RotationFromDirection(dir), OnDocked, this);
        }
    }

    void OnDocked(UnitScript us) {

    }

    public override void LateFixedUpdate(float elapsed) {
        base.LateFixedUpdate(elapsed);

        // No undock happens while the scrolling menu is open.
        if (docked.Count > 0 && UnitScript.localPlayerUnit != null && !PlayerHud.Instance.IsScrollingMenuOpen) {
            UnitScript us = UnitScript.localPlayerUnit.GetComponent<UnitScript>();
            if (docked.Contains(us) && !undocking.ContainsKey(us)) {
                // The timestamp is recorded before the delayed release, so later updates in that
                // quarter second see the key and do not schedule a second undock.
                undocking[us] = Time.time;
                this.Delay(0.25f, () => {
                    attemptingToDock.Remove(us);
                    docked.Remove(us);
                    us.receiveExternalDamageBoost(1.5f, 20f);
                    us.unDock();
                });
            }
        }

        // Expired keys are collected first and removed afterward, because removing entries from a
        // Dictionary while enumerating it invalidates the enumerator.
        var it = undocking.GetEnumerator();
        var time = Time.time;
        m_tempRemoval.Clear();
        while (it.MoveNext()) {
            if ((time - it.Current.Value) > 2.0f)
                m_tempRemoval.Add(it.Current.Key);
        }

        for (int i = 0; i < m_tempRemoval.Count; ++i) {
            undocking.Remove(m_tempRemoval[i]);
        }

        // An item expires once its deadline is earlier than the current time; both lists are
        // updated together so they stay in step.
        if (gameBase.IsServer) {
            m_tempExpiredItems.Clear();
            var enumerator = expiration.GetEnumerator();
            while (enumerator.MoveNext()) {
                var current = enumerator.Current;
                if (current.Value < time) {
                    m_tempExpiredItems.Add(enumerator.Current.Key);
                }
            }

            for (int i = 0; i < m_tempExpiredItems.Count; ++i) {
                expiration.Remove(m_tempExpiredItems[i]);
                inventory.Remove(m_tempExpiredItems[i]);
            }

            CheckForNearbyEnemies();
        }
    }

    /// <summary>
    /// Setting the state by hand can be overridden at the server's next enemy check, which reopens
    /// the dock when no enemy is near and closes it when one is.
    /// </summary>
    public void SetDockable(bool dockable) {
        isDockable = dockable;
        RenderDockable();
    }

    bool isDockable = true;
    List<UnitScript> m_tempRemoval = new List<UnitScript>();
    List<InventoryItem> m_tempExpiredItems = new List<InventoryItem>();

    void CheckForNearbyEnemies() {
        // The check is throttled: the next one runs 1 s later while the dock is open and 3 s later
        // while it is closed, and RenderDockable is called only when the state flips.
        if (Time.time < nextCheck) return;
        var server = GameServer.Instance;

        UnitReference entity = server.ExistsUnitWithinBall(GameServer.IsEnemy, this.transform.position, EnemyRadius);

        if (entity != null && isDockable) {
            isDockable = false;
            RenderDockable();
        } else if (entity == null && !isDockable) {
            isDockable = true;
            RenderDockable();
        }

        nextCheck = Time.time + (isDockable ? 1 : 3);
    }

    void RenderDockable() {
        if( m_animators != null ) {
            for( int i = 0; i < m_animators.Length; ++i ) {
                m_animators[i].SetBool("closed", !isDockable);
            }
        }
    }

    float nextCheck = 0;
}
