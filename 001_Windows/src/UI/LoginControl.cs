/*
 * Shows a centred QR sign-in card and runs one device-login cycle at a time. A cycle requests a
 * login session, renders its base64 PNG, then polls until the server reports "consumed", any
 * status other than "pending", the deadline passes, or a non-retryable error occurs. Each cycle
 * owns the token source held in cycle. Starting another cycle or disposing the control cancels the
 * current one, and after each await IsCurrentCycle keeps a stale cycle from touching the UI. On
 * confirmation the LoginConfirmed handler is awaited with the poll result. Every failure clears
 * the QR, shows a message and enables the retry button.
 */
using System.Diagnostics;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Windows.Compatibility;
using EvviRa.MerchantTerminal.Runtime;

namespace EvviRa.MerchantTerminal.Windows.UI;

public sealed class LoginControl : UserControl
{
    private readonly MerchantApiClient api;
    private readonly string deviceId;
    private readonly Label promptLabel;
    private readonly Label stateLabel;
    private readonly Label expiryLabel;
    private readonly PictureBox qrPicture;
    private readonly Button retryButton;
    /// <summary>
    /// Token source of the running cycle, or null when none runs; only CancelCycle cancels and
    /// disposes it.
    /// </summary>
    private CancellationTokenSource? cycle;

