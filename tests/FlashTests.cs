/*
 * Tests flashing, rescue, recovery and firmware updates against a simulated flasher and backend.
 * FlashJob starts a reactive job and hands it a Subject the job listens on for confirmations. It
 * records each UI emission with the service's flashing status at that moment, and answers a prompt
 * once its text shows with the button visible. Tests drive a job prompt by prompt with Confirm,
 * wait with End, then check the recorded steps, what the simulated flasher received and the
 * backend content. Firmware tests record progress with ProgressRecorder and compare the image the
 * flasher ended up with.
 */
using System.Reactive.Subjects;
using FlasherSimulator;
using WelvaNia.Models;
using WelvaNia.Models.App;
using Unit = System.Reactive.Unit;

namespace FlasherApp.Tests;

public class FlashTests
{
    /// <summary>What a flash job showed at one moment, with the app's flashing status then.</summary>
    sealed record Step(string ProcessName, string Message, string? ProgressStr, double Progress, bool Button, FlashingStatus Status, bool Active);

    /// <summary>Follows a job's emissions as a page does, and confirms when it waits for the user.</summary>
    sealed class FlashJob
    {
        /// <summary>
        /// Locked because emissions may arrive on another thread than the reads through Seen.
        /// </summary>
        readonly List<Step> seen = [];
        /// <summary>
        /// Handed to the job; each OnNext answers one prompt.
        /// </summary>
        public Subject<Unit> Continue { get; } = new();
        public Exception? Error { get; private set; }
        public bool Done { get; private set; }

        /// <summary>
        /// The job starts in the constructor; a failure sets Done as well, so End also returns for
        /// a failed job.
        /// </summary>
        public FlashJob(AppSession session, Func<Subject<Unit>, IObservable<UIControlElementsType>> start) =>
            start(Continue).Subscribe(
                ui => { lock (seen) seen.Add(new(ui.ProcessName, ui.Message, ui.ProgressStr, ui.Progress, ui.ButtonVisible, session.Flasher.m_FlashingStatus, session.Flasher.IsFlashingActive())); },
                ex => { Error = ex; Done = true; },
                () => Done = true);

        public Step[] Seen { get { lock (seen) return [.. seen]; } }

        /// <summary>Waits until the job shows the text (message or progress text) and waits for the user, then confirms.</summary>
        public async Task Confirm(string text)
        {
            // Also waits for an observer on Continue: a Subject does not replay, so an OnNext sent
            // before the job subscribes would be lost.
            await AppSession.Until(() => Seen.Any(s => s.Button && (s.Message == text || s.ProgressStr == text)) && Continue.HasObservers, TimeSpan.FromSeconds(20));
            Continue.OnNext(Unit.Default);
        }

