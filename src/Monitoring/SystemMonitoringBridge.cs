/*
 * Keeps an external loader executable running for the exam and hands it the session details over a
 * named pipe. StartSurveillance stores the details, updates the Defender watcher, clears the
 * clipboard on the UI thread, and then kills and relaunches the loader. Each launch sends one
 * length-prefixed JSON message when all five details are set. When the loader exits on its own,
 * the Exited handler schedules a relaunch after one second, which resends the stored details.
 * processLock guards loaderProcess, and isDisposed stops further launches.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using DrasaTra.SessionSecret;
using DrasaTra.OpenTelemetry;
using OpenTelemetry.Trace;

namespace DrasaTra.Monitoring;

public class SystemMonitoringBridge : IMonitoringBridge, IDisposable
{
    private const string monitoringPipeName = "SolriviaMonitoring";
    /// <summary>
    /// Serialized with camelCase naming, so the JSON fields are id, baseUrl, sessionSecret, token,
    /// examUuid and studentUuid, with id always "StartSurveillance".
    /// </summary>
    private readonly struct StartSurveillanceMessage(string baseUrl, string sessionSecret, string token, string examUuid, string studentUuid)
    {
        public string Id { get; init; } = "StartSurveillance";

        public string BaseUrl { get; init; } = baseUrl;

        public string? SessionSecret { get; init; } = sessionSecret;

        public string Token { get; init; } = token;

        public string ExamUuid { get; init; } = examUuid;

        public string StudentUuid { get; init; } = studentUuid;
    }

    private static readonly Tracer Tracer = OpenTelemetryManager.Instance.GetTracer();

    private readonly string loaderExecutablePath;
    private readonly JsonSerializerOptions jsonOptions;
    private volatile bool isDisposed;
    private readonly DefenderEventWatcher? defenderEventWatcher;
    private readonly object processLock = new();
    private Process? loaderProcess;
    /// <summary>
    /// Last session details passed to StartSurveillance. They are kept so that every automatic
    /// relaunch can resend the same message.
    /// </summary>
    private string? baseUrl;
    private string? sessionSecret;
    private string? token;
    private string? examUuid;
    private string? studentUuid;

    public SystemMonitoringBridge(DefenderEventWatcher? defenderEventWatcher = null)
    {
        this.defenderEventWatcher = defenderEventWatcher;
        var loaderExeName = "SolriviaLoader.exe";
        // The loader is expected in an "Solrivia" folder under the machine's Program Files
        // directory. StartLoaderProcess checks that it exists on each launch.
        loaderExecutablePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Solrivia",
            loaderExeName
        );
        jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
    }

    public void StartSurveillance(string? baseUrl, string? sessionSecret, string? token, string? examUuid, string? studentUuid)
    {
        using var span = Tracer.StartSpan("SystemMonitoringBridge.StartSurveillance");
        span.SetAttribute("loader.base_url", baseUrl);
        span.SetAttribute("loader.exam_uuid", examUuid);
        span.SetAttribute("loader.student_uuid", studentUuid);
        span.SetAttribute("loader.has_session_secret", sessionSecret is not null);
        span.SetAttribute("loader.has_token", token is not null);
        span.SetAttribute("loader.operating_system", Environment.OSVersion.VersionString);

        // Stored under processLock, so a relaunch never sends a mix of old and new details.
        lock (processLock)
        {
            this.baseUrl = baseUrl;
            this.sessionSecret = sessionSecret;
            this.token = token;
            this.examUuid = examUuid;
            this.studentUuid = studentUuid;
        }

        defenderEventWatcher?.UpdateSession(examUuid, studentUuid);
        // Invoke blocks until the clipboard is cleared on the WPF dispatcher thread, before the
        // loader is restarted.
        System.Windows.Application.Current.Dispatcher.Invoke(App.TryClearClipboard);

        // Stopping first makes sure the start below launches a fresh process that receives the new
        // session message. StartLoaderProcess does nothing while a previous loader is still
        // running.
        StopLoaderProcess();
        StartLoaderProcess();
    }

    private void StartLoaderProcess()
    {
        using var span = Tracer.StartSpan("SystemMonitoringBridge.StartLoaderProcess");
        span.SetAttribute("loader.executable_path", loaderExecutablePath);

        lock (processLock)
        {
            span.SetAttribute("loader.lock_acquired", true);

            if (isDisposed)
            {
                span.SetAttribute("loader.skipped", "disposed");
                span.SetStatus(Status.Ok);
                return;
            }

            // A loader that is still running is left alone and gets no new message, so only a
            // freshly started process receives the details.
            if (loaderProcess != null && !loaderProcess.HasExited)
            {
                span.SetAttribute("loader.skipped", "alreadyRunning");
                span.SetAttribute("loader.existing_pid", loaderProcess.Id);
                span.SetStatus(Status.Ok);
                return;
            }

            try
            {
                if (!File.Exists(loaderExecutablePath))
                {
                    span.SetAttribute("loader.executable_path", loaderExecutablePath);
                    span.SetAttribute("loader.error", "executableNotFound");
                    span.SetStatus(Status.Error.WithDescription("Loader executable not found"));
                    return;
                }

                span.SetAttribute("loader.executable_path", loaderExecutablePath);
                span.SetAttribute("loader.executable_found", true);

                // EnableRaisingEvents is required for the Exited event that drives the automatic
                // relaunch. The working directory is the loader's own folder.
                loaderProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = loaderExecutablePath,
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = Path.GetDirectoryName(loaderExecutablePath)!
                    },
                    EnableRaisingEvents = true
                };

                loaderProcess.Exited += OnLoaderProcessExited;
                loaderProcess.Start();

                span.SetAttribute("loader.process_started", true);
                span.SetAttribute("loader.pid", loaderProcess.Id);

                // With any detail missing, the loader still runs but receives nothing until
                // StartSurveillance supplies a complete set.
                if (baseUrl != null && sessionSecret != null && token != null && examUuid != null && studentUuid != null)
                {
                    span.SetAttribute("loader.sending_surveillance_message", true);
                    // Runs while processLock is held, so the pipe connect wait of up to five
                    // seconds also blocks stopping or relaunching.
                    WriteMessage(new StartSurveillanceMessage(baseUrl, sessionSecret, token, examUuid, studentUuid));
                }
                else
                {
                    span.SetAttribute("loader.skipped_surveillance_message", true);
                    span.SetAttribute("loader.missing_base_url", baseUrl == null);
                    span.SetAttribute("loader.missing_session_secret", sessionSecret == null);
                    span.SetAttribute("loader.missing_token", token == null);
                    span.SetAttribute("loader.missing_exam_uuid", examUuid == null);
                    span.SetAttribute("loader.missing_student_uuid", studentUuid == null);
                }

                span.SetStatus(Status.Ok);
            }
            catch (Exception ex)
            {
                span.SetAttribute("loader.executable_path", loaderExecutablePath);
                span.SetAttribute("loader.error", "startFailed");
                span.SetAttribute("loader.error_message", ex.Message);
                span.SetStatus(Status.Error.WithDescription(ex.Message));

                // A loader that failed to start is dropped, so the next HasExited check does not
                // throw.
                loaderProcess?.Dispose();
                loaderProcess = null;
            }
        }
    }

    /// <summary>
    /// Only fires for exits that StopLoaderProcess did not cause, because it unsubscribes this
    /// handler before killing the process. An exit of a loader that has already been replaced
    /// leaves its successor alone.
    /// </summary>
    private void OnLoaderProcessExited(object? sender, EventArgs e)
    {
        using var span = Tracer.StartSpan("SystemMonitoringBridge.OnLoaderProcessExited");
        if (sender is Process process)
        {
            span.SetAttribute("loader.exited_pid", process.Id);
            span.SetAttribute("loader.exit_code", process.ExitCode);
            process.Dispose();
        }

        lock (processLock)
        {
            if (loaderProcess != sender)
                return;
            loaderProcess = null;
        }

        span.SetAttribute("loader.restarting", true);
        span.SetStatus(Status.Ok);

        // Relaunches on a thread-pool thread after one second. StartLoaderProcess checks
        // isDisposed again, so a relaunch queued before Dispose does nothing.
        _ = Task.Delay(1000).ContinueWith(_ => StartLoaderProcess());
    }

    private void WriteMessage(object message)
    {
        using var span = Tracer.StartSpan("SystemMonitoringBridge.WriteMessage");
        span.SetAttribute("loader.message_type", message.GetType().Name);
        span.SetAttribute("loader.pipe_name", monitoringPipeName);
        try
        {
            // Every message uses a new connection to the local pipe server. If no server accepts
            // within 5000 ms, Connect throws and the catch below records the failure.
            using var pipe = new NamedPipeClientStream(".", monitoringPipeName, PipeDirection.Out);
            pipe.Connect(5000);

            var messageJson = JsonSerializer.SerializeToUtf8Bytes(message, jsonOptions);
            int length = messageJson.Length;

            // Two-byte big-endian length prefix. A 300-byte payload is sent as bytes 1 and 44.
            // Above 65535 bytes the high byte no longer holds the full quotient.
            pipe.WriteByte((byte)(length / 256));
            pipe.WriteByte((byte)(length & 255));
            pipe.Write(messageJson, 0, messageJson.Length);
            pipe.Flush();

            span.SetAttribute("loader.message_size", length);
            span.SetAttribute("loader.success", true);
            span.SetStatus(Status.Ok);
        }
        catch (Exception ex)
        {
            span.SetAttribute("loader.error", "writeFailed");
            span.SetAttribute("loader.error_message", ex.Message);
            span.SetStatus(Status.Error.WithDescription(ex.Message));
        }
    }

    public void Dispose()
    {
        using var span = Tracer.StartSpan("SystemMonitoringBridge.Dispose");
        if (isDisposed)
        {
            span.SetAttribute("loader.already_disposed", true);
            span.SetStatus(Status.Ok);
            return;
        }

        // Set before stopping the loader so that a relaunch already queued by
        // OnLoaderProcessExited sees it and skips.
        isDisposed = true;
        span.SetAttribute("loader.disposing", true);

        StopLoaderProcess();

        GC.SuppressFinalize(this);

        span.SetStatus(Status.Ok);
    }

    private void StopLoaderProcess()
    {
        using var span = Tracer.StartSpan("SystemMonitoringBridge.StopLoaderProcess");
        lock (processLock)
        {
            if (loaderProcess is not null && !loaderProcess.HasExited)
            {
                span.SetAttribute("loader.stopping_process", true);
                span.SetAttribute("loader.pid", loaderProcess.Id);

                try
                {
                    // Unsubscribing before Kill keeps this intentional stop from triggering the
                    // automatic relaunch. WaitForExit then blocks under the lock until the process
                    // is gone.
                    loaderProcess.Exited -= OnLoaderProcessExited;
                    loaderProcess.Kill();
                    loaderProcess.WaitForExit();

                    span.SetAttribute("loader.process_stopped", true);
                    span.SetAttribute("loader.exit_code", loaderProcess.ExitCode);
                }
                catch (Exception ex)
                {
                    span.SetAttribute("loader.error", "stopFailed");
                    span.SetAttribute("loader.error_message", ex.Message);
                    span.SetStatus(Status.Error.WithDescription(ex.Message));
                }
            }
            else
            {
                span.SetAttribute("loader.no_process_to_stop", true);
            }

            // Also releases the handle of a process that had already exited, so loaderProcess is
            // always null after this method.
            loaderProcess?.Dispose();
            loaderProcess = null;

            span.SetStatus(Status.Ok);
        }
    }
}
