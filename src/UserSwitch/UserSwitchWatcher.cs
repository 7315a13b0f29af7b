/*
 * Shuts the application down when the Windows console session disconnects, after telling the page.
 * Start subscribes OnSessionSwitch to SystemEvents.SessionSwitch, and Dispose unsubscribes it. The
 * handler records a trace span and queues HandleConsoleDisconnect on the WPF dispatcher. That
 * method posts "UserSwitch" to the page, waits 500 ms and calls Shutdown(1). _disposed is checked
 * at each stage, so a Dispose made in between stops the remaining steps.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using DrasaTra.OpenTelemetry;
using OpenTelemetry.Trace;
using Tracer = OpenTelemetry.Trace.Tracer;

namespace DrasaTra.UserSwitch;

public sealed class UserSwitchWatcher : IDisposable
{
    private readonly KioskBridge _bridge;
    /// <summary>
    /// Volatile because Dispose's fast path and the handlers read it without the lock.
    /// </summary>
    private volatile bool _disposed = false;
    private bool _started = false;
    private readonly object _lock = new();

    /// <summary>
    /// Pause between posting the UserSwitch notice and shutting down.
    /// </summary>
    private static readonly TimeSpan UserSwitchNotificationDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Fetched from the manager on each use, not cached.
    /// </summary>
    private static Tracer Tracer => OpenTelemetryManager.Instance.GetTracer();

    public UserSwitchWatcher(KioskBridge bridge)
    {
        _bridge = bridge;
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            // A repeated Start is a no-op, which keeps the handler subscribed once, matching the
            // single unsubscribe in Dispose.
            if (_started)
            {
                return;
            }
            SystemEvents.SessionSwitch += OnSessionSwitch;
            _started = true;
        }
    }

    public void Dispose()
    {
        // Fast path: no lock if already disposed
        if (_disposed)
        {
            return;
        }
        lock (_lock)
        {
            // Re-checked under the lock so that concurrent Dispose calls unsubscribe only once.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (_started)
            {
                SystemEvents.SessionSwitch -= OnSessionSwitch;
                _started = false;
            }
        }
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        // Lock, logon and other switch reasons are ignored.
        if (e.Reason != SessionSwitchReason.ConsoleDisconnect)
        {
            return;
        }

        using var span = Tracer.StartSpan("UserSwitchWatcher.ConsoleDisconnect", SpanKind.Internal);
        span.SetAttribute("user_switch.reason", e.Reason.ToString());
        try
        {
            var application = Application.Current;
            // With no application there is nothing to dispatch to, so the span still ends Ok but
            // notes the dispatcher was unavailable.
            if (application == null)
            {
                span.SetAttribute("user_switch.dispatcher_available", false);
                span.SetStatus(Status.Ok);
                return;
            }

            // BeginInvoke only queues the work, so this handler returns before the notice and the
            // shutdown run.
            application.Dispatcher.BeginInvoke(new Action(HandleConsoleDisconnect));
            span.SetAttribute("user_switch.dispatcher_available", true);
            span.SetAttribute("user_switch.shutdown_dispatched", true);
            span.SetStatus(Status.Ok);
        }
        catch (Exception ex)
        {
            span.SetAttribute("user_switch.error", ex.Message);
            span.SetAttribute("user_switch.error_type", ex.GetType().Name);
            span.SetStatus(Status.Error.WithDescription(ex.Message));
        }
    }

    /// <summary>
    /// Being async void, its exceptions cannot reach a caller, so the outer catch records them as a
    /// span instead.
    /// </summary>
    private async void HandleConsoleDisconnect()
    {
        try
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                // If this fails, the error is traced and the shutdown still goes ahead.
                _bridge.NotifyClient("UserSwitch");
            }
            catch (Exception ex)
            {
                // This can legitimately happen early in startup (WebView not ready), keep it best-effort.
                using var span = Tracer.StartSpan("UserSwitchWatcher.ConsoleDisconnectNotifyError", SpanKind.Internal);
                span.SetAttribute("user_switch.error", ex.Message);
                span.SetAttribute("user_switch.error_type", ex.GetType().Name);
                span.SetStatus(Status.Error.WithDescription(ex.Message));
            }

            await Task.Delay(UserSwitchNotificationDelay);

            // Dispose may have run during the delay.
            if (_disposed)
            {
                return;
            }

            var application = Application.Current;
            if (application == null)
            {
                return;
            }
            // Exit code 1, the same code the page's ShutdownRequested handler uses.
            application.Shutdown(1);
        }
        catch (Exception ex)
        {
            using var span = Tracer.StartSpan("UserSwitchWatcher.ConsoleDisconnectHandlerError", SpanKind.Internal);
            span.SetAttribute("user_switch.error", ex.Message);
            span.SetAttribute("user_switch.error_type", ex.GetType().Name);
            span.SetStatus(Status.Error.WithDescription(ex.Message));
        }
    }
}
