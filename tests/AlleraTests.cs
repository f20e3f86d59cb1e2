using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Allera;
using AlleraServer;
using Backend;
using LitJson;
using Steamworks;
using UnityEngine;
using Xunit;

/// <summary>
/// The account service's client (Allera.Api, set up as SBABackendAllera sets it up) against the
/// service's stand-in, driven by the frame loop.
/// </summary>
public class AlleraTests : IDisposable
{
    class CoroutineContext : MonoBehaviour { }

    const string Key = "test-key";
    readonly AccountService service = new AccountService(0, Key);
    readonly GameObject portable = new GameObject("Allera");
    readonly Api api;

    public AlleraTests()
    {
        service.AddNexus("nexus-1", 7777, "319", 50);
        api = new Api(service.Url, portable.AddComponent<CoroutineContext>());
        api.SecretKey = Key;
    }

    public void Dispose()
    {
        SteamStandIn.SignOut();
        UnityEngine.Object.Destroy(portable);
        FrameLoop.Frame();
        service.Dispose();
    }

    static void Wait(UTask task)
    {
        var clock = Stopwatch.StartNew();
        while (!task.IsCompleted)
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "the request did not complete: " + task);
            FrameLoop.Frame();
        }
    }

    static void Succeeds(UTask task)
    {
        Wait(task);
        Assert.False(task.IsFaulted, "faulted: " + task.Fault);
    }

    static T Result<T>(UTask<T> task)
    {
        Succeeds(task);
        return task.Result;
    }

    static AlleraException Fault(UTask task)
    {
        Wait(task);
        Assert.True(task.IsFaulted);
        return Assert.IsType<AlleraException>(task.Fault);
    }

    /// <summary>What the game sends for the Steam user (ExternalAuthServiceSteam): the ticket in hex, "_", the app id.</summary>
    static string SteamTicket()
    {
        var bytes = new byte[1024];
        uint size;
        Assert.NotEqual(HAuthTicket.Invalid, SteamUser.GetAuthSessionTicket(bytes, bytes.Length, out size));
        return BitConverter.ToString(bytes, 0, (int)size).Replace("-", "") + "_" + SteamUtils.GetAppID();
    }

    [Fact]
    public void PasswordLoginRefusesUnknownUsersAndWrongPasswordsAndLetsASignedUpAccountIn()
    {
        Assert.True(Fault(api.Login("Ann", "secret")).Contains("user_missing"));

        var signup = Result(api.CreateUser("Ann", "secret", "ann@example.org", null, null));
        Assert.False(signup.IsQueueToken);
        Assert.True(signup.Account.UserId.IsValid);
        Assert.False(string.IsNullOrEmpty(signup.Account.SessionTicket));

        var wrong = Fault(api.Login("Ann", "Secret"));
        Assert.True(wrong.Contains("password_wrong"));
        Assert.False(wrong.Contains("user_missing"));

        var login = Result(api.Login("ann", "secret"));
        Assert.Equal(signup.Account.UserId, login.Account.UserId);
        Assert.Equal("Ann", login.Account.Username);
        var nexus = Assert.Single(login.Account.NexusServers);
        Assert.Equal(new[] { "127.0.0.1:7777" }, nexus.ips);
        Assert.Equal(ServerRole.Nexus, nexus.role);
        Assert.Equal("319", nexus.protocolVersion);
    }

    [Fact]
    public void SteamLoginAnswersUserMissingUntilASignUpBindsTheSteamUserAndFailsWithoutATicket()
    {
        Assert.True(Fault(api.LoginExternalAuth(AuthBackends.STEAM, null)).Contains("steam_auth_failed"));

        SteamStandIn.SignIn(76561197960287930UL, "Pilot", 480);
        Assert.True(Fault(api.LoginExternalAuth(AuthBackends.STEAM, SteamTicket())).Contains("user_missing"));

        var signup = Result(api.CreateUser("Pilot", "generated", "generated-steam@example.org", AuthBackends.STEAM, SteamTicket()));
        Assert.Equal("76561197960287930", signup.Account.SteamId);

        var login = Result(api.LoginExternalAuth(AuthBackends.STEAM, SteamTicket()));
        Assert.Equal(signup.Account.UserId, login.Account.UserId);
        Assert.Equal("Pilot", login.Account.Username);
    }

    [Fact]
    public void ASavedCharacterAndAGivenItemComeBackToTheAccount()
    {
        var account = Result(api.CreateUser("Bea", "secret", "bea@example.org", null, null)).Account;
        // as Persist.OnLoginOrRegister hands the session to the backend
        api.CurrentSessionId = account.SessionTicket;
        api.CurrentUserId = account.UserId;

        Assert.Equal(account.UserId, Result(api.GetSelf()).UserId);

        var character = new Allera.Character { id = "plane-1", type = "fighter", name = "Bea's plane" };
        character.items.Add(new AlleraPlafabExchange.Item { _id = "gun-1", _class = "gun", displayname = "Gun" });
        character.characterdata["level"] = "3";
        character.statistics["kills"] = 12;
        Succeeds(api.SaveCharacter(account.UserId, character));

        var loaded = Result(api.LoadCharacter(account.UserId, "plane-1"));
        Assert.Equal("fighter", loaded.type);
        Assert.Equal("Bea's plane", loaded.name);
        Assert.Equal("gun", loaded.items.Single()._class);
        Assert.Equal("3", loaded.characterdata["level"]);
        Assert.Equal(12, loaded.statistics["kills"]);

        var data = new JsonData();
        data["item_id"] = "playerclass_bomber";
        Succeeds(api.GiveUserItem(account.UserId, new Allera.Item { ItemId = "item-1", Tags = new[] { "unlock" }, Data = data }, "test"));
        var item = Result(api.GetUserInventory(account.UserId)).Single();
        Assert.True(item.HasTag("unlock"));
        Assert.Equal("playerclass_bomber", item.Data.GetChildS("item_id"));
    }
}