        public async Task End() => await AppSession.Until(() => Done, TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Report locks because it runs on whatever thread the reporter uses.
    /// </summary>
    sealed class ProgressRecorder : IProgress<double>
    {
        readonly List<double> values = [];
        public double[] Values { get { lock (values) return [.. values]; } }
        public void Report(double value) { lock (values) values.Add(value); }
    }

    /// <summary>
    /// ID data is read only when the connect is expected to succeed; with outdated firmware the
    /// session is returned as it is.
    /// </summary>
    static async Task<AppSession> Connected(string serial = "CS1001", FlasherErrorType expected = FlasherErrorType.ERR_OK)
    {
        var session = await AppSession.StartAsync();
        Assert.Equal(expected, await session.ConnectAsync(serial));
        if (expected == FlasherErrorType.ERR_OK)
            await session.Flasher.ReadFullIdData();
        return session;
    }

    [Fact]
    public async Task DownloadAndFlashShowsInstructionsUploadsFlashesAndEnds()
    {
        await using var session = await Connected();
        var flasher = FlasherSimulation.Get("CS1001");
        // Flashes F100 for the ECU of the first file-list entry; c is the job's confirmation
        // subject.
        var job = new FlashJob(session, c => session.Flasher.DownloadFileAndFlashReactive("F100", session.Flasher.FileLists[0].EcuData, c));

        await job.Confirm("Turn ignition ON");
        await job.Confirm("Connect charger");
        await job.Confirm("Turn ignition OFF");
        // The post-programming instructions are in the database while the job still runs.
        Assert.NotNull(await session.Flasher.DataBaseService.GetDatabaseObject("PostProgrammingInstructions", typeof(string)));
        await job.Confirm("Wait 10 seconds");
        await job.Confirm("Flashing Succesful!");
        await job.End();
        Assert.Null(job.Error);
        Assert.Equal(FlashingStatus.NOT_FLASHING, session.Flasher.m_FlashingStatus);

        var seen = job.Seen;
        // Nothing uploads before the second instruction is confirmed.
        Assert.Equal(["Turn ignition ON", "Connect charger"], seen.TakeWhile(s => s.Message != "Uploading file").Select(s => s.ProgressStr));
        var upload = seen.Where(s => s.Message == "Uploading file").Select(s => s.Progress).ToArray();
        // Upload progress must rise strictly and end at 1; on failure the message lists the
        // values.
        Assert.True(upload.Length > 1 && upload.Zip(upload.Skip(1)).All(p => p.First < p.Second) && upload[^1] == 1, string.Join(" ", upload));
        Assert.Contains(seen, s => s.Status == FlashingStatus.FLASHING_IN_PROGRESS && s.Active && s.Progress is > 0 and < 1);
        // By the last "Turn ignition OFF" prompt the status is already successful.
        Assert.True(seen.Last(s => s.ProgressStr == "Turn ignition OFF").Status == FlashingStatus.FLASHING_SUCCESSFUL);
        // The simulator keeps the uploaded file and the one it flashed; both must equal the
        // backend's F100.
        Assert.Equal(session.Backend!.GetFileContent("F100"), flasher.FlashFile);
        Assert.Equal(session.Backend.GetFileContent("F100"), flasher.LastFlashedFile);
        Assert.Null(await session.Flasher.DataBaseService.GetDatabaseObject("PostProgrammingInstructions", typeof(string)));
        // A successful flash leaves no forced ECU recovery.
        Assert.False(session.Flasher.IsForceEcuRecovery());

        // A file the backend doesn't know.
        var unknown = new FlashJob(session, c => session.Flasher.DownloadFileAndFlashReactive("F999", session.Flasher.FileLists[0].EcuData, c));
        await unknown.End();
        Assert.NotNull(unknown.Error);
        Assert.Contains("F999", (await session.ErrorShown("Server Response Error")).ErrorMessage);
        // The failed job flashed nothing: the count stays at the one successful flash.
        Assert.Equal(1, flasher.FlashCount);
    }

    [Fact]
    public async Task ProblemThenRescueFromServerThenFromDatabase()
    {
        await using var session = await Connected();
        var flasher = FlasherSimulation.Get("CS1001");

        // Nothing kept yet.
        var none = new FlashJob(session, session.Flasher.GetRescueFileFromDBAndFlashReactive);
        await none.End();
        Assert.NotNull(none.Error);
        Assert.Equal("No rescue file stored", (await session.ErrorShown("General Error")).ErrorMessage);

        // The simulator fails the next flash, and the job goes through the problem prompts.
        flasher.FailNextFlash = true;
        var failed = new FlashJob(session, c => session.Flasher.DownloadFileAndFlashReactive("F101", session.Flasher.FileLists[0].EcuData, c));
        await failed.Confirm("Please Turn Ignition OFF");
        await failed.Confirm("Please Turn Ignition ON");
        await failed.Confirm("A recovery with the ORIGINAL file will be performed automatically");
        await failed.End();
        Assert.Equal(FlashingStatus.FLASHING_PROBLEM, session.Flasher.m_FlashingStatus);
        Assert.Contains(failed.Seen, s => s.Message == "Please Turn Ignition OFF" && s.ProgressStr == "Flashing Problem!");
        // The failed flash is not counted.
        Assert.Equal(0, flasher.FlashCount);

        // The failure leaves recovery data naming the rescue file, which the backend serves as
        // R100 below.
        var recovery = session.Flasher.EcuRecoveryData;
        var rescue = new FlashJob(session, c => session.Flasher.DownloadRescueFileAndFlashReactive(recovery.RecoveryFileId, recovery, c));
        await rescue.Confirm("Recovering Succesful!");
        await rescue.End();
        Assert.Null(rescue.Error);
        Assert.Contains(rescue.Seen, s => s.ProcessName == "Recovering Original File" && s.Active);
        // Recovery sends fcRecover, and the file flashed is the backend's R100.
        Assert.Contains("fcRecover", flasher.Commands);
        Assert.Equal(session.Backend!.GetFileContent("R100"), flasher.LastFlashedFile);
        Assert.Equal(FlashingStatus.NOT_FLASHING, session.Flasher.m_FlashingStatus);

        // Without a backend, the kept file is flashed again.
        await session.Backend.StopAsync();
        // With the simulator's slot 1 cleared, this flash comes from the app's database copy.
        flasher.StoreFile(1, null);
        var fromDb = new FlashJob(session, session.Flasher.GetRescueFileFromDBAndFlashReactive);
        await fromDb.Confirm("Recovering Succesful!");
        await fromDb.End();
        Assert.Null(fromDb.Error);
        Assert.Equal(2, flasher.FlashCount);
        Assert.Equal(session.Backend.GetFileContent("R100"), flasher.LastFlashedFile);
        // Each recovery sent fcRecover once.
        Assert.Equal(2, flasher.Commands.Count(c => c == "fcRecover"));
    }

    [Fact]
    public async Task RecoverySettingsFollowTheConfigurationAndResetClearsIt()
    {
        // CS1004 runs outdated firmware, so no ID data is read; the recovery settings come from
        // the configuration alone.
        await using var session = await Connected("CS1004", FlasherErrorType.ERR_OUTDATED_FIRMWARE);
        var flasher = FlasherSimulation.Get("CS1004");
        Assert.True(session.Flasher.IsForceEcuRecovery());
        Assert.Equal(("R100", "ECM_SIM1", "SIMVIN0FLASHER001"),
                     (session.Flasher.EcuRecoveryData.RecoveryFileId, session.Flasher.EcuRecoveryData.RecoveryControllerType, session.Flasher.EcuRecoveryData.RecoveryVin));

        flasher.RecoveryPending = true;
        await session.Flasher.ResetRecovery();
        // The wait ends once the simulator's pending flag is cleared after ResetRecovery.
        await AppSession.Until(() => !flasher.RecoveryPending);
        Assert.Contains("fcReset", flasher.Commands);
    }

    [Fact]
    public async Task FirmwareUpdateUploadsTheNewVersionAndTheFlasherRunsIt()
    {
        await using var session = await Connected("CS1004", FlasherErrorType.ERR_OUTDATED_FIRMWARE);
        // Counted apart, so a planned disconnect is told from a lost connection.
        int disconnected = 0, lost = 0;
        session.Flasher.FlasherDisconnected += (_, _) => disconnected++;
        session.Flasher.FlasherConnectionLost += (_, _) => lost++;
        Assert.True(session.Flasher.IsFirmwareUpdateAvailable());

        var progress = new ProgressRecorder();
        await session.Flasher.ExecuteFirmwareUpdate(progress);
        var values = progress.Values;
        // Progress starts above 0, never falls and ends at 1.
        Assert.True(values.Length > 1 && values[0] > 0 && values.Zip(values.Skip(1)).All(p => p.First <= p.Second) && values[^1] == 1, string.Join(" ", values));
        var flasher = FlasherSimulation.Get("CS1004");
        Assert.Equal(session.Backend!.GetFirmwareImage("1.16"), flasher.FirmwareImage);
        // Told at the end of the upload, and again when the flasher restarts into the new firmware.
        await AppSession.Until(() => flasher.RebootCount == 1 && disconnected >= 2);

        // Reconnecting reads 1.16, so no update is offered, and no connection loss was raised
        // along the way.
        Assert.Equal(FlasherErrorType.ERR_OK, await session.ConnectAsync("CS1004"));
        Assert.Equal("1.16", session.Flasher.FlasherState.FirmwareVersion);
        Assert.False(session.Flasher.IsFirmwareUpdateAvailable());
        Assert.Equal(0, lost);
    }

    [Fact]
    public async Task FirmwarePacketLayoutsDeliverTheImageAndAFailingLinkIsReported()
    {
        await using var session = await AppSession.StartAsync();
        // 6,475 bytes: with 500-byte packets, 499 bytes are left for the last two packets of BLE 15.
        session.Backend!.Update(d => d["firmware"]!["images"]!["1.16"]!["length"] = 6475 - "FWIMG:1.16\n".Length);
        var image = session.Backend.GetFirmwareImage("1.16")!;
        Assert.Equal(6475, image.Length);
        // For each BLE value a new CS1004 running 1.12 is placed in range.
        foreach (var ble in new[] { 9, 12, 15 })
        {
            var flasher = FlasherSimulation.PlaceInRange("CodeShooter CS1004", "CS1004", "1.12", ble);
            // On BLE 15 block 6 is lost once; the whole image must still arrive, and the null
            // check below shows the loss happened.
            if (ble == 15)
                flasher.LoseFirmwareBlock = 6;
            Assert.Equal(FlasherErrorType.ERR_OUTDATED_FIRMWARE, await session.ConnectAsync("CS1004"));
            await session.Flasher.ExecuteFirmwareUpdate(new ProgressRecorder());
            Assert.True(image.AsSpan().SequenceEqual(flasher.FirmwareImage), $"BLE {ble}");
            Assert.Null(flasher.LoseFirmwareBlock);
            // Waits for the new version before the next round places a flasher under the same
            // name.
            await AppSession.Until(() => flasher.FirmwareVersion == "1.16");
        }

        // The backend now claims 9.99 for CS1001; its download fails, an error is shown and the
        // simulator gets no image.
        session.Backend.Update(d => d["flashers"]!["CS1001"]!["response"]!["firmware_version"] = "9.99");
        Assert.Equal(FlasherErrorType.ERR_OUTDATED_FIRMWARE, await session.ConnectAsync("CS1001"));
        await session.Flasher.ExecuteFirmwareUpdate(new ProgressRecorder());
        await session.ErrorShown("Firmware Download error");
        Assert.Null(FlasherSimulation.Get("CS1001").FirmwareImage);
    }
}
