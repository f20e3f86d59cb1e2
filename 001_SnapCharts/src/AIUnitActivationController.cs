/*
 * Decides on each server tick which AI units are live. Units inside a fixed circle around each
 * tracked player view have their whole family marked. Marked units that are inactive are then
 * woken, and units that were active but not marked are shut down by their configured deactivation
 * behaviour. ServerUpdate runs three phases in a required order: clear every unit's
 * PendingActivationFlag while collecting the active ones, set the flag by querying around each
 * player, then activate and deactivate by reading the flag. That flag is the state the phases
 * share, and activeAIUnits is rebuilt in the last phase for the count, index and debug accessors.
 */
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;

public class AIUnitActivationController
{
    private UnitGridList aiUnits;


    private List<Player> players = new List<Player>();


    /// <summary>
    /// Rebuilt in the apply phase of ServerUpdate with every unit that ends the tick active,
    /// including units still counting down or despawning.
    /// </summary>
    List<UnitScript> activeAIUnits = new List<UnitScript>();



    /// <summary>
    /// World-space radius of the query circle around each player view, also drawn by DebugDraw.
    /// </summary>
    static readonly float PLAYER_ACTIVATION_RADIUS = 20f;

    /// <summary>
    /// Scratch lists reused and cleared each tick so the update does not allocate new ones;
    /// QueryCircle fills this one through its ref parameter.
    /// </summary>
    List<UnitReference> queryResultsCache = new List<UnitReference>();


    /// <summary>
    /// Instances active at the start of the tick, checked against the flags after marking to choose
    /// which to deactivate.
    /// </summary>
    List<UnitScript> oldActivesCache = new List<UnitScript>();

    /// <summary>
    /// References to switch on this tick: inactive family members and frozen units found near a
    /// player.
    /// </summary>
    List<UnitReference> newActivesCache = new List<UnitReference>();

    public AIUnitActivationController(UnitGridList aiList)
    {
        aiUnits = aiList;
    }

    public void StartTrackingPlayer(Viewpoint viewToTrack)
    {
        players.Add(new Player(viewToTrack));
    }

