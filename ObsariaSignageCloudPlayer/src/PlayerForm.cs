/*
 * Shows the player's status and runs what the engine asks of the interface. The engine is started
 * when the window is first shown. Each paint reads the engine's state, detail and enrolment data,
 * and draws either the refusal notice or a state line, then the enrolment code with a cached QR
 * bitmap. Engine events arrive on other threads and go through Post, which queues them on the
 * window's thread and drops them once the handle is gone. A terms question lives in _pendingTerms;
 * only that instance can be answered or closed, and a newer question cancels the older one. An
 * update that needs a relaunch waits for the next accepted heartbeat, so its result reaches the
 * cloud before the process is replaced.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Obsaria.Signage.Cloud.ClientCore;
using Obsaria.Signage.Cloud.ClientCore.Rendering;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.Player;

/// <summary>
/// The program's main window: it starts the engine once shown and tells what the engine is doing —
/// the enrolment code and its QR code while enrolling, the E-AUTH notice, the server — asks for the
/// terms of use when the engine needs them, hands each schedule to the output windows and runs each
/// command the cloud sends. The engine raises its events on its own threads; everything they change
/// runs on this window's thread.
/// </summary>
public sealed class PlayerForm : Form
{
    /// <summary>
    /// Margin in pixels: the left inset, the top start, and twice over the width taken off the
    /// usable width. In a 960 pixel wide window that leaves 864.
    /// </summary>
    private const int Edge = 48;
    private static readonly Color Field = Color.FromArgb(16, 20, 24);
    private static readonly Color Ink = Color.FromArgb(240, 244, 246);
    private static readonly Color Muted = Color.FromArgb(150, 162, 172);
    private static readonly Color Warning = Color.FromArgb(255, 178, 107);

    private readonly ClientEngine _engine;
    private readonly RollingLogger _logger;
    private readonly string _server;
    private readonly OutputWindowManager _windows;
    private readonly UpdateCommandHandler _commands;
    private readonly Action _relaunch;
    private readonly string _stateDir;
    /// <summary>Cancelled when the window closes, so a running update stops with it.</summary>
    private readonly CancellationTokenSource _closing = new();

    /// <summary>
    /// Sizes are in pixels rather than points; all six fonts are disposed in Dispose.
    /// </summary>
    private readonly Font _small = new(FontFamily.GenericSansSerif, 13f, GraphicsUnit.Pixel);
    private readonly Font _body = new(FontFamily.GenericSansSerif, 16f, GraphicsUnit.Pixel);
    private readonly Font _title = new(FontFamily.GenericSansSerif, 26f, FontStyle.Bold, GraphicsUnit.Pixel);
    private readonly Font _code = new(FontFamily.GenericMonospace, 64f, FontStyle.Bold, GraphicsUnit.Pixel);
    private readonly Font _brand = new(FontFamily.GenericSansSerif, 13f, FontStyle.Bold, GraphicsUnit.Pixel);
    private readonly Font _heading = new(FontFamily.GenericSansSerif, 30f, FontStyle.Bold, GraphicsUnit.Pixel);

    /// <summary>
    /// Hidden until AskForTermsAsync shows it; while it is visible, OnPaint draws nothing of its
    /// own.
    /// </summary>
    private readonly Panel _terms = new() { Dock = DockStyle.Fill, Visible = false, BackColor = Field };
    private readonly Label _termsBrand = new() { Text = TermsOfUse.Brand };
    private readonly Label _termsHeading = new() { Text = TermsOfUse.Heading };
    private readonly Label _termsBody = new() { Text = TermsOfUse.Body };
    private readonly LinkLabel _termsLink = new() { Text = TermsOfUse.TermsLinkLabel };
    private readonly LinkLabel _privacyLink = new() { Text = TermsOfUse.PrivacyLinkLabel };
    private readonly Label _declineNote = new() { Text = TermsOfUse.DeclineNote };
    private readonly Button _agree = new() { Text = TermsOfUse.AgreeLabel };
    private readonly Button _decline = new() { Text = TermsOfUse.DeclineLabel };
    /// <summary>
    /// The question being shown, or null when there is none; only this instance may be closed or
    /// answered.
    /// </summary>
    private TaskCompletionSource<bool>? _pendingTerms;

    /// <summary>
    /// The last QR bitmap with the address and room it was made for; QrFor reuses it while both
    /// match.
    /// </summary>
    private Bitmap? _qr;
    private string? _qrUrl;
    private int _qrMaxSide;

    public PlayerForm(ClientEngine engine, RollingLogger logger, string server, OutputWindowManager windows,
        UpdateCommandHandler commands, Action relaunch, string stateDir)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _relaunch = relaunch ?? throw new ArgumentNullException(nameof(relaunch));
        _stateDir = stateDir ?? throw new ArgumentNullException(nameof(stateDir));

        Text = "Obsaria Digital Signage Client";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(960, 600);
        BackColor = Field;
        ForeColor = Ink;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BuildTerms();

        // Subscribed before OnShown starts the engine, so Post already finds a created handle for
        // the first events.
        _engine.StateChanged += () => Post(OnStateChanged);
        _engine.ScheduleChanged += snapshot => Post(() => ApplySchedule(snapshot));
        _engine.CommandReceived += command => Post(() => RunCommand(command));
    }

    /// <summary>
    /// Shows the terms of use until the operator agrees (true) or declines (false). Callable from any
    /// thread; cancelling takes the question down unanswered.
    /// </summary>
    public Task<bool> AskForTermsAsync(CancellationToken ct)
    {
        // Continuations run asynchronously, so the engine code awaiting the answer does not run
        // inline inside AnswerTerms on the window's thread or inside the cancellation callback.
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (ct.CanBeCanceled)
        {
            // The task is cancelled first, and only the caller that wins that race takes the panel
            // down.
            var registration = ct.Register(() =>
            {
                if (answer.TrySetCanceled(ct))
                {
                    Post(() => CloseTerms(answer));
                }
            });
            // The registration is dropped once the question ends in any way, so a token that
            // outlives it does not keep the callback.
            answer.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        }
        Post(() =>
        {
            // A newer question replaces the older one; the earlier awaiter sees a cancellation
            // instead of waiting for an answer that will not come.
            _pendingTerms?.TrySetCanceled();
            _pendingTerms = answer;
            _terms.Visible = true;
            _terms.BringToFront();
            _agree.Focus();
        });
        return answer.Task;
    }

    /// <summary>
    /// Starts the replacement process, then closes this one; when the relaunch throws, this player
    /// keeps running, since it is then the only one.
    /// </summary>
    public void RelaunchAndClose()
    {
        try
        {
            _relaunch();
        }
        catch (Exception ex)
        {
            _logger.Error("relaunch failed, this player keeps running: " + ex.Message);
            return;
        }
        _logger.Info("relaunched; closing this player");
        Close();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Started here rather than in the constructor, so the handle exists when the engine's
        // first events are posted.
        _engine.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // This stops a running update, and RunCommand then returns without answering. An open
        // terms question also ends as cancelled.
        _closing.Cancel();
        _pendingTerms?.TrySetCanceled();
        _pendingTerms = null;
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _closing.Dispose();
            _qr?.Dispose();
            _small.Dispose();
            _body.Dispose();
            _title.Dispose();
            _code.Dispose();
            _brand.Dispose();
            _heading.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Runs <paramref name="action"/> on this window's thread; dropped once the window is gone.</summary>
    private void Post(Action action)
    {
        try
        {
            // BeginInvoke queues the action without waiting, so an engine thread never blocks on
            // the window's thread.
            if (!IsDisposed && IsHandleCreated)
            {
                BeginInvoke(action);
            }
        }
        catch (InvalidOperationException)
        {
            // The handle went away between the check and the call: the window is closing.
        }
    }

    private void OnStateChanged()
    {
        // A declined answer ends the program: closing the main window ends the message loop.
        if (_engine.State == EngineState.TermsDeclined)
        {
            _logger.Info("terms declined; closing");
            Close();
            return;
        }
        if (AuthRefusalNotice.Applies(_engine.State, _engine.Detail) && _windows.HasOutputWindows)
        {
            // The output windows are topmost and would hide the notice; this screen has nothing
            // it may play until it is added again.
            _logger.Info("E-AUTH: output windows closed to show the notice");
            _windows.CloseAll();
        }
        else if (_engine.State == EngineState.Online && !_windows.HasOutputWindows && _engine.Schedule is { } schedule)
        {
            // Accepted again after a refusal: the schedule the windows were closed on plays again,
            // since an unchanged etag brings no new snapshot.
            ApplySchedule(schedule);
        }
        // The status text depends on the state, so any change repaints.
        Invalidate();
    }

    private void ApplySchedule(ScheduleSnapshot snapshot)
    {
        try
        {
            // Apply reports whether any output window plays the snapshot; that is only logged.
            bool any = _windows.Apply(snapshot);
            _logger.Info($"schedule {snapshot.Etag} applied; output windows: {(any ? "playing" : "none")}");
        }
        catch (Exception ex)
        {
            // The next schedule gets its own try; the player itself must stay up.
            _logger.Error($"schedule {snapshot.Etag} could not be applied: {ex}");
        }
        Invalidate();
    }

    /// <summary>
    /// It is async void because it is a posted action, so every exception is caught inside. Only a
    /// cancellation caused by closing goes unanswered.
    /// </summary>
    private async void RunCommand(EngineCommand command)
    {
        CommandResult result;
        bool relaunch = false;
        try
        {
            // The test pattern is answered at once; the update is awaited, and the await resumes
            // on the window's thread. Any other name is answered as a failure.
            switch (command.Name)
            {
                case OutputReports.TestPattern:
                    result = _windows.ShowTestPattern(TestPatternSpec.Parse(command.Args));
                    break;
                case "update":
                    var outcome = await _commands.RunAsync(command.Args, _closing.Token);
                    result = outcome.Result;
                    relaunch = outcome.RelaunchRequired;
                    break;
                default:
                    result = CommandResult.Failed("unknown_command");
                    break;
            }
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            // The window is closing, so no answer is sent. Any other cancellation falls to the
            // next catch and is answered as a failure.
            return;
        }
        catch (Exception ex)
        {
            // Every command is answered, or the cloud would wait on it for good.
            _logger.Error($"command {command.Name} ({command.CommandId}) failed: {ex}");
            // A protocol error's message becomes the result. Any other error gives only a generic
            // code, and its full text stays in the log.
            result = CommandResult.Failed(ex is ProtocolException ? ex.Message : "command_failed");
        }
        _logger.Info($"command {command.Name} ({command.CommandId}) -> {result.Status}");
        if (relaunch)
        {
            // The result goes with the next heartbeat; relaunching before it is accepted would
            // leave the command unanswered.
            Action? sent = null;
            // Declared before it is assigned, so the handler can unsubscribe itself and run only
            // once. It is raised on the engine's thread, so the relaunch goes through Post.
            sent = () =>
            {
                _engine.HeartbeatAccepted -= sent;
                Post(RelaunchAndClose);
            };
            _engine.HeartbeatAccepted += sent;
        }
        // The handler is attached before the result is handed over, so a heartbeat accepted right
        // after completion cannot be missed.
        _engine.CompleteCommand(command.CommandId, result);
    }

    private void BuildTerms()
    {
        _termsBrand.Font = _brand;
        _termsBrand.ForeColor = Muted;
        _termsHeading.Font = _heading;
        _termsBody.Font = _body;
        _declineNote.Font = _body;
        _declineNote.ForeColor = Muted;
        foreach (var link in new[] { _termsLink, _privacyLink })
        {
            link.Font = _body;
            link.LinkColor = Color.FromArgb(124, 196, 255);
            link.ActiveLinkColor = link.LinkColor;
            link.VisitedLinkColor = link.LinkColor;
        }
        _termsLink.LinkClicked += (_, _) => OpenLink(TermsOfUse.TermsUrl);
        _privacyLink.LinkClicked += (_, _) => OpenLink(TermsOfUse.PrivacyUrl);
        foreach (var button in new[] { _agree, _decline })
        {
            button.Font = _body;
            button.Size = new Size(160, 40);
            button.FlatStyle = FlatStyle.Flat;
        }
        // Only Agree gets a fill colour; Decline keeps the flat style on the panel's background.
        _agree.BackColor = Color.FromArgb(22, 163, 74);
        _agree.ForeColor = Color.White;
        _decline.ForeColor = Ink;
        _agree.Click += (_, _) => AnswerTerms(true);
        _decline.Click += (_, _) => AnswerTerms(false);
        _terms.Controls.AddRange(new Control[]
            { _termsBrand, _termsHeading, _termsBody, _termsLink, _privacyLink, _declineNote, _agree, _decline });
        // The layout runs again on each resize, so the wrapping follows the panel's width.
        _terms.Resize += (_, _) => LayoutTerms();
        Controls.Add(_terms);
        LayoutTerms();
    }

    private void LayoutTerms()
    {
        // The labels are stacked from the top, at least 200 pixels wide. There are 20 pixels after
        // the heading and body, 10 after the others, and the buttons sit 16 below.
        int width = Math.Max(200, _terms.ClientSize.Width - 2 * Edge);
        int y = Edge;
        foreach (var label in new Label[] { _termsBrand, _termsHeading, _termsBody, _termsLink, _privacyLink, _declineNote })
        {
            var size = TextRenderer.MeasureText(label.Text, label.Font, new Size(width, int.MaxValue),
                TextFormatFlags.WordBreak);
            // AutoSize is off so SetBounds keeps the measured wrapped height; the extra 4 pixels
            // keep the last line from being clipped.
            label.AutoSize = false;
            label.SetBounds(Edge, y, width, size.Height + 4);
            y += size.Height + (label == _termsHeading || label == _termsBody ? 20 : 10);
        }
        _agree.Location = new Point(Edge, y + 16);
        _decline.Location = new Point(Edge + _agree.Width + 16, y + 16);
    }

    private void AnswerTerms(bool agreed)
    {
        // The question is captured before CloseTerms clears it. With no question pending, both
        // calls do nothing and a click has no effect.
        var pending = _pendingTerms;
        CloseTerms(pending);
        _logger.Info("terms of use " + (agreed ? "accepted" : "declined"));
        pending?.TrySetResult(agreed);
    }

    private void CloseTerms(TaskCompletionSource<bool>? answer)
    {
        // A close for a question that was replaced or already answered leaves the current one
        // alone.
        if (answer is null || !ReferenceEquals(answer, _pendingTerms))
        {
            return;
        }
        _pendingTerms = null;
        _terms.Visible = false;
        Invalidate();
    }

    private void OpenLink(string url)
    {
        try
        {
            // The shell opens the address in the default handler, and the returned process object
            // is disposed at once.
            using var browser = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException
            or PlatformNotSupportedException)
        {
            _logger.Warn($"no browser opened for {url}: {ex.Message}");
            // Without a browser, the operator is shown a message built around the address instead.
            MessageBox.Show(this, TermsOfUse.BrowserFailedMessage(url), Text, MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_terms.Visible)
        {
            return;
        }
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        var state = _engine.State;
        string? detail = _engine.Detail;
        int width = Math.Max(200, ClientSize.Width - 2 * Edge);
        float y = Edge;

        // The refusal notice takes the place of the state line and its detail.
        if (AuthRefusalNotice.Applies(state, detail))
        {
            y = DrawText(g, AuthRefusalNotice.Heading, _title, Warning, y, width) + 12;
            y = DrawText(g, AuthRefusalNotice.WhatHappened, _body, Ink, y, width) + 8;
            y = DrawText(g, AuthRefusalNotice.WhatToDo, _body, Ink, y, width) + 16;
        }
        else
        {
            y = DrawText(g, StateLine(state), _title, Ink, y, width) + 8;
            if (!string.IsNullOrEmpty(detail))
            {
                y = DrawText(g, detail!, _body, Muted, y, width) + 8;
            }
        }

        if (state == EngineState.Enrolling)
        {
            // The enrolment block starts 16 pixels below the text above it.
            y = PaintEnrolment(g, y + 16, width);
        }

        if (_engine.TermsNotSaved)
        {
            DrawText(g, TermsOfUse.SaveFailedMessage, _body, Warning, y + 8, width);
        }

        string footer = "Server: " + _server + "    State folder: " + _stateDir;
        var footerSize = g.MeasureString(footer, _small, width);
        // The footer is anchored to the bottom, half a margin up, whatever the content above it
        // takes.
        DrawText(g, footer, _small, Muted, ClientSize.Height - Edge / 2f - footerSize.Height, width);
    }

    /// <summary>The code to type (large) beside the QR code of the enrolment address.</summary>
    private float PaintEnrolment(Graphics g, float y, int width)
    {
        string? code = _engine.EnrollCode;
        string? url = _engine.EnrollUrl;
        float bottom = y;
        // The QR side is capped at half the text width and at the height left below y less two
        // margins. For example, 960×600 with y = 150 gives min(432, 354) = 354.
        int qrMax = (int)Math.Min(width / 2f, ClientSize.Height - y - 2 * Edge);
        var qr = url is null ? null : QrFor(url, qrMax);
        if (qr is not null)
        {
            // The QR code is right-aligned in the text area, and the text beside it is narrowed by
            // its width plus a 24 pixel gap.
            g.DrawImageUnscaled(qr, Edge + width - qr.Width, (int)y);
            bottom = y + qr.Height;
        }
        int textWidth = qr is null ? width : width - qr.Width - 24;
        float ty = DrawText(g, "Scan the code, or open the address below, and enter this code:", _body, Ink, y, textWidth) + 12;
        if (code is not null)
        {
            ty = DrawText(g, code, _code, Ink, ty, textWidth) + 12;
        }
        if (url is not null)
        {
            ty = DrawText(g, url, _body, Muted, ty, textWidth);
        }
        // The y below the taller of the QR code and the text column.
        return Math.Max(bottom, ty) + 8;
    }

    /// <summary>The QR code of <paramref name="url"/> as whole-module pixels, dark on light, kept
    /// until the address or the room for it changes; null when it cannot be drawn in the room.</summary>
    private Bitmap? QrFor(string url, int maxSide)
    {
        // maxSide follows the window size, so a resize that changes the room builds a new bitmap.
        if (_qr is not null && _qrUrl == url && _qrMaxSide == maxSide)
        {
            return _qr;
        }
        _qr?.Dispose();
        _qr = null;
        _qrUrl = url;
        _qrMaxSide = maxSide;
        // When the address does not fit a QR code, null is returned and only the text is drawn.
        if (!QrMatrix.Fits(url))
        {
            return null;
        }
        var modules = QrMatrix.Encode(url);
        // The plan gives whole pixels per module and the bitmap's side; a side of 0 means the room
        // holds too few pixels for the modules.
        var (modulePixels, side) = QrLayout.Plan(modules.GetLength(0), maxSide);
        if (side == 0)
        {
            return null;
        }
        var grid = QrLayout.Rasterize(modules, modulePixels);
        var bitmap = new Bitmap(side, side, PixelFormat.Format32bppArgb);
        // A row is written at Scan0 plus py times Stride because a row's stride may exceed side ×
        // 4 bytes; each int is one pixel's ARGB value.
        var data = bitmap.LockBits(new Rectangle(0, 0, side, side), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new int[side];
            for (int py = 0; py < side; py++)
            {
                for (int px = 0; px < side; px++)
                {
                    row[px] = grid[py, px] ? Color.Black.ToArgb() : Color.White.ToArgb();
                }
                Marshal.Copy(row, 0, data.Scan0 + py * data.Stride, side);
            }
        }
        finally
        {
            // The bits are unlocked even when a copy throws, so the bitmap stays usable and
            // disposable.
            bitmap.UnlockBits(data);
        }
        _qr = bitmap;
        return bitmap;
    }

    /// <summary>
    /// A state without its own line shows its enum name.
    /// </summary>
    private static string StateLine(EngineState state) => state switch
    {
        EngineState.Starting => "Starting…",
        EngineState.AwaitingTerms => "Waiting for the terms of use to be answered.",
        EngineState.Enrolling => "Link this screen to your account",
        EngineState.Connecting => "Connecting to the server…",
        EngineState.Online => "Online: this screen plays its schedule.",
        EngineState.Offline => "Offline: this screen plays the last schedule it kept and keeps trying to connect.",
        EngineState.TermsDeclined => "The terms of use were declined; the client closes.",
        _ => state.ToString(),
    };

    /// <summary>Draws wrapped text at <paramref name="y"/> and returns the y below it.</summary>
    private static float DrawText(Graphics g, string text, Font font, Color color, float y, int width)
    {
        using var brush = new SolidBrush(color);
        // The width makes MeasureString wrap. The rectangle gets 2 extra pixels so the last line
        // is not clipped, and the y returned is just below the measured height.
        var size = g.MeasureString(text, font, width);
        g.DrawString(text, font, brush, new RectangleF(Edge, y, width, size.Height + 2));
        return y + size.Height;
    }
}
