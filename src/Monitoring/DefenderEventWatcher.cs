/*
 * Subscribes to the Windows Defender operational event log and turns each matching record into an
 * OpenTelemetry span that carries the threat details and the current exam and student IDs. Start
 * creates the EventLogWatcher under _lock. Records then arrive on the watcher's callback, which
 * reports each one and disposes it. When the subscription reports an error, a delayed reconnect
 * replaces the watcher, capped by a counter that resets after every successful start.
 * UpdateSession may be called at any time. Dispose sets a flag that callbacks and pending
 * reconnects check before touching the watcher.
 */
using System.Diagnostics.Eventing.Reader;
using OpenTelemetry.Trace;

namespace DrasaTra.Monitoring;

/// <summary>
/// Watches for Microsoft Defender Antivirus action events and reports them
/// via OpenTelemetry spans.
/// </summary>
public class DefenderEventWatcher : IDisposable
{
    private const string LogName = "Microsoft-Windows-Windows Defender/Operational";
    /// <summary>
    /// Only records with this single event ID are delivered to OnEventRecordWritten, so ReportEvent
    /// never has to check the ID itself.
    /// </summary>
    private const string XPathQuery = "*[System[EventID=1117]]";
    /// <summary>
    /// Consecutive reconnects allowed before giving up, each scheduled ReconnectDelayMs after the
    /// error that triggered it.
    /// </summary>
    private const int MaxReconnectAttempts = 10;
    private const int ReconnectDelayMs = 2000;

    private readonly object _lock = new();
    private EventLogWatcher? _watcher;
    private volatile bool _disposed;
    /// <summary>
    /// Volatile because ReportEvent reads these on the watcher's callback thread while
    /// UpdateSession writes them from the caller's thread.
    /// </summary>
    private volatile string? _examUuid;
    private volatile string? _studentUuid;
    /// <summary>
    /// Guarded by _lock, as is _watcher. _reconnectPending makes sure at most one delayed reconnect
    /// is queued at a time.
    /// </summary>
    private int _reconnectAttempts;
    private bool _reconnectPending;

    private static Tracer Tracer => OpenTelemetry.OpenTelemetryManager.Instance.GetTracer();

    /// <summary>
    /// Only affects spans reported after this call. A null value shows up as "unknown" in the span
    /// attributes.
    /// </summary>
    public void UpdateSession(string? examUuid, string? studentUuid)
    {
        _examUuid = examUuid;
        _studentUuid = studentUuid;
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_disposed)
                return;

