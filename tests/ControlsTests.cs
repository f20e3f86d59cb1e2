using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

// A player at the keys (a rendering client that isn't the autopilot, its keys pressed through the
// Input stand-in): it chooses its plane with Return, flies and fires it by the default maps' keys, aims
// its gun with the mouse, rebinds, unbinds and resets the keys in the options, whose entries do what
// they say.
public class ControlsTests
{
    [Fact]
    public void APlayersKeysFlyAndFireThePlaneTheMouseAimsItsGunAndTheKeysAreReboundUnboundAndReset()
    {
        using (var world = new ChatTests.World())
        {
            PlayerRecord ace;
            using (var client = world.Join("61", "Ace", out ace, false))
            {
                // D turns it right (its heading grows), the left mouse button fires, Shift is its
                // superspeed and Space its maneuver, for the maneuver's energy
                var plane = (UnitScript)ace.entity;
                float heading = plane.currentRotation;
                world.TypeUntil(client, "<D 0.3>", () => Mathf.DeltaAngle(heading, plane.currentRotation) > 20f);
                world.TypeUntil(client, "<Mouse0 1>", () => plane.IsFiringMainGun);
                world.TypeUntil(client, "<LeftShift 1>", () => plane.SuperSpeedActive);
                world.TypeUntil(client, "<Space>", () => plane.getEnergy() < 0.8f);
                // the mouse aims: the pointer at the screen's right, then its left, turns the gun from
                // the heading toward it (east, 90, then west, 270), at most the plane's offset (30)
                foreach (var pointer in new[] { new { x = 1920, toward = 90f }, new { x = 0, toward = 270f } })
                {
                    client.Type("<mouse " + pointer.x + " 540>");
                    world.Pump(client, () => Mathf.Abs(Mathf.DeltaAngle(plane.getLimitedGunRotation(), Mathf.MoveTowardsAngle(plane.currentRotation, pointer.toward, 30f))) < 3f);
                }

                // the options' controls: firing rebound to K on its keyboard row, then its mouse row
                // unbound with the alternate key (Delete) and the options closed: K fires, the mouse doesn't
                Keys(world, client, "Escape", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow",
                    "Return", "Return", "DownArrow", "Return", "Return", "K");
                // (the row takes keys for three seconds at most)
                var rebound = DateTime.UtcNow.AddSeconds(3);
                world.Pump(client, () => DateTime.UtcNow > rebound);
                Keys(world, client, "Delete", "Escape", "Escape", "Escape", "Escape");
                world.TypeUntil(client, "<K 1>", () => plane.IsFiringMainGun);
                world.Pump(client, () => !plane.IsFiringMainGun);
                client.Type("<Mouse0 2>");
                var until = DateTime.UtcNow.AddSeconds(3);
                world.Pump(client, () => !plane.IsFiringMainGun && DateTime.UtcNow > until || plane.IsFiringMainGun);
                Assert.False(plane.IsFiringMainGun, client.Log);

                // the default maps again, the mouse's button too
                client.Type("/resetbindings");
                world.TypeUntil(client, "<Mouse0 1>", () => plane.IsFiringMainGun);
            }
        }
    }

    [Fact]
    public void TheOptionsOpenByTheirKeyAndTheirEntriesDoWhatTheySay()
    {
        using (var world = new ChatTests.World())
        {
            PlayerRecord ace;
            using (var client = world.Join("62", "Ace", out ace, false))
            {
                // return home: the server looks for a nexus to send the player to
                Keys(world, client, "Escape", "Return");
                world.Pump(client, () => world.Log.Contains("No nexus for Ace"));

                // the stats window and back; the main gun with a mouse automatic in controls, vertical
                // sync off and the next quality in graphics, half the volume in sound; then quit, which
                // keeps the preferences
                Keys(world, client, "Escape", "DownArrow", "DownArrow", "Return", "Escape",
                    "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "Return",
                    "DownArrow", "DownArrow", "DownArrow", "Return", "DownArrow", "Return", "Escape", "DownArrow", "Return",
                    "DownArrow", "DownArrow", "DownArrow", "DownArrow", "Return", "DownArrow", "DownArrow", "Return", "DownArrow", "Return", "Escape",
                    "DownArrow", "DownArrow", "Return", "Return", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "DownArrow", "Return", "Escape",
                    "DownArrow", "DownArrow", "DownArrow");
                client.Type("<Return>");
                Assert.True(client.Process.WaitForExit(10000));
                Assert.Contains("Quit requested", client.Log);
                var prefs = File.ReadAllText(Path.Combine(client.DataPath, "PlayerPrefs.txt"));
                Assert.Contains("pref-maingunshooting-rel\t1", prefs);
                Assert.Contains("options_vsync\t0", prefs);
                Assert.Contains("options_QualitySetting\t5", prefs);
                Assert.Contains("pref-sfx-master\t0.5", prefs);
                Assert.DoesNotMatch("no ui text for options_menu_(Manually|Automatic)", client.Log);
                Assert.DoesNotMatch(@"at (UGUIOptionsMenu|UGUIStatsMenu|UGUIPilotStatsMenu|UGUIPlaneStatsMenu|UGUIInventoryItemListItem)\.", client.Log);
            }
        }
    }

    /// <summary>The player presses the keys one after the other, a moment apart.</summary>
    static void Keys(ChatTests.World world, StartTests.Game client, params string[] keys)
    {
        foreach (var key in keys)
        {
            client.Type("<" + key + ">");
            var until = DateTime.UtcNow.AddSeconds(0.3);
            world.Pump(client, () => DateTime.UtcNow > until);
        }
    }
}
