/*
 * Building that opens the pilot school screen when docked and reports a pilot_school tag. OnDock
 * returns a task that completes when the screen closes, and OnDockComplete undocks the unit.
 */
using System.Collections.Generic;
using UnityEngine;
using PathologicalGames;
using VeldeNia.Common;

class PilotSchoolBuilding : Building
{
	UTask<string> task;

	protected override void Init(EntityParams initParams)
	{
		base.Init(initParams);

		task = null;
	}

	protected override UTask<string> OnDock()
	{
		// While an earlier school task is still open, docking returns null instead of a new task.
		if (task != null && !task.IsCompleted)
		{
			return null;
		}

		PlayerRecord pr = GameClient.Instance.GetLocalPlayerRecord();
		Pilot pilot = pr == null ? null : pr.GetPilot();

		// The bark is tried only for level 1 or below. If it shows, a faulted task is returned and
		// the screen stays closed.
		if (pilot != null && pilot.level <= 1 &&
			GameClient.Instance.ShowBarkSpeech("pilotSchool_beginner", "sergeant"))
		{
			return UTask<string>.CreateFaultedT(null);
		}

		task = new UTask<string>(null);
		PlayerHud.Instance.OpenPilotSchool(null, () => task.CompleteResult(null));

		return task;
	}

	protected override void OnDockComplete(UnitScript dockedUnit)
	{
		Undock(dockedUnit);
	}

	public override bool HasTag(string tag)
	{
		return base.HasTag(tag) || tag == "pilot_school";
	}

	public override void GetTags(List<string> tags)
	{
		base.GetTags(tags);
		tags.Add("pilot_school");
	}

	public override string Title { get { return TextMachine.GetUI("pilot_school_title"); } }

	public override bool IsInteresting()
	{
		// Interesting if there is any available skill point.

		PlayerRecord pr = GameClient.Instance.GetLocalPlayerRecord();
		if (pr == null)
		{
			return false;
		}
		Pilot pilot = pr.GetPilot();
		if (pilot == null)
		{
			return false;
		}
		return pilot.skillPointsAvailable > 0;
	}
}