            CreateAndStartWatcher();
        }
    }

    /// <summary>
    /// Callers must hold _lock. On failure the exception is recorded on the span only and _watcher
    /// is left null, so no records arrive until another successful create.
    /// </summary>
    private void CreateAndStartWatcher()
    {
        using var span = Tracer.StartSpan("DefenderEventWatcher.Start");
        try
        {
            var query = new EventLogQuery(LogName, PathType.LogName, XPathQuery);
            _watcher = new EventLogWatcher(query);
            _watcher.EventRecordWritten += OnEventRecordWritten;
            _watcher.Enabled = true;
            // Resets the budget only after the watcher is enabled without throwing, so a run of
            // failed reconnects counts up toward MaxReconnectAttempts.
            _reconnectAttempts = 0;

            span.SetAttribute("defender.watcher_started", true);
            span.SetStatus(Status.Ok);
        }
        catch (Exception ex)
        {
            span.SetAttribute("defender.error", ex.Message);
            span.SetAttribute("defender.error_type", ex.GetType().Name);
            span.SetStatus(Status.Error.WithDescription(ex.Message));

            _watcher?.Dispose();
            _watcher = null;
        }
    }

    /// <summary>
    /// Raised by EventLogWatcher, possibly on a thread other than the one that called Start.
    /// Exceptions are caught here so none escape into the watcher's thread.
    /// </summary>
    private void OnEventRecordWritten(object? sender, EventRecordWrittenEventArgs e)
    {
        if (_disposed)
            return;

        try
        {
            // A set EventException means the subscription itself failed rather than delivering a
            // record, so it is reported and a reconnect is requested.
            if (e.EventException is not null)
            {
                using var span = Tracer.StartSpan("DefenderEventWatcher.SubscriptionError");
                span.SetAttribute("defender.error", e.EventException.Message);
                span.SetAttribute("defender.error_type", e.EventException.GetType().Name);
                span.SetStatus(Status.Error.WithDescription(e.EventException.Message));

                Reconnect();
                return;
            }

            if (e.EventRecord is not { } record)
                return;

            // The record is disposed as soon as it has been reported, even if ReportEvent throws.
            using (record)
            {
                ReportEvent(record);
            }
        }
        catch (EventLogException ex)
        {
            // Event log read failures are treated like subscription errors and trigger a
            // reconnect. Any other exception below is only recorded.
            using var span = Tracer.StartSpan("DefenderEventWatcher.EventLogError");
            span.SetAttribute("defender.error", ex.Message);
            span.SetAttribute("defender.error_type", "EventLogException");
            span.SetStatus(Status.Error.WithDescription(ex.Message));

            Reconnect();
        }
        catch (Exception ex)
        {
            using var span = Tracer.StartSpan("DefenderEventWatcher.UnexpectedError");
            span.SetAttribute("defender.error", ex.Message);
            span.SetAttribute("defender.error_type", ex.GetType().Name);
            span.SetStatus(Status.Error.WithDescription(ex.Message));
        }
    }

    private void ReportEvent(EventRecord record)
    {
        // Every Defender record produces one span. Its status is set to Error at the end, so each
        // reported action is flagged as an error.
        using var span = Tracer.StartSpan("MicrosoftDefender.Action", SpanKind.Internal);

        var properties = record.Properties;
        // Properties are positional. Indexes beyond the record's property count, or null values,
        // become "unknown" through GetPropertyValue.
        var threatName = GetPropertyValue(properties, 7);
        var actionName = GetPropertyValue(properties, 30);

        span.SetAttribute("candidate.studentUuid", _studentUuid ?? "unknown");
        span.SetAttribute("candidate.examUuid", _examUuid ?? "unknown");
        span.SetAttribute("defender.message", $"Windows Defender took action '{actionName}' on threat '{threatName}'");
        span.SetAttribute("defender.event_id", record.Id);
        span.SetAttribute("defender.time_created", record.TimeCreated?.ToString("o") ?? "unknown");

        var severityName = GetPropertyValue(properties, 9);
        var path = GetPropertyValue(properties, 21);
        var processName = GetPropertyValue(properties, 18);

        span.SetAttribute("defender.threat_name", threatName);
        span.SetAttribute("defender.severity", severityName);
        span.SetAttribute("defender.action", actionName);
        span.SetAttribute("defender.path", path);
        span.SetAttribute("defender.process", processName);

        // Formatting needs the provider's message resources. Any failure yields null, and the
        // description attribute is then left out.
        var formattedDescription = TryFormatDescription(record);
        if (formattedDescription is not null)
            span.SetAttribute("defender.description", formattedDescription);

        span.SetStatus(Status.Error.WithDescription("Defender event reported"));
    }

    private static string GetPropertyValue(IList<EventProperty> properties, int index)
    {
        if (properties == null || index >= properties.Count)
            return "unknown";

        return properties[index].Value?.ToString() ?? "unknown";
    }

    private static string? TryFormatDescription(EventRecord record)
    {
        try
        {
            return record.FormatDescription();
        }
        catch
        {
            return null;
        }
    }

    private void Reconnect()
    {
        lock (_lock)
        {
            // Short-circuit order matters here. A pending reconnect or a disposed watcher returns
            // before the counter is incremented, so only scheduled attempts are counted. For
            // example, with a limit of 10, the 11th consecutive request without a successful start
            // is dropped.
            if (_disposed || _reconnectPending || ++_reconnectAttempts > MaxReconnectAttempts)
                return;

            _reconnectPending = true;

            // The delay runs outside the lock. The continuation later takes _lock again and runs
            // on a thread-pool thread.
            _ = Task.Delay(ReconnectDelayMs).ContinueWith(_ =>
            {
                // Checked both before and after taking the lock, because Dispose sets _disposed
                // before acquiring _lock and can slip in between.
                if (_disposed)
                    return;

                lock (_lock)
                {
                    _reconnectPending = false;

                    if (_disposed)
                        return;

                    // Disposal errors from the broken watcher are ignored so that a replacement is
                    // still created.
                    try { _watcher?.Dispose(); } catch { }
                    _watcher = null;

                    CreateAndStartWatcher();

                    // A failed create leaves _watcher null, so another attempt is scheduled until
                    // MaxReconnectAttempts is reached.
                    if (_watcher is null)
                        Reconnect();
                }
            });
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before taking the lock so that in-flight callbacks and queued reconnects see it and
        // stop early.
        _disposed = true;

        lock (_lock)
        {
            try
            {
                if (_watcher is not null)
                {
                    // Disabling first stops record delivery before the watcher is disposed. Any
                    // exception during teardown is swallowed.
                    _watcher.Enabled = false;
                    _watcher.Dispose();
                    _watcher = null;
                }
            }
            catch { }
        }
    }
}