    public LoginControl(MerchantApiClient api, string deviceId)
    {
        this.api = api ?? throw new ArgumentNullException(nameof(api));
        this.deviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(246, 247, 249);
        // The fixed 440 by 380 size matches the absolute middle column and row of the outer
        // layout. The seven rows hold the title, prompt, QR, state, expiry, retry button and a
        // filler.
        var card = new TableLayoutPanel
        {
            Width = 440,
            Height = 380,
            ColumnCount = 1,
            RowCount = 7,
            BackColor = Color.White,
            Padding = new Padding(24),
            Anchor = AnchorStyles.None
        };
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        card.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        card.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        card.RowStyles.Add(new RowStyle(SizeType.Absolute, 182));
        card.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        card.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        card.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var title = new Label
        {
            Text = "示例商户接单终端",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = WindowsFontFactory.CreateSansSerif(15, FontStyle.Bold)
        };
        promptLabel = new Label
        {
            Text = "请使用商户小程序扫码确认登录",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(80, 86, 96)
        };
        qrPicture = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.CenterImage,
            Visible = false
        };
        stateLabel = new Label
        {
            Text = "正在获取登录二维码",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        };
        expiryLabel = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(105, 110, 118)
        };
        retryButton = new Button
        {
            Text = "重新获取",
            Width = 120,
            Height = 34,
            Anchor = AnchorStyles.None,
            Enabled = false
        };
        // Retrying starts a new session, which first cancels any cycle still running.
        retryButton.Click += async (_, _) => await StartNewSessionAsync();
        card.Controls.Add(title, 0, 0);
        card.Controls.Add(promptLabel, 0, 1);
        card.Controls.Add(qrPicture, 0, 2);
        card.Controls.Add(stateLabel, 0, 3);
        card.Controls.Add(expiryLabel, 0, 4);
        card.Controls.Add(retryButton, 0, 5);
        // The two 50% side columns and rows keep the card centred at any control size.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 3
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 440));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 380));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        layout.Controls.Add(card, 1, 1);
        Controls.Add(layout);
    }

    /// <summary>
    /// Awaited once per cycle when a poll returns "consumed"; with no subscriber the cycle fails
    /// instead.
    /// </summary>
    public event Func<DeviceLoginPollResult, Task>? LoginConfirmed;

    public void SetAuthenticationRecoveryMessage(string? recoveryMessage)
    {
        // A null or blank message restores the default prompt.
        promptLabel.Text = string.IsNullOrWhiteSpace(recoveryMessage)
            ? "请使用商户小程序扫码确认登录"
            : recoveryMessage;
    }

    public async Task StartNewSessionAsync()
    {
        // The old cycle is cancelled before the new source is stored, so any in-flight work from
        // it fails IsCurrentCycle and only this call updates the UI.
        CancelCycle();
        var activeCycle = new CancellationTokenSource();
        cycle = activeCycle;
        var cancellationToken = activeCycle.Token;
        retryButton.Enabled = false;
        stateLabel.Text = "正在获取登录二维码";
        expiryLabel.Text = string.Empty;
        SetQrImage(null);
        var lifetime = Stopwatch.StartNew();
        // Taken before the create request and passed into the deadline calculation together with
        // the stopwatch, so expiry is measured from when the request began.
        var createRequestStartedAt = lifetime.Elapsed;
        DeviceLoginSession session;
        try { session = await api.CreateDeviceLoginAsync(deviceId, "Windows 接单终端", cancellationToken); }
        catch (OperationCanceledException) { return; }
        catch (ApiException failure)
        {
            if (IsCurrentCycle(activeCycle, cancellationToken)) ShowFailure(failure.UserMessage);
            return;
        }
        catch (Exception)
        {
            if (IsCurrentCycle(activeCycle, cancellationToken)) ShowFailure("暂时无法获取登录码");
            return;
        }
        // Checked after the await because a newer cycle may have started while the request ran.
        if (!IsCurrentCycle(activeCycle, cancellationToken)) return;
        // The code and the QR data are both required, and the poll token drives every later poll.
        if (session is null
            || string.IsNullOrWhiteSpace(session.Code)
            || string.IsNullOrWhiteSpace(session.QrCodeBase64)
            || string.IsNullOrWhiteSpace(session.PollToken))
        {
            ShowFailure("登录二维码数据不完整");
            return;
        }
        stateLabel.Text = "等待小程序确认";
        // ShowQr has already shown a failure when it returns false.
        if (!ShowQr(session.QrCodeBase64)) return;
        if (!LoginPollingPolicy.IsValidLifetime(session.ExpiresInSeconds))
        {
            ShowFailure("登录二维码有效期无效，请重新获取");
            return;
        }
        var deadline = LoginPollingPolicy.DeadlineFromRequestStart(session.ExpiresInSeconds, createRequestStartedAt);
        var remaining = LoginPollingPolicy.RemainingUntil(deadline, lifetime.Elapsed);
        if (remaining <= TimeSpan.Zero)
        {
            ShowFailure("登录二维码已过期，请重新获取");
            return;
        }
        // Rounding up keeps a fraction of a second left from showing as zero; for example 0.2 s
        // becomes 1 s, which FormatLifetime shows as one minute.
        expiryLabel.Text = FormatLifetime((long)Math.Ceiling(remaining.TotalSeconds));
        await PollUntilCompleteAsync(session, lifetime, deadline, activeCycle, cancellationToken);
    }

    public void CancelCycle()
    {
        // Calling it with no cycle does nothing.
        if (cycle is null) return;
        var current = cycle;
        // The field is cleared before Cancel so continuations that run from cancellation already
        // see their cycle as stale.
        cycle = null;
        current.Cancel();
        current.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CancelCycle();
            // The bitmap was created by RenderQr for this control, so it is disposed here.
            if (qrPicture.Image is not null) qrPicture.Image.Dispose();
        }
        base.Dispose(disposing);
    }

    private async Task PollUntilCompleteAsync(
        DeviceLoginSession session,
        Stopwatch lifetime,
        TimeSpan deadline,
        CancellationTokenSource activeCycle,
        CancellationToken cancellationToken)
    {
        // Clamps the server interval to 2–10 seconds, with 3 when it is zero or negative: 0 gives
        // 3, 1 gives 2, 5 gives 5, 15 gives 10.
        var interval = Math.Max(2, Math.Min(10, session.PollIntervalSeconds <= 0 ? 3 : session.PollIntervalSeconds));
        var transientFailures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            if (!IsCurrentCycle(activeCycle, cancellationToken)) return;
            TimeSpan remaining;
            try
            {
                remaining = LoginPollingPolicy.RemainingUntil(deadline, lifetime.Elapsed);
                if (remaining <= TimeSpan.Zero) { ShowFailure("登录二维码已过期，请重新获取"); break; }
                var delay = TimeSpan.FromSeconds(interval);
                // The wait never runs past the deadline, so an expiring QR is reported on time
                // instead of after a full interval.
                await Task.Delay(delay < remaining ? delay : remaining, cancellationToken);
                if (!IsCurrentCycle(activeCycle, cancellationToken)) break;
                // Checked again because the wait may have been shortened to end exactly at the
                // deadline.
                if (LoginPollingPolicy.RemainingUntil(deadline, lifetime.Elapsed) <= TimeSpan.Zero)
                {
                    ShowFailure("登录二维码已过期，请重新获取");
                    break;
                }
                // Captured before the poll so a refreshed lifetime from the server is measured
                // from this request's start.
                var pollRequestStartedAt = lifetime.Elapsed;
                var result = await api.PollDeviceLoginAsync(session.PollToken, deviceId, cancellationToken);
                if (!IsCurrentCycle(activeCycle, cancellationToken)) break;
                if (result is not null && result.Status == "consumed")
                {
                    var handler = LoginConfirmed;
                    if (handler is null)
                    {
                        ShowFailure("登录确认未完成，请重新获取");
                        break;
                    }
                    await handler(result);
                    // The handler may run long; the success text is shown only if this cycle is
                    // still current afterwards.
                    if (IsCurrentCycle(activeCycle, cancellationToken))
                    {
                        stateLabel.Text = "登录成功";
                        retryButton.Enabled = false;
                    }
                    break;
                }
                // A null result or any status besides "pending" ends the cycle.
                if (result is null || result.Status != "pending")
                {
                    ShowFailure("登录确认未完成，请重新获取");
                    break;
                }
                transientFailures = 0;
                // The deadline can only move earlier, never be extended by a poll. The interval
                // keeps its previous value when the server sends zero or less.
                deadline = LoginPollingPolicy.EarlierDeadline(
                    deadline,
                    LoginPollingPolicy.DeadlineFromRequestStart(result.ExpiresInSeconds, pollRequestStartedAt));
                interval = Math.Max(2, Math.Min(10, result.PollIntervalSeconds <= 0 ? interval : result.PollIntervalSeconds));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (OperationCanceledException)
            {
                // Any other cancellation, such as a request timeout, counts as a transient failure
                // and backs off using the failure count.
                if (!IsCurrentCycle(activeCycle, cancellationToken)) break;
                transientFailures++;
                interval = LoginPollingPolicy.NextDelaySeconds(transientFailures, session.PollIntervalSeconds);
                stateLabel.Text = "网络不稳定，正在继续等待确认";
            }
            catch (ApiException failure)
            {
                if (!IsCurrentCycle(activeCycle, cancellationToken)) break;
                // The policy decides whether the error is worth retrying before the deadline;
                // continue goes straight back to the wait.
                if (LoginPollingPolicy.ShouldRetryUntil(failure, deadline, lifetime.Elapsed))
                {
                    transientFailures++;
                    interval = LoginPollingPolicy.NextDelaySeconds(transientFailures, session.PollIntervalSeconds);
                    stateLabel.Text = "网络不稳定，正在继续等待确认";
                    continue;
                }
                ShowFailure(failure.UserMessage);
                break;
            }
            catch (InvalidOperationException failure)
            {
                // This exception's own message is shown to the user.
                if (IsCurrentCycle(activeCycle, cancellationToken)) ShowFailure(failure.Message);
                break;
            }
            catch (Exception)
            {
                if (IsCurrentCycle(activeCycle, cancellationToken)) ShowFailure("登录确认未完成，请重新获取");
                break;
            }
        }
    }

    /// <summary>
    /// A cycle counts as current only while it is still the stored cycle, its token is not
    /// cancelled, and the control is neither disposed nor disposing.
    /// </summary>
    private bool IsCurrentCycle(CancellationTokenSource activeCycle, CancellationToken cancellationToken) =>
        ReferenceEquals(cycle, activeCycle) && !cancellationToken.IsCancellationRequested && !IsDisposed && !Disposing;

    /// <summary>
    /// Callers return or break right after this, so the retry button becomes the only way to start
    /// a new cycle.
    /// </summary>
    private void ShowFailure(string message)
    {
        SetQrImage(null);
        stateLabel.Text = message;
        expiryLabel.Text = string.Empty;
        retryButton.Enabled = true;
    }

    private bool ShowQr(string qrCodeBase64)
    {
        // Decode and render errors all show the same incomplete-data message; other exception
        // types propagate to the caller.
        try { SetQrImage(RenderQr(qrCodeBase64)); return true; }
        catch (ArgumentException) { ShowFailure("登录二维码数据不完整"); }
        catch (InvalidDataException) { ShowFailure("登录二维码数据不完整"); }
        catch (System.Runtime.InteropServices.ExternalException) { ShowFailure("登录二维码数据不完整"); }
        return false;
    }

    private static System.Drawing.Bitmap RenderQr(string qrCodeBase64)
    {
        // The image is copied into a new Bitmap so the returned image no longer depends on the
        // stream or source image, both disposed when this method returns.
        using var memory = new MemoryStream(LoginQrImage.DecodePng(qrCodeBase64), writable: false);
        using var image = System.Drawing.Image.FromStream(memory, useEmbeddedColorManagement: false, validateImageData: true);
        return new System.Drawing.Bitmap(image);
    }

    private void SetQrImage(System.Drawing.Image? image)
    {
        // The old image is disposed only after the PictureBox has been given the new one, so it
        // never displays a disposed image.
        var previous = qrPicture.Image;
        qrPicture.Image = image;
        qrPicture.Visible = image is not null;
        previous?.Dispose();
    }

    /// <summary>
    /// Rounds up to whole minutes, with a minimum of one: 61 s gives (61+59)/60 = 2, 60 s gives 1,
    /// and 0 s gives 1.
    /// </summary>
    private static string FormatLifetime(long lifetimeSeconds)
    {
        var minutes = Math.Max(1, (lifetimeSeconds + 59) / 60);
        return "二维码约 " + minutes + " 分钟内有效";
    }
}
