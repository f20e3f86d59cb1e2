/*
 * Runs the wrap-up screens shown after a player dies. Once the state is set to WaitingForStats,
 * the machine moves to ShowingStats as soon as death stats are available, whether they arrived
 * earlier or arrive later through OnDeathSummaryStatsReceived. When the summary window completes,
 * it moves on to ShowingPilotSchool. When pilot school completes, it returns to None and calls
 * ExitFlowCallback. hasDeathStats is cleared on leaving pilot school, so the next death has to
 * wait for fresh stats.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Compares states by enum value and hashes each state to its underlying integer.
/// </summary>
public class DeathWrapupEnumComparer : IEqualityComparer<DeathWrapupEnum>
{
    public bool Equals(DeathWrapupEnum a, DeathWrapupEnum b)
    {
        return a == b;
    }

    public int GetHashCode(DeathWrapupEnum obj)
    {
        return (int)obj;
    }
}

public class DeathWrapupStateMachine : SimpleStateMachine<DeathWrapupEnum>
{
    /// <summary>
    /// Invoked after the machine has already returned to None at the end of pilot school.
    /// </summary>
    public Action ExitFlowCallback;

    /// <summary>
    /// Tells the machine whether stats for the current death have arrived, since stats alone stays
    /// set from the previous death.
    /// </summary>
    private bool hasDeathStats;
    private PlayerDeathStats stats;
    private GameObject controller;

    /// <summary>
    /// Starts in None; the enter and exit handlers registered here drive every transition.
    /// </summary>
    public DeathWrapupStateMachine() : base(DeathWrapupEnum.None, new DeathWrapupEnumComparer())
    {
        this.AddOnEnter(DeathWrapupEnum.WaitingForStats, this.EnterWaitingForStats);
        this.AddOnEnter(DeathWrapupEnum.ShowingStats, this.EnterShowingStats);
        this.AddOnExit(DeathWrapupEnum.ShowingStats, this.ExitShowingStats);
        this.AddOnEnter(DeathWrapupEnum.ShowingPilotSchool, this.EnterShowingPilotSchool);
        this.AddOnExit(DeathWrapupEnum.ShowingPilotSchool, this.ExitShowingPilotSchool);
        this.AddOnEnter(DeathWrapupEnum.None, this.DoNothing);
    }

    public void OnDeathSummaryStatsReceived(PlayerDeathStats stats)
    {
        this.stats = stats;
        this.hasDeathStats = true;

        // In any other state the stats are only stored, and EnterWaitingForStats picks them up
        // later.
        if (this.CurrentState == DeathWrapupEnum.WaitingForStats)
        {
            this.ChangeState(DeathWrapupEnum.ShowingStats);
        }
    }

    private void DoNothing()
    {
    }

    private void EnterWaitingForStats()
    {
        PlayerHud.Instance.ShowCornerHud(false);
        // Covers the case where the stats arrived before this state was entered.
        if (this.hasDeathStats)
        {
            this.ChangeState(DeathWrapupEnum.ShowingStats);
        }
    }

    private void EnterShowingStats()
    {
        // This object owns the DeathSummary component and is destroyed when the machine leaves
        // ShowingStats.
        controller = new GameObject("DeathSummary Controller");
        var summary = controller.AddComponent<DeathSummary>();

        var newMenuRect = PlayerHud.Instance.OpenScrollingMenuPrefab(PlayerHud.Instance.genericLeftMenuPrefab);

        summary.DeathStats = stats;
        summary.PilotName = GameClient.Instance.GetLocalPlayerRecord().playerData.playerName;
        summary.Init(newMenuRect.GetComponent<UGUIGenericLeftMenu>());
        // Completing the summary advances the machine to pilot school.
        summary.OnComplete += OnDeathWindowComplete;

        UICoreFocusManager.Instance.AddToNewLayerAndFocus(
            newMenuRect.GetComponentInParent<UICoreControlGroup>(), 
            false);
    }

    void OnDeathWindowComplete()
    {
        this.ChangeState(DeathWrapupEnum.ShowingPilotSchool);
    }

    /// <summary>
    /// The summary's controller goes with the summary.
    /// </summary>
    private void ExitShowingStats()
    {
        if (controller != null)
        {
            GameObject.Destroy(controller);
            controller = null;
        }
    }

    private void EnterShowingPilotSchool()
    {
        PlayerHud.Instance.OpenPilotSchool(this.stats, this.OnPilotSchoolComplete);
    }

    private void OnPilotSchoolComplete()
    {
        // The state changes before the callback runs, so the exit handler has cleared
        // hasDeathStats and the callback sees None.
        this.ChangeState(DeathWrapupEnum.None);
        if (this.ExitFlowCallback != null)
        {
            this.ExitFlowCallback();
        }
    }

    private void ExitShowingPilotSchool()
    {
        this.hasDeathStats = false;
    }

    /// <summary>
    /// Compares the levels in the most recently received stats, which stay set after the flow ends.
    /// </summary>
    public bool DidPilotLevelUp()
    {
        return this.stats.pilotLevelAfter > this.stats.pilotLevelBefore;
    }
}