    public void StopTrackingPlayer(Viewpoint viewToUntrack)
    {
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].Contains(viewToUntrack))
            {
                players.RemoveAt(i);
            }
        }
    }



    /// <summary>
    /// Pairs a tracked view with the UnitScript its FollowObject carries, which ServerUpdate
    /// compares with each green-team unit's root ancestor.
    /// </summary>
    struct Player
    {
        public bool IsOld;
        public UnitScript Unit;
        public Viewpoint View;
        public Player(Viewpoint view)
        {
            View = view;
            IsOld = false;
            Unit = null;
        }

        public bool Contains(Viewpoint view)
        {
            return view == View;
        }

        public void Update()
        {
            if (!IsOld) // first time only!
            {
                Unit = View.FollowObject == null ? null : View.FollowObject.GetComponent<UnitScript>();
                IsOld = true;
            }
        }

        public override string ToString()
        {
            return string.Format("AI Player(unit {0} view owner {1} {2})",
                Unit, View.Owner,
                View.IsValid == false ? "Invalid" : "Valid");
        }
    }

    public void ServerUpdate(GameServer serverOwner)
    {
        serverOwner.AssertServer();
        using (AnomalyScript.Detector.Block("OldActives"))
        {

            oldActivesCache.Clear();

            //find all old actives
            for (int i = 0; i < aiUnits.Count; i++)
            {
                var unit = aiUnits[i];
                // Clearing every flag first is what lets the marking phase use the flag to skip
                // units already handled for another player.
                unit.PendingActivationFlag = false;
                if (unit.IsObjectActive)
                {
                    oldActivesCache.Add(unit.Instance);
                }
            }
        }

        using (AnomalyScript.Detector.Block("NewActives"))
        { 
            // get all new wants to be actives
            newActivesCache.Clear();

            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                player.Update();

                Vector3 position = player.View.Position;

                queryResultsCache.Clear();

                aiUnits.QueryCircle(position, PLAYER_ACTIVATION_RADIUS, ref queryResultsCache);

                for (int j = 0; j < queryResultsCache.Count; j++)
                {
                    UnitReference unit = queryResultsCache[j];

                    // Already marked through another player or another family member this tick.
                    if (unit.PendingActivationFlag)
                    {
                        continue;
                    }

                    // A green-team unit that is not frozen wakes only when its root ancestor is
                    // the unit this player's view follows; frozen units skip this check and are
                    // always marked.
                    if (!unit.IsFreezeDried && unit.Instance.team == Team.greenTeam)
                    {
                        UnitScript root = unit.Instance.GetRootAncestor();

                        bool ancestorOwnedByPlayer = root != null && root == player.Unit;

                        if (!ancestorOwnedByPlayer)
                        {
                            continue;
                        }
                    }

                    MarkFamilyForActivation(unit);
                }
            }
        }

        using (AnomalyScript.Detector.Block("Apply"))
        {
            //activate all new units
            //deactivate units that were previously active but wern;t to become active

            activeAIUnits.Clear();

            // Activation adds woken non-frozen units to activeAIUnits, while defrosted units are
            // not added here.
            for (int i = 0; i < newActivesCache.Count; i++)
            {
                var target = newActivesCache[i];
                ActivateUnit(target, serverOwner);
            }

            for (int i = 0; i < oldActivesCache.Count; i++)
            {
                var target = oldActivesCache[i];

                // Still flagged after marking means a player is near it or its family, so it stays
                // active.
                if (target.Reference.PendingActivationFlag)
                {
                    activeAIUnits.Add(target);
                    continue;
                }

                float delayBeforeTravel = target.unitConfig.delayBeforeDeactivation;
                // True while either the unit or its root ancestor has been active for less than
                // delayBeforeDeactivation, which keeps the unit active; with a delay of 10, a root
                // at 4 and the unit at 30, the unit is kept.
                bool beenAliveForLongEnough = (target.GetRootAncestor().DurationActive < delayBeforeTravel || target.DurationActive < delayBeforeTravel);

                if (beenAliveForLongEnough)
                {
                    activeAIUnits.Add(target);
                    continue;
                }

                DeactivateUnit(target);
            }
        }
    }

    /// <summary>
    /// Asserts the server and reflects the list built by the last ServerUpdate.
    /// </summary>
    public int ActiveAIUnitCount
    {
        get
        {
            GameServer.Instance.AssertServer();
            return activeAIUnits.Count;
        }
    }

    public int AIUnitCount
    {
        get
        {
            return aiUnits.Count;
        }
    }

    public UnitScript GetActiveAIUnitAtIndex(int activeIndex)
    {
        return activeAIUnits[activeIndex];
    }

    /// <summary>
    /// Logs an error for each null slot in activeAIUnits and in aiUnits.
    /// </summary>
    public void AssertCurrentlyActiveUnits()
    {
        for (int i = 0; i < ActiveAIUnitCount; i++)
        {
            var active = GetActiveAIUnitAtIndex(i);
            if (active == null)
            {
                Jot.Error("Unit at index " + i + " was expected to be active but wasn't found");
            }
        }

        for (int j = 0; j < aiUnits.Count; j++)
        {
            var unit = aiUnits[j];
            if (unit == null)
            {
                Jot.Error("Unit at index " + j + " was expected to be storing a null reference");
            }
        }
    }

    /// <summary>
    /// Cyan crosses mark active units and yellow circles show each player's activation area.
    /// </summary>
    public void DebugDraw()
    {
        for (int i = 0; i < ActiveAIUnitCount; i++)
        {
            UnitScript entity = GetActiveAIUnitAtIndex(i);
            if (entity == null)
            {
                continue;
            }
            DebugPlus.DrawCross(entity.transform.position, Color.cyan);
        }

        for (int i = 0; i < players.Count; i++)
        {
            Vector3 position = players[i].View.Position;

            DebugPlus.DrawCircle(position, PLAYER_ACTIVATION_RADIUS, Color.yellow);
        }
    }

    /// <summary>
    /// Flags the unit and, when it is not frozen, every family member not on the player team;
    /// members already active are only flagged, while inactive ones are also queued in
    /// newActivesCache. Resetting delayDeactivationUntilTimeStamp to 0 cancels an ai_delayed
    /// countdown, so one started earlier does not finish while a player is near.
    /// </summary>
    void MarkFamilyForActivation(UnitReference unitToMark)
    {
        if (unitToMark.Instance != null)
        {
            unitToMark.Instance.delayDeactivationUntilTimeStamp = 0;
        }

        // A frozen unit is queued on its own, without walking a family.
        if (unitToMark.IsFreezeDried)
        {
            unitToMark.PendingActivationFlag = true;
            newActivesCache.Add(unitToMark);
            return;
        }

        IList<UnitScript> wholeFamily = unitToMark.Instance.GetWholeFamily();
        for (int i = 0; i < wholeFamily.Count; i++)
        {
            UnitReference unit = wholeFamily[i].Reference;

            if (unit.Instance.team == Team.playerTeam)
            {
                continue;
            }

            if (!unit.IsObjectActive)
            {
                newActivesCache.Add(unit);
            }
            unit.PendingActivationFlag = true;

            if (unit.Instance != null)
            {
                unit.Instance.delayDeactivationUntilTimeStamp = 0;
            }
        }
    }

    /// <summary>
    /// Frozen units are restored through Defrost with the server's entity handler and local peer
    /// id; others have their GameObject switched on and join activeAIUnits.
    /// </summary>
    void ActivateUnit(UnitReference unitToActivate, GameServer serverOwner)
    {
        if (unitToActivate.IsFreezeDried)
        {
            unitToActivate.Defrost(serverOwner.EntHand, serverOwner.LocalPeer.Id);
        }
        else
        {
            unitToActivate.Instance.gameObject.SetActive(true);
            unitToActivate.Instance.delayDeactivationUntilTimeStamp = 0;
            activeAIUnits.Add(unitToActivate.Instance);
        }
    }

    /// <summary>
    /// Green-team units always use despawn, whatever their config says. Every branch except
    /// deactivateAfterDelay and the final stage of ai_delayed puts the unit back in activeAIUnits,
    /// so it still counts as active this tick.
    /// </summary>
    void DeactivateUnit(UnitScript unitToDeactivate)
    {
        GameServer.Instance.AssertServer();

        if (unitToDeactivate.IsObjectActive == false)
        {
            Jot.Error("expected unit to be active but was", unitToDeactivate.IsObjectActive, ",", unitToDeactivate.gameObject.activeSelf);
        }

        var behavior = unitToDeactivate.team == Team.greenTeam ? DeactivationBehaviourEnum.despawn : unitToDeactivate.unitConfig.deactivationType;
        switch (behavior)
        {
            case DeactivationBehaviourEnum.deactivateAfterDelay:
                unitToDeactivate.gameObject.SetActive(false);
                break;
            case DeactivationBehaviourEnum.despawn:
                const float despawnDelay = 0f;

                unitToDeactivate.SelfDestructFromAI(despawnDelay, KillReason.DestroyedSelfDestruct);
                activeAIUnits.Add(unitToDeactivate);
                break;
            case DeactivationBehaviourEnum.ai_delayed:
                // First tick out of range: notify the controller, keep the unit active and start a
                // countdown of delayDeactivationForSeconds, or 1 second without a config; 5
                // seconds at Unix time 1000 gives a timestamp of 1005.
                if (unitToDeactivate.delayDeactivationUntilTimeStamp <= 0)
                {
                    IUnitController controller = unitToDeactivate.getController();
                    if (controller != null)
                    {
                        controller.OnDeactivation();
                    }
                    activeAIUnits.Add(unitToDeactivate);

                    int seconds = 1;
                    if (unitToDeactivate.unitConfig != null)
                    {
                        seconds = unitToDeactivate.unitConfig.delayDeactivationForSeconds;
                    }
                    unitToDeactivate.delayDeactivationUntilTimeStamp = Utils.GetUnixTime() + seconds;
                    break;
                }

                // Before the timestamp the unit stays active; once GetUnixTime reaches it, the
                // unit is switched off and the timestamp reset to 0.
                if (0 < unitToDeactivate.delayDeactivationUntilTimeStamp && Utils.GetUnixTime() < unitToDeactivate.delayDeactivationUntilTimeStamp)
                {
                    activeAIUnits.Add(unitToDeactivate);
                    break;
                }

                unitToDeactivate.gameObject.SetActive(false);
                unitToDeactivate.delayDeactivationUntilTimeStamp = 0;
                break;
            case DeactivationBehaviourEnum.never:
                activeAIUnits.Add(unitToDeactivate);
                break;
            default:
                throw new UnityException("unexpected deactivation type " + unitToDeactivate.unitConfig.deactivationType + " on " + unitToDeactivate);
        }
    }
}
