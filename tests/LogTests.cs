/*
 * Tests log handling: today's file in the app's data folder, reading it back while the logger
 * holds it open, and changing the minimum level. It also covers uploading every log file to the
 * backend, the debug console relaying between flasher, websocket and backend, and the WithCaller
 * enricher. ReadlogfileUntil reads through the service repeatedly, because a line logged just
 * before may not be in the file yet. Marker strings from fresh GUIDs keep lines from other runs in
 * the same day's file from matching.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.Json.Nodes;
using FlasherSimulator;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using WelvaNia.Models;
using WelvaNia.Services;
using WelvaNia.Services.Internal;

namespace FlasherApp.Tests;

/// <summary>Log files and the debug console.</summary>
public class LogTests
{
    /// <summary>
    /// Uses the local date, as the name of today's file does.
    /// </summary>
    private static string TodaysLogFile(AppSession session) => Path.Combine(session.DataFolder, $"WelvaNia{DateTime.Now:yyyyMMdd}.log");

    /// <summary>An older log file, as a former day's run left it.</summary>
    private static string OlderLogFile(AppSession session)
    {
        // Its name sorts before today's, and its line is found again in the upload.
        var path = Path.Combine(session.DataFolder, "WelvaNia20240101.log");
        File.WriteAllText(path, "2024-01-01 10:00:00.000 +00:00 [INF] an older day\n");
        return path;
    }

    /// <summary>Reads the log file through the app until the logger wrote the text into it.</summary>
    private static async Task<string> ReadlogfileUntil(IFlasherService flasher, string text)
    {
        // Once the 10 s deadline passes with the text still absent, the assertion fails the test.
        var end = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            var log = await flasher.Readlogfile();
            if (log.Contains(text))
                return log;
            Assert.True(DateTime.UtcNow < end, $"The log file never showed \"{text}\"");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task TheStartLogsToTheDaysFileAndAnErrorLevelKeepsDebugLinesOut()
    {
        await using var session = await AppSession.StartAsync();
        var flasher = session.Flasher;
        var marker = Guid.NewGuid().ToString("N");

        Log.Debug($"{marker} debug at the start's level");
        // Read while the logger keeps the file open for writing.
        await ReadlogfileUntil(flasher, $"{marker} debug at the start's level");
        Assert.True(File.Exists(TodaysLogFile(session)));

        try
        {
            // The level is shared by the process; finally restores Debug so later tests keep debug
            // lines.
            FlasherServiceProvider.SetLoggingLevel(LogEventLevel.Error);
            Log.Debug($"{marker} debug at error level");
            Log.Error($"{marker} error at error level");
            var text = await ReadlogfileUntil(flasher, $"{marker} error at error level");
            Assert.DoesNotContain($"{marker} debug at error level", text);
        }
        finally
        {
            FlasherServiceProvider.SetLoggingLevel(LogEventLevel.Debug);
        }
    }

    [Fact]
    public async Task GetLastLogfileGivesTheNewestLogFile()
    {
        await using var session = await AppSession.StartAsync();
        // Written first, so two files exist and today's must be picked as the newest.
        OlderLogFile(session);

        Assert.Equal(TodaysLogFile(session), await session.Flasher.GetLastLogfile());
    }

    [Fact]
    public async Task UploadLogFilesToBackendSendsEachFileWithItsDateAndEndsWithANetworkFaultWhenTheBackendIsDown()
    {
        await using var session = await AppSession.StartAsync();
        Assert.Equal(FlasherErrorType.ERR_OK, await session.ConnectAsync());
        OlderLogFile(session);
        // Waits until the connect line is in today's file, so the upload carries it.
        await ReadlogfileUntil(session.Flasher, "Flasher CS1001 connected");

        // ToList waits for completion; one emission per file, as position over total.
        var progress = await session.Flasher.UploadLogFilesToBackend().Select(ui => (ui.Progress, ui.ProgressStr)).ToList();

        Assert.Equal([(0.5, "1/2"), (1.0, "2/2")], progress);
        var uploads = session.Backend!.LogUploads;
        // Older file first, each with the date from its file name.
        Assert.Equal(["2024-01-01", $"{DateTime.Now:yyyy-MM-dd}"], uploads.Select(upload => upload.Date));
        Assert.All(uploads, upload => Assert.Equal("CS1001", upload.Flasher));
        Assert.Contains("an older day", uploads[0].Content);
        Assert.Contains("Flasher CS1001 connected", uploads[1].Content);

        await session.Backend.StopAsync();
        // With the backend down the upload fails with an IOException and a network error is shown.
        await Assert.ThrowsAsync<IOException>(() => session.Flasher.UploadLogFilesToBackend().ToTask());
        await session.ErrorShown("Network Connection fault");
    }

    [Fact]
    public async Task TheDebugConsoleRelaysFlasherLinesAndAdminCommandsUntilTheFlasherDisconnects()
    {
        const string sessionKey = "sess-CS1006";
        await using var session = await AppSession.StartAsync();
        var backend = session.Backend!;
        var sim = FlasherSimulation.Get("CS1006");
        Assert.Equal(FlasherErrorType.ERR_OK, await session.ConnectAsync("CS1006"));
        // Connecting CS1006 opens one websocket client under its session key.
        await AppSession.Until(() => backend.ConsoleClientCount(sessionKey) == 1);

        // A line from the flasher goes to the websocket (with the flasher and the session key) and to the backend.
        sim.SendDebugLine("boot done");
        // Each console message is JSON carrying the flasher name, the session key and the line.
        bool FromFlasher(string text) => backend.ConsoleMessages.Select(message => JsonNode.Parse(message.Json)!)
            .Any(json => (string?)json["name"] == "CS1006" && (string?)json["session_key"] == sessionKey && ((string?)json["message"])!.Contains(text));
        await AppSession.Until(() => FromFlasher("boot done"));
        await AppSession.Until(() => backend.GetConsoleLines("CS1006").Any(line => line.EndsWith("boot done")));

        // Only an admin's message is a command; the flasher's answer comes back the same way.
        await backend.SendConsoleMessageAsync(sessionKey, "guest", "guest command");
        await backend.SendConsoleMessageAsync(sessionKey, "admin", "status");
        await AppSession.Until(() => sim.ConsoleCommands.Contains("status"));
        // The guest's message never reaches the flasher.
        Assert.DoesNotContain("guest command", sim.ConsoleCommands);
        await AppSession.Until(() => FromFlasher("status: OK"));
        await AppSession.Until(() => backend.GetConsoleLines("CS1006").Any(line => line.EndsWith("status: OK")));
        // A command longer than one 512-byte read of the websocket arrives whole.
        var longCommand = "note " + new string('x', 500);
        await backend.SendConsoleMessageAsync(sessionKey, "admin", longCommand);
        await AppSession.Until(() => sim.ConsoleCommands.Contains(longCommand));

        // A command waiting at the backend comes with its reply to the next line.
        backend.QueueConsoleCommand("CS1006", "queued");
        sim.SendDebugLine("idle");
        await AppSession.Until(() => sim.ConsoleCommands.Contains("queued"));

        // Another flasher connected without a disconnect has a console of its own; the first one's closes.
        backend.Update(data => data["flashers"]!["CS1001"]!["response"]!["bt_debug"] = true);
        Assert.Equal(FlasherErrorType.ERR_OK, await session.ConnectAsync("CS1001"));
        await AppSession.Until(() => backend.ConsoleClientCount(sessionKey) == 0 && backend.ConsoleClientCount("sess-CS1001") == 1);
        FlasherSimulation.Get("CS1001").SendDebugLine("second flasher");
        await AppSession.Until(() => backend.ConsoleMessages.Any(message => message.SessionKey == "sess-CS1001" && message.Json.Contains("second flasher")));

        // Disconnecting closes the remaining console, with no error along the way.
        await session.Flasher.DisconnectFromFlasherBleDevice();
        await AppSession.Until(() => backend.ConsoleClientCount("sess-CS1001") == 0);
        Assert.Empty(session.Errors);
    }

    /// <summary>
    /// Keeps every event the logger emits, in order.
    /// </summary>
    private sealed class Sink : List<LogEvent>, ILogEventSink
    {
        public void Emit(LogEvent logEvent) => Add(logEvent);
    }

    [Fact]
    public void WithCallerAddsTheCallingMethodAndOnRequestItsFileAndLine()
    {
        var sink = new Sink();
        // Disposing each logger flushes it; both write to one sink, so the events sit at indexes 0
        // and 1.
        using (var logger = new LoggerConfiguration().Enrich.WithCaller().WriteTo.Sink(sink).CreateLogger())
            logger.Information("without file");
        using (var logger = new LoggerConfiguration().Enrich.WithCaller(includeFileInfo: true).WriteTo.Sink(sink).CreateLogger())
            logger.Information("with file");

        var method = $"{typeof(LogTests).FullName}.{nameof(WithCallerAddsTheCallingMethodAndOnRequestItsFileAndLine)}";
        // Caller is a string value, so ToString gives it in quotes.
        Assert.Equal($"\"{method}\"", sink[0].Properties["Caller"].ToString());
        Assert.Matches($@"^""{method} \(.*LogTests\.cs:\d+\)""$", sink[1].Properties["Caller"].ToString());
    }
}
