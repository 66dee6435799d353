using Obsaria.Signage.Cloud.ClientCore;
using Obsaria.Signage.Cloud.ClientCore.Rendering;

namespace Obsaria.Signage.Cloud.Player;

/// <summary>
/// Keeps one output window per usable display output, in step with the assigned plan.
/// A plan that names an output Windows does not report is skipped with a
/// warning: the server is allowed one stale tile, a crash over it is not.
/// </summary>
public sealed class OutputWindowManager : IDisposable
{
    private readonly RollingLogger _log;
    private readonly WindowsOutputInventory _inventory;
    private readonly Dictionary<string, OutputWindow> _windows =
        new(StringComparer.Ordinal);
    // Test-pattern windows are separate from content windows and the two never share
    // a window, so turning the pattern off is just closing them. Keyed per output.
    private readonly Dictionary<string, TestPatternForm> _patterns =
        new(StringComparer.Ordinal);
    private readonly System.Windows.Forms.Timer _patternTimer = new();
    private IReadOnlyList<OutputInfo> _outputs = Array.Empty<OutputInfo>();

    public OutputWindowManager(RollingLogger log, WindowsOutputInventory inventory)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        _patternTimer.Tick += OnPatternExpired;
    }

    public IOutputProofOfPlaySink? ProofOfPlay { get; set; }

    public bool HasOutputWindows => _windows.Count > 0;

    public void Dispose()
    {
        _patternTimer.Dispose();
        CloseAll();
    }

    /// <summary>True when at least one output now has a plan to play.</summary>
    public bool Apply(ScheduleSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var plans = snapshot.RenderPlans ?? Array.Empty<RenderPlan>();
        // An empty schedule tears down both the content windows and any pattern on screen.
        if (plans.Count == 0)
        {
            CloseAll();
            return false;
        }

        // Outputs are enumerated again on every apply, so displays that were added or removed
        // since the last schedule are taken into account.
        _outputs = _inventory.Enumerate();
        var byKey = _outputs.ToDictionary(o => o.OutputKey, StringComparer.Ordinal);
        var live = new HashSet<string>(StringComparer.Ordinal);
        foreach (var plan in plans)
        {
            if (!byKey.TryGetValue(plan.OutputKey, out var output))
            {
                _log.Warn("render plan names an output this machine does not report: " + plan.OutputKey);
                continue;
            }
            if (!_windows.TryGetValue(plan.OutputKey, out var window))
            {
                window = new OutputWindow(plan, output, _log);
                _windows[plan.OutputKey] = window;
                window.Show();
            }
            window.Apply(plan, output, snapshot.PlayableEntries(), snapshot.Etag, ProofOfPlay);
            live.Add(plan.OutputKey);
        }
        // The key list is copied first because removing entries while enumerating the dictionary
        // would throw. This loop also drops windows whose output has stopped being reported, since
        // those plans never reached the live set.
        foreach (var key in _windows.Keys.Where(k => !live.Contains(k)).ToList())
        {
            // Each stale window is closed before it is disposed and then removed, so no entry
            // points at a disposed form.
            _windows[key].Close();
            _windows[key].Dispose();
            _windows.Remove(key);
        }
        return _windows.Count > 0;
    }

    /// <summary>Repaint after a media change on the current plan, same schedule.</summary>
    public void InvalidateAll()
    {
        foreach (var window in _windows.Values)
        {
            window.Invalidate();
        }
    }

    public void CloseAll()
    {
        ClearPatterns();
        foreach (var window in _windows.Values)
        {
            window.Close();
            window.Dispose();
        }
        _windows.Clear();
    }

    /// <summary>
    /// Surface state for the console roster: one sample per output, no frames.
    /// The inventory is only read here when none has been taken yet.
    /// </summary>
    public IReadOnlyList<OutputStateReport> States()
    {
        // The roster only asks Windows for outputs when no apply or pattern command has done so
        // yet.
        if (_outputs.Count == 0)
        {
            _outputs = _inventory.Enumerate();
        }
        var states = new List<OutputStateReport>(_outputs.Count);
        foreach (var output in _outputs)
        {
            // An output with no window reports not visible, not playing and no campaign.
            var visible = _windows.TryGetValue(output.OutputKey, out var window) && window.Visible;
            states.Add(WindowsOutputStateSource.For(
                output.OutputKey, visible, window?.Playing ?? false, window?.CampaignId));
        }
        return states;
    }

    /// <summary>
    /// Verification pattern on every output this machine reports. The expiry is a
    /// backstop; a new command supersedes and turning the pattern off closes the
    /// windows rather than waiting.
    /// </summary>
    public CommandResult ShowTestPattern(TestPatternSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        _outputs = _inventory.Enumerate();
        // Patterns that are already up are cleared first, so a new command replaces them and
        // restarts the countdown.
        ClearPatterns();

        var result = TestPatternResult.For(spec, _outputs);
        if (!result.AnyRendered)
        {
            ClearPatterns();
            return new CommandResult(CommandResult.FailedStatus, result.ToJson());
        }

        foreach (var render in result.Rendered)
        {
            var output = render.Info;
            var pattern = new TestPatternForm(TestPatternLayout.For(
                render.Output, spec, output.WidthPx, output.HeightPx, output.RotationDeg), output);
            _patterns[render.Output.OutputKey] = pattern;
            pattern.Show();
            pattern.BringToFront();
        }
        _log.Info($"test pattern up on {result.Rendered.Count} output(s) for {spec.DurationSeconds}s");

        // The timer is stopped before its interval is set, so the countdown always runs the full
        // new duration. The interval is at least one second: 30 s becomes 30000 ms, and 0 becomes
        // 1000 ms.
        _patternTimer.Stop();
        _patternTimer.Interval = Math.Max(1000, spec.DurationSeconds * 1000);
        _patternTimer.Start();
        return CommandResult.Done(result.ToJson());
    }

    public void CancelTestPattern()
    {
        if (_patterns.Count == 0)
        {
            return;
        }
        _log.Info("test pattern taken down early, returning to content");
        ClearPatterns();
    }

    private void OnPatternExpired(object? sender, EventArgs e)
    {
        // Stopping here makes the timer fire once per command.
        _patternTimer.Stop();
        if (_patterns.Count == 0)
        {
            return;
        }
        _log.Info("test pattern expired, returning to content");
        ClearPatterns();
    }

    /// <summary>Closes the pattern windows and repaints the content windows.</summary>
    private void ClearPatterns()
    {
        _patternTimer.Stop();
        foreach (var pattern in _patterns.Values)
        {
            pattern.Close();
            pattern.Dispose();
        }
        _patterns.Clear();
        // Content windows are invalidated so they repaint the schedule over whatever the closed
        // pattern windows left behind.
        foreach (var window in _windows.Values)
        {
            window.Invalidate();
        }
    }
}
