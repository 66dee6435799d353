/*
 * Starts the signage player as a single Windows Forms process and keeps it running until its form
 * closes. Main waits for a predecessor's exit when relaunched, then takes a machine-wide mutex and
 * resolves paths from arguments or defaults. Before any UI exists it settles a pending update:
 * apply, hand off to the updater, roll back, or begin a trial. It then wires the logger, the
 * update objects, weather, the output windows and the engine around one PlayerForm. A successful
 * apply or rollback calls Relaunch, which passes this process id as --wait-pid, and the new
 * process then waits at the top of Main. PowerGuard keeps the screen awake during Application.Run,
 * and RollingLogger writes the size-rolled log that every part shares.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Obsaria.Signage.Cloud.ClientCore;
using Obsaria.Signage.Cloud.ClientCore.Weather;

namespace Obsaria.Signage.Cloud.Player;

internal static class Program
{
    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide namespace, so a second copy in another
    /// session also finds it.
    /// </summary>
    private const string SingleInstanceMutexName = "Global\\NordaToClient.SingleInstance";

    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // "--wait-pid <pid>" is given by a relaunch: wait for the previous process
        // to exit before opening the mutex, or the new process would find its own
        // predecessor still alive and quit.
        string waitPidText = Arg(args, "--wait-pid");
        // A missing or non-numeric value skips the wait entirely.
        if (waitPidText is not null && int.TryParse(waitPidText, out int waitPid))
        {
            WaitForExit(waitPid);
        }

        // Exactly one player per machine.
        using var singleInstance = new Mutex(initiallyOwned: true, name: SingleInstanceMutexName, out bool createdNew);
        // createdNew is false when another process already owns the name; the using declaration
        // keeps the mutex held until Main returns, so it guards the whole run.
        if (!createdNew)
        {
            MessageBox.Show("Obsaria Digital Signage Client is already running on this screen.",
                "NordaTo Client", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }

        // Each option falls back to its default when absent, or when it is the last argument with
        // no value after it (see Arg).
        string server = Arg(args, "--server") ?? "https://service.example";
        string state = Arg(args, "--state")
                       ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                           "NordaTo Client", "device-state");
        string anchorPath = Arg(args, "--anchor")
                            ?? Path.Combine(AppContext.BaseDirectory, "trust-anchor.json");

        // Cache and log folders always sit under local application data, whatever --state says.
        string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NordaTo Client", "cache");
        string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NordaTo Client", "logs", "player.log");

        var logger = new RollingLogger(logPath);
        WebRuntime.Initialize(state, logger.Info);
        logger.Info($"starting; server={server}; state={state}; cache={cacheDir}");
        string expectedExe = PlayerExecutable.Path;

        string version = UpdateVersion.FromAssembly(Assembly.GetExecutingAssembly());
        string releaseKey = ReleaseTrust.FromAssembly(Assembly.GetExecutingAssembly());
        var updateFs = new PhysicalUpdateFileSystem();
        string updateWork = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NordaTo Client", "update");
        // An unknown executable path leaves installDir null, and startupAction is then forced to
        // None below.
        string installDir = expectedExe == null ? null : Path.GetDirectoryName(expectedExe);
        bool installWritable = UpdateHandoff.IsDirectoryWritable(installDir);
        string updatesDir = UpdaterPaths.UpdatesDir();
        // When the install folder can't be written, the applier gets a staging folder under the
        // updates directory, and staged payloads go through the handoff instead.
        var applier = new UpdateApplier(updateFs, updateWork, expectedExe ?? "", version, null,
            installWritable ? null : Path.Combine(updatesDir, "staging"));
        var revocations = new RevocationStore(updateFs, releaseKey, Path.Combine(updateWork, RevocationStore.FileName),
            // The updater's own revocation record is consulted as well.
            new[] { Path.Combine(UpdaterPaths.StateDir(), RevocationStore.FileName) });
        applier.ApplyGuard = revocations.RefusalFor;
        var handoff = new UpdateHandoff(updateFs, updatesDir, UpdaterPaths.PendingRequest(), null, revocations);
        var outcomeReader = new UpdaterOutcomeReader(updateFs, Path.Combine(UpdaterPaths.StateDir(), "update-state.json"),
            Path.Combine(updateWork, "updater-outcome-ack"));
        IUpdateReporting updateReporting = new CompositeUpdateReporting(new IUpdateReporting[]
        {
            applier,              // outcomes the player itself produced
            outcomeReader,        // outcomes the updater produced
            new RevocationReporting(revocations, version),
        });
        logger.Info($"version={version}; release key {(string.IsNullOrWhiteSpace(releaseKey) ? "NOT configured (remote updates refused)" : "configured")}");

        // Decided once, before the UI exists. Only Apply, ApplyRollback and BeginTrial change
        // startup; any other value runs the current version straight away.
        StartupAction startupAction = expectedExe == null ? StartupAction.None : applier.OnStartup();
        if (startupAction == StartupAction.Apply && !installWritable)
        {
            // Install dir not writable: hand the staged payload to the updater; if the
            // handoff itself fails, fall through and run the current version this launch.
            HandoffResult handoffResult = handoff.Hand(applier);
            logger.Info($"startup: install dir not writable, handoff to updater -> {handoffResult.Outcome} version={handoffResult.Version} reason={handoffResult.Reason}");
        }
        else if (startupAction == StartupAction.Apply)
        {
            ApplyResult applied = applier.ApplyStaged();
            logger.Info($"startup: apply staged update -> applied={applied.Applied} version={applied.Version} reason={applied.Reason}");
            // Main exits with 0 only when the apply succeeded and the replacement process started.
            // Otherwise this process keeps running whatever version is in place.
            if (applied.Applied && Relaunch(args, logger))
            {
                return 0;
            }
        }
        else if (startupAction == StartupAction.ApplyRollback)
        {
            bool restored = applier.Rollback("previous_start_never_became_healthy");
            logger.Info($"startup: previous start never became healthy, rollback restored={restored}");
            if (restored && Relaunch(args, logger))
            {
                return 0;
            }
        }

        var inventory = new WindowsOutputInventory(null);

        // The forecast lives next to the rest of the player's files.
        string weatherDir = Path.Combine(state, "weather");
        // Using declarations are disposed in reverse at the end of Main: engine first, then
        // windows, painter, weather and finally the mutex.
        using var weather = new WeatherService(new OpenMeteoSource(), null, weatherDir, logger.Info);
        using var painter = new WeatherPainter(weather);
        WeatherRuntime.Painter = painter;

        using var windows = new OutputWindowManager(logger, inventory);
        // The lambdas below capture this variable, not its value, so they see the form once it is
        // assigned further down.
        PlayerForm form = null;

        // The engine asks the player form for the terms decision; the form must exist by then.
        var termsPrompt = new Func<CancellationToken, Task<bool>>(ct =>
            form?.AskForTermsAsync(ct) ?? throw new InvalidOperationException(
                "terms prompt called before the player form exists"));
        using var engine = new ClientEngine(new ClientEngineOptions(
            server,
            state,
            anchorPath,
            cacheDir,
            version,
            3600,
            30,
            inventory,
            new WindowsOutputStateSource(windows.States),
            true,
            null,
            updateReporting,
            10,
            DeviceTimeZone.Resolve(null, state),
            15,
            900,
            null,
            termsPrompt,
            logger.Warn,
            null));
        // Assigned after construction because the engine reads windows.States through its output
        // source, and the window manager in turn points back at the engine.
        windows.ProofOfPlay = engine;

        // installWritable is never reassigned after startup, so this callback always reports the
        // value computed at launch.
        var commands = new UpdateCommandHandler(
            new UpdateStaging(new HttpUpdateDownloader(new HttpClient { Timeout = TimeSpan.FromMinutes(30) }, 536_870_912L),
                releaseKey, applier, updateFs, revocations),
            applier,
            null,
            handoff,
            () => installWritable);
        bool markerWritten = false;
        engine.HeartbeatAccepted += () =>
        {
            // One marker per run, and the version is known-good once this engine has
            // accepted a heartbeat — so this is the run's health signal.
            if (markerWritten || !Directory.Exists(updatesDir))
            {
                return;
            }
            // A failed write leaves markerWritten false, so the next accepted heartbeat tries
            // again.
            try
            {
                HealthMarker.Write(updateFs, UpdaterPaths.HealthMarker(), version, DateTimeOffset.UtcNow);
                markerWritten = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.Error("health marker write failed: " + ex.Message);
            }
        };

        // The callback turns a false from Relaunch into an exception for whoever invokes it.
        form = new PlayerForm(engine, logger, server, windows, commands,
            () =>
            {
                if (!Relaunch(args, logger))
                {
                    throw new InvalidOperationException("could not start the replacement process");
                }
            },
            state);

        // New weather data changes what the outputs show — repaint them on the UI thread.
        weather.Updated += () =>
        {
            try
            {
                // BeginInvoke queues the repaint on the form's thread. It throws
                // InvalidOperationException when the form's handle is not created or is already
                // gone.
                form.BeginInvoke(new Action(windows.InvalidateAll));
            }
            catch (InvalidOperationException)
            {
                // shutting down
            }
        };

        using (form)
        {
            if (startupAction == StartupAction.BeginTrial)
            {
                // The probe subscribes in its constructor, so only heartbeats accepted after this
                // point mark it healthy.
                var probe = new HeartbeatHealthProbe(engine);
                // Runs off the UI thread with no cancellation; any outcome other than Commit is
                // only logged.
                _ = Task.Run(async () =>
                {
                    HealthOutcome decision = await applier.RunHealthCheckAsync(probe,
                        12, TimeSpan.FromSeconds(10), CancellationToken.None);
                    logger.Info($"post-update health check: {decision}");
                    // The handle check avoids BeginInvoke throwing when the form has no window yet
                    // or has already closed.
                    if (decision == HealthOutcome.Commit && form.IsHandleCreated)
                    {
                        // Relaunch must run on the WinForms thread.
                        form.BeginInvoke(new Action(form.RelaunchAndClose));
                    }
                });
            }

            // The finally clause releases the display request even if Application.Run throws; both
            // calls run on this same thread, which matters because the execution state is per
            // thread.
            PowerGuard.KeepDisplayOn();
            try
            {
                Application.Run(form);
            }
            finally
            {
                PowerGuard.Release();
            }
        }
        return 0;
    }

    /// <summary>
    /// The engine heartbeat is the player's health signal: the first accepted one proves
    /// the update works end to end.
    /// </summary>
    private sealed class HeartbeatHealthProbe : IHealthProbe
    {
        /// <summary>
        /// Volatile because the heartbeat event sets it on whatever thread raises it, while the
        /// health-check task reads it from another.
        /// </summary>
        private volatile bool _accepted;

        public HeartbeatHealthProbe(ClientEngine engine)
        {
            engine.HeartbeatAccepted += () => _accepted = true;
        }

        /// <summary>
        /// Reports the current flag without waiting; repeated polling is left to the caller.
        /// </summary>
        public Task<bool> IsHealthyAsync(CancellationToken ct) => Task.FromResult(_accepted);
    }

    /// <summary>
    /// Relaunch this executable with the original arguments plus --wait-pid, so the
    /// new process waits for this one to exit before taking the single-instance mutex.
    /// </summary>
    private static bool Relaunch(string[] args, RollingLogger logger)
    {
        // Without a known executable there is nothing to start, so callers keep this process
        // running.
        string exe = PlayerExecutable.Path;
        if (exe is null)
        {
            return false;
        }
        try
        {
            // ArgumentList quotes each element separately, so arguments containing spaces reach
            // the child unchanged.
            var startInfo = new ProcessStartInfo(exe) { UseShellExecute = false };
            // Strip any stale --wait-pid from the original launch, then add ours.
            for (int i = 0; i < args.Length; i++)
            {
                // For example, ["--server", "x", "--wait-pid", "42"] becomes ["--server", "x",
                // "--wait-pid", <this pid>].
                if (args[i] == "--wait-pid")
                {
                    i++; // skip the pid value
                    continue;
                }
                startInfo.ArgumentList.Add(args[i]);
            }
            startInfo.ArgumentList.Add("--wait-pid");
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            // Returns as soon as the child starts. The callers then return from Main or close the
            // form, which ends the child's wait.
            Process.Start(startInfo);
            return true;
        }
        catch (Exception ex)
        {
            logger.Error("relaunch failed: " + ex.Message);
            return false;
        }
    }

    private static void WaitForExit(int pid)
    {
        try
        {
            using Process p = Process.GetProcessById(pid);
            // Waits at most 30 seconds. If the old process is still alive after that, startup
            // continues, and the mutex check may then make this process exit with 1.
            p.WaitForExit(30000);
        }
        catch (ArgumentException)
        {
            // already gone
        }
    }

    private static string? Arg(string[] argv, string name)
    {
        // Only the first occurrence counts, and its value is whatever element follows; for
        // example, ["--server"] alone yields null.
        int index = Array.IndexOf(argv, name);
        return index >= 0 && index + 1 < argv.Length ? argv[index + 1] : null;
    }
}

/// <summary>
/// Keeps the display and the system awake while the player runs.
/// </summary>
internal static class PowerGuard
{
    /// <summary>
    /// Win32 SetThreadExecutionState flags: continuous, system required and display required.
    /// </summary>
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>
    /// With the continuous flag, the requirement stays in force until the next call from this
    /// thread.
    /// </summary>
    public static void KeepDisplayOn() => SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired);

    /// <summary>
    /// Passing only the continuous flag clears the system and display requirements set by
    /// KeepDisplayOn.
    /// </summary>
    public static void Release() => SetThreadExecutionState(EsContinuous);
}

/// <summary>
/// Append-only timestamped log with simple size-based rolling.
/// </summary>
public sealed class RollingLogger
{
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly int _maxFiles;
    /// <summary>
    /// Serializes writes from every thread, so lines never interleave and rotation never races an
    /// append.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// The defaults roll at 1,048,576 bytes and keep up to three rolled files beside the live log.
    /// </summary>
    public RollingLogger(string path, long maxBytes = 1_048_576, int maxFiles = 3)
    {
        _path = path;
        _maxBytes = maxBytes;
        _maxFiles = maxFiles;
    }

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    private void Write(string level, string message)
    {
        lock (_gate)
        {
            try
            {
                // Recreated on every write, so a deleted log folder comes back on the next line.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                RotateIfNeeded();
                // Timestamps are UTC with a literal Z, one line per call.
                string line = $"{DateTimeOffset.UtcNow:yyyy-MM-dd'T'HH:mm:ss'Z'} [{level}] {message}{Environment.NewLine}";
                File.AppendAllText(_path, line, System.Text.Encoding.UTF8);
            }
            catch (IOException)
            {
                // Logging must never take the player down.
            }
        }
    }

    /// <summary>
    /// Run under the lock before each append, so the size check always sees the latest length.
    /// </summary>
    private void RotateIfNeeded()
    {
        var info = new FileInfo(_path);
        // A missing log, or one still under the limit, is left alone.
        if (!info.Exists || info.Length < _maxBytes)
        {
            return;
        }
        // With maxFiles 3, the loop moves .2 to .3 (overwriting the old .3), then .1 to .2, and
        // the live log becomes .1 below. At most the live file plus .1 to .3 remain.
        for (int i = _maxFiles - 1; i >= 1; i--)
        {
            string from = $"{_path}.{i}";
            string to = $"{_path}.{i + 1}";
            if (File.Exists(from))
            {
                if (i + 1 > _maxFiles)
                {
                    File.Delete(from);
                }
                else
                {
                    File.Move(from, to, overwrite: true);
                }
            }
        }
        // The next append then creates a fresh, empty live log.
        File.Move(_path, _path + ".1", overwrite: true);
    }
}
