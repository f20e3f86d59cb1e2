/*
 * Keeps a unit's spawn data so the unit can exist either as a live UnitScript or "freeze-dried"
 * with no instance, and recreates it on the server when needed. While no instance is attached,
 * Position and PreviousPosition come from the stored spawn values; once one is attached, they come
 * from the live object. Defrost asks the EntityHandler to create the entity with this reference as
 * owner, then reads Instance, so it relies on creation attaching the new unit here as
 * AdoptInstance does.
 */
using UnityEngine;
using Lidgren.Network;
using VeldeNia.Common;
using Copper;
using TDYR;

/// <summary>
/// The debugger shows the ToString result, such as "name(Frozen)".
/// </summary>
[System.Diagnostics.DebuggerDisplay("{ToString(), nq}")]
public class UnitReference
{
    public UnitScript Instance;
    public GameObject Prefab;
    public string TemplateName;
    public int TemplateNameHash;
    public string pendingAIMessage;
    public string pendingAISenderType;
    public bool PendingActivationFlag;

    // Frozen data
    Vector3 frozenPosition;
    float frozenRotation;
    SpawningTerritory frozenSubterritory;
    string frozenTerritoryName;
    NetBuffer frozenEntOptions;

    public UnitReference(
            GameBase gameBase,
            string templateName,
            NetBuffer entOptions,
            Vector3 position,
            float rotation = 0,
            string territoryName = null,
            SpawningTerritory subterritory = null,
            GameObject prefab = null)
    {
        frozenPosition = position;
        frozenRotation = rotation;
        frozenEntOptions = entOptions;
        frozenSubterritory = subterritory;
        frozenTerritoryName = territoryName;
        Prefab = prefab;

        TemplateName = templateName;
        // The hash is taken once here, so a null templateName throws at this point.
        TemplateNameHash = templateName.GetHashCode();

        // Only the server registers the reference in the grid, passing false here, while
        // AdoptInstance passes whether the instance is a PlayerScript.
        if (gameBase.IsServer)
        {
            GameServer gameServer = gameBase as GameServer;
            if (gameServer != null)
            {
                gameServer.AddUnitReferenceToGrid(this, false);
            }
        }

        this.pendingAIMessage = null;
        this.pendingAISenderType = null;
    }

    // empty constructor is needed for the NetBuffer.ReadObject thing in ActingControllerAI
    public UnitReference() { }

    /// <summary>
    /// ReferenceEquals skips Unity's overloaded null check, so a destroyed instance that is still
    /// referenced counts as thawed.
    /// </summary>
    public bool IsFreezeDried { get { return object.ReferenceEquals(Instance, null); } }
    public Vector3 Position { get { return IsFreezeDried ? frozenPosition : Instance.transform.position; } }
    /// <summary>
    /// A frozen unit has no movement history, so its stored position, reduced to XY, stands in.
    /// </summary>
    public Vector2 PreviousPosition { get { return IsFreezeDried ? frozenPosition.XY() :  Instance.PreviousPosition; } }
    public bool IsObjectActive { get { return !IsFreezeDried && Instance.IsObjectActive; } }

    public UnitScript Defrost(EntityHandler netMan, PeerId serverId)
    {
        netMan.AssertServer();

        // An already thawed unit is returned as is, with no second entity created.
        if (!IsFreezeDried) return Instance;

        // Every defrosted unit joins the AI team, whatever its earlier team was.
        Team team = Team.aiTeam;

        // create a new one.
        if (Prefab != null)
        {
            netMan.CreateEntityWithPrefab (
                Prefab,
                TemplateName,
                Position,
                0,
                frozenRotation,
                serverId,
                team,
                false,
                serverId,
                this,
                null,
                entOptions: frozenEntOptions
                );
        }
        else
        {
            netMan.CreateEntity (
                TemplateName,
                Position,
                0,
                frozenRotation,
                serverId,
                team,
                owningRef: this,
                artReplacement: null,
                entOptions: frozenEntOptions
                );
        }

        // debug code -- visualize where the spawn is
        if (netMan.gameBase.globals.drawDebugPointsForSpawns)
        {
            // Spawns during the initial world spawn draw in green and later ones in red, and each
            // line stays for 1000 seconds.
            bool isDuringServerStartup = GameServer.Instance.worldMaker != null && GameServer.Instance.worldMaker.IsDoingInitialSpawn();
            if (isDuringServerStartup)
            {
                Debug.DrawLine(this.Instance.transform.position, this.Instance.transform.position + new Vector3(0.2f, 0, 0), Color.green, 1000.0f);
            }
            else
            {
                Debug.DrawLine(this.Instance.transform.position, this.Instance.transform.position + new Vector3(0.2f, 0, 0), Color.red, 1000.0f);
            }
        }

        // The spawn territory is copied onto the instance only after creation, once Instance is
        // set.
        Instance.spawnSubterritory = frozenSubterritory;
        Instance.spawnTerritory = frozenTerritoryName;

        return Instance;
    }

    public void AdoptInstance(UnitScript newInstance)
    {
        newInstance.Reference = this;
        Instance = newInstance;
        // Fills in the template name, position and grid entry for a reference that was made empty,
        // but only on the server.
        if (string.IsNullOrEmpty(TemplateName) && newInstance.gameBase.IsServer)
        {
            TemplateName = newInstance.templateName;
            TemplateNameHash = newInstance.templateName.GetHashCode();
            frozenPosition = newInstance.transform.position;
            GameServer.Instance.AddUnitReferenceToGrid(this, newInstance is PlayerScript);
        }
    }

    public override string ToString()
    {
        return TemplateName + (IsFreezeDried ? "(Frozen)" : "(Thawed)");
    }

}
