/*
 * Replaces the log upload with a callback to check the text it is handed, and adds two entries to
 * the static problem reporter to read them back from the rendered report.
 */
using Copper;
using UnityEngine;
using Xunit;

/// <summary>
/// The services around bug and error reports: the log post and the record of network problems.
/// The payment and secure-trade tests are in TradePaymentFlowTests.cs.
/// </summary>
public class TradePaymentTests
{
    [Fact]
    public void LogPostCarriesTheRecentLogThroughTheUploadThatIsSetUp()
    {
        FrameLoop.Frame();
        var watcher = new GameObject("LogWatcher").AddComponent<LogWatcher>();
        try
        {
            Assert.Same(watcher, LogWatcher.Instance);
            Debug.Log("engine started");
            Debug.LogWarning("low fuel");

            string url = null;
            // With no upload set up, the callback gets an ERROR: string instead of an address.
            watcher.CreateLogPost(u => url = u);
            Assert.StartsWith("ERROR:", url);

            string posted = null;
            // The override calls back with an address at once, so no network is used.
            watcher.PostLogContentOverride = (content, onUrl, user) =>
            {
                posted = content;
                onUrl("http://127.0.0.1/uploads/1");
            };
            watcher.CreateLogPost(u => url = u, "\n--- CHAT HISTORY: ---\nhello");
            Assert.Equal("http://127.0.0.1/uploads/1", url);
            Assert.Contains("engine started", posted);
            // Warnings are posted with a Warn: prefix.
            Assert.Contains("Warn: low fuel", posted);
            Assert.EndsWith("--- CHAT HISTORY: ---\nhello", posted);
        }
        finally
        {
            Object.Destroy(watcher.gameObject);
            FrameLoop.Frame();
        }
    }

    [Fact]
    public void NetworkProblemsAreKeptForTheErrorReport()
    {
        var host = new RegisteredHost { hostName = "nexus-1" };
        host.endpoints.Add("127.0.0.1:7777");
        NetworkProblemReporter.Report(host, "failed to connect to game server", true);
        NetworkProblemReporter.Report(null, "disconnected from game server: Quitting", false);

        Assert.True(NetworkProblemReporter.IsAnyReportPresent);
        // The reporter keeps earlier reports, so only the last two lines are checked: an error
        // entry is marked ERROR with its host, a non-error one info, and a null host shows as no
        // host.
        var lines = NetworkProblemReporter.RenderReport().TrimEnd().Split('\n');
        Assert.Contains("ERROR RegisteredHost(nexus-1", lines[lines.Length - 2]);
        Assert.EndsWith("failed to connect to game server", lines[lines.Length - 2].TrimEnd());
        Assert.Contains("info no host: disconnected from game server: Quitting", lines[lines.Length - 1]);
    }
}
