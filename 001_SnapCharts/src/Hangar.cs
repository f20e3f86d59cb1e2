/*
 * A building that starts plane selection on docking, then docks and releases the next player plane
 * created.
 */
using System.Collections.Generic;
using Copper;
using VeldeNia.Common;
using UnityEngine;

public class Hangar : Building
{
    protected override UTask<string> OnDock()
    {
        return GameClient.Instance.StartHangarPlaneSelection();
    }
    protected override void OnDockComplete(UnitScript dockedUnit)
    {
        // The handler is added only after docking completes and removes itself in NewPlane, so it
        // runs once, for the next plane created.
        GameClient.Instance.OnPlayerPlaneCreated += NewPlane;
    }

    void NewPlane(UnitScript us)
    {
        EnsureNotAttemptingToDock(us);
        ForceDocked(us);
        GameClient.Instance.OnPlayerPlaneCreated -= NewPlane;
        Undock(us);
        Camera.main.GetComponent<CameraScript>().smoothTime = 0.7f;
    }

    public override bool HasTag(string tag)
    {
        return base.HasTag(tag) || tag == "hangar";
    }

    public override void GetTags(List<string> tags)
    {
        base.GetTags(tags);
        tags.Add("hangar");
    }

    public override string Title { get { return TextMachine.GetBuildingTitle("hangar"); } }
}
