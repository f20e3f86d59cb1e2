/*
 * Returns a pooled object to its pool once the local player's unit is farther than DespawnRadius.
 * With OnlyDespawnIfActivated, this happens only after the player has first come within
 * ActivateRadius since the last spawn. Distances are compared squared, and a missing local unit
 * counts as standing at the origin.
 */
using UnityEngine;

public class AutoDespawnOnLocalPlayerAway : MonoBehaviour
{
    public float ActivateRadius = 5.0f;
    public float DespawnRadius = 10.0f;
    public bool OnlyDespawnIfActivated = true;

    public string Pool = "ClientOnly";

    private bool isActive;

    void OnSpawned()
    {
        isActive = false;
    }

    private Vector3 FindLocalPlayerPosition()
    {
        UnitScript localUnit = UnitScript.localPlayerUnitScript;
        if (localUnit == null)
        {
            return Vector3.zero;
        }
        return localUnit.transform.position;
    }

    void Update()
    {
        float distance = (FindLocalPlayerPosition() - this.transform.position).sqrMagnitude;

        if (!isActive && distance < ActivateRadius * ActivateRadius)
        {
            isActive = true;
        }

        if (distance > DespawnRadius * DespawnRadius)
        {
            if (!OnlyDespawnIfActivated || isActive)
            {
                PathologicalGames.PoolManager.Pools[Pool].Despawn(transform);
            }
        }
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(transform.position, ActivateRadius);
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, DespawnRadius);
	}
}
