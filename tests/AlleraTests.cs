/*
 * Runs SBABackendAllera against an AccountService created for each test, configured with the
 * service's URL and the shared key and holding one registered nexus. Each backend call returns a
 * UTask, which Wait finishes by pumping FrameLoop.Frame and fails after ten seconds. Succeeds and
 * Result then demand no fault, and Fault demands an AlleraException. Dispose signs Steam out,
 * destroys the object named Allera, runs one frame and disposes the service, so the next test
 * starts signed out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Allera;
using AlleraServer;
using Backend;
using Steamworks;
using UnityEngine;
using Xunit;

/// <summary>
/// Persist's backend (SBABackendAllera, set up as Persist sets it up from the connection config)
/// against the account service's stand-in, driven by the frame loop.
/// </summary>
public class AlleraTests : IDisposable
{
    const string Key = "test-key";
    /// <summary>
    /// Key goes both into the service and, as allera_key, into the api's config, so the two agree.
    /// </summary>
    readonly AccountService service = new AccountService(0, Key);
    readonly SBABackendAllera api = new SBABackendAllera();

    public AlleraTests()
    {
        service.AddNexus("nexus-1", 7777, "319", 50);
        var connection = new Dictionary<string, string> { { "allera_url", service.Url }, { "allera_key", Key } };
        api.Setup(null, true);
        api.SetConnectionConfig(connection, new GameConfig());
        api.SetSecretConfig(connection, new GameConfig());
    }

    public void Dispose()
    {
        SteamStandIn.SignOut();
        UnityEngine.Object.Destroy(GameObject.Find("Allera"));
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

    /// <summary>
    /// Assert.IsType needs the exact type, so a subclass of AlleraException also fails the test.
    /// </summary>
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
        // BitConverter writes the bytes as dash-separated uppercase hex, so the bytes 0x0A 0xFF
        // become 0AFF, and with app id 480 the result is 0AFF_480.
        return BitConverter.ToString(bytes, 0, (int)size).Replace("-", "") + "_" + SteamUtils.GetAppID();
    }

    [Fact]
    public void PasswordLoginRefusesUnknownUsersAndWrongPasswordsAndLetsASignedUpAccountIn()
    {
        Assert.True(Fault(api.Login("Ann", "secret")).Contains("user_missing"));

        var signup = Result(api.Signup("Ann", "secret", "ann@example.org", null, null));
        Assert.False(signup.IsQueueToken);
        Assert.True(signup.Account.UserId.IsValid);
        Assert.False(string.IsNullOrEmpty(signup.Account.SessionTicket));

        // Only the password's case differs, and the fault names password_wrong but not
        // user_missing, so the user was found.
        var wrong = Fault(api.Login("Ann", "Secret"));
        Assert.True(wrong.Contains("password_wrong"));
        Assert.False(wrong.Contains("user_missing"));

        // A lower-case username still logs in and Username comes back as signed up, so names match
        // regardless of case while passwords do not.
        var login = Result(api.Login("ann", "secret"));
        Assert.Equal(signup.Account.UserId, login.Account.UserId);
        Assert.Equal("Ann", login.Account.Username);
        // as Persist hands the session to the backend once logged in
        api.SetSessionTicket(login.Account.SessionTicket, login.Account.UserId);
        var nexus = Assert.Single(Result(api.GetSelf()).NexusServers);
        Assert.Equal(new[] { "127.0.0.1:7777" }, nexus.ips);
        Assert.Equal(ServerRole.Nexus, nexus.role);
        Assert.Equal("319", nexus.protocolVersion);
    }

    [Fact]
    public void SteamLoginAnswersUserMissingUntilASignUpBindsTheSteamUserAndFailsWithoutATicket()
    {
        Assert.True(Fault(api.LoginExternalAuth(AuthBackends.STEAM, null)).Contains("steam_auth_failed"));

        SteamStandIn.SignIn(76561197960287930UL, "Pilot", 480);
        // A valid ticket for a Steam user with no bound account answers user_missing.
        Assert.True(Fault(api.LoginExternalAuth(AuthBackends.STEAM, SteamTicket())).Contains("user_missing"));

        // Signing up with the Steam backend and a ticket binds that Steam user to the new account,
        // which the following login then finds.
        var signup = Result(api.Signup("Pilot", "generated", "generated-steam@example.org", AuthBackends.STEAM, SteamTicket()));
        Assert.False(signup.IsQueueToken);

        var login = Result(api.LoginExternalAuth(AuthBackends.STEAM, SteamTicket()));
        Assert.Equal(signup.Account.UserId, login.Account.UserId);
        Assert.Equal("Pilot", login.Account.Username);
    }
}
