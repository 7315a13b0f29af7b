using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using OpenTelemetry.Trace;

namespace DrasaTra.NSA
{
    /// <summary>
    /// NSA bridge implementation for monitoring exam sessions.
    /// This class manages communication with the NSA executable for surveillance of student activities during examinations.
    /// </summary>
    public class SystemNSABridge : INSABridge, IDisposable
    {
        /// <summary>
        /// Named pipe identifier for NSA communication.
        /// </summary>
        private const string nsaPipeName = "SolriviaNSA";

        /// <summary>
        /// Path to the NSA executable (nsa-windows-amd64.exe).
        /// </summary>
        private readonly string nsaExecutablePath;

        /// <summary>
        /// JSON serialization options for NSA communication.
        /// </summary>
        private readonly JsonSerializerOptions jsonOptions;

        /// <summary>
        /// Flag indicating whether the instance has been disposed.
        /// </summary>
        private volatile bool isDisposed;

        /// <summary>
        /// Handle to the NSA process.
        /// </summary>
        private Process? nsaProcess;

        /// <summary>
        /// The base URL of the Solrivia API.
        /// </summary>
        private string? baseUrl;

        /// <summary>
        /// The session secret for authentication.
        /// </summary>
        private string? sessionSecret;

        /// <summary>
        /// The authentication token.
        /// </summary>
        private string? token;

        /// <summary>
        /// The exam UUID being monitored.
        /// </summary>
        private string? examUuid;

        /// <summary>
        /// The student UUID.
        /// </summary>
        private string? studentUuid;

        /// <summary>
        /// Object used for synchronizing access to the process.
        /// </summary>
        private readonly object processLock = new();

        /// <summary>
        /// Tracer used for recording NSA operations.
        /// </summary>
        private static readonly Tracer Tracer = DrasaTra.OpenTelemetry.OpenTelemetryManager.Instance.GetTracer();

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemNSABridge"/> class.
        /// Sets up NSA executable path and JSON serialization options.
        /// </summary>
        public SystemNSABridge()
        {
            var fileName = "nsa-windows-amd64.exe";
            nsaExecutablePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Solrivia", fileName);

            jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            };
        }

        /// <summary>
        /// Starts exam surveillance with the specified configuration.
        /// </summary>
        /// <param name="baseUrl">The base URL of the Solrivia API.</param>
        /// <param name="sessionSecret">The session secret for authentication.</param>
        /// <param name="token">The authentication token.</param>
        /// <param name="examUuid">The exam UUID to monitor.</param>
        /// <param name="studentUuid">The student UUID.</param>
        public void StartSurveillance(string baseUrl, string sessionSecret, string token, string examUuid, string studentUuid)
        {
            using var span = Tracer.StartSpan("SystemNSABridge.StartSurveillance");

            span.SetAttribute("nsa.base_url", baseUrl);
            span.SetAttribute("nsa.exam_uuid", examUuid);
            span.SetAttribute("nsa.student_uuid", studentUuid);
            span.SetAttribute("nsa.has_session_secret", sessionSecret != null);
            span.SetAttribute("nsa.has_token", token != null);
            span.SetAttribute("nsa.operating_system", Environment.OSVersion.VersionString);

            // Store the surveillance parameters under processLock, so a restart never sends a mix
            // of old and new ones
            lock (processLock)
            {
                this.baseUrl = baseUrl;
                this.sessionSecret = sessionSecret;
                this.token = token;
                this.examUuid = examUuid;
                this.studentUuid = studentUuid;
            }

            // Terminate any existing exam surveillance with NSA executable
            StopNSAProcess();

            // Start NSA executable process
            StartNSAProcess();
        }

        /// <summary>
        /// Starts the NSA executable process if it's not already running.
        /// </summary>
        private void StartNSAProcess()
        {
            using var span = Tracer.StartSpan("SystemNSABridge.StartNSAProcess");

            span.SetAttribute("nsa.executable_path", nsaExecutablePath);

            lock (processLock)
            {
                span.SetAttribute("nsa.lock_acquired", true);

                if (isDisposed)
                {
                    span.SetAttribute("nsa.skipped", "disposed");
                    span.SetStatus(Status.Ok);
                    return;
                }

                if (nsaProcess != null && !nsaProcess.HasExited)
                {
                    span.SetAttribute("nsa.skipped", "alreadyRunning");
                    span.SetAttribute("nsa.existing_pid", nsaProcess.Id);
                    span.SetStatus(Status.Ok);
                    return;
                }

                try
                {
                    if (!File.Exists(nsaExecutablePath))
                    {
                        span.SetAttribute("nsa.executable_path", nsaExecutablePath);
                        span.SetAttribute("nsa.error", "executableNotFound");
                        span.SetStatus(Status.Error.WithDescription("NSA executable not found"));
                        return; // Silently skip if NSA executable doesn't exist
                    }

                    span.SetAttribute("nsa.executable_path", nsaExecutablePath);
                    span.SetAttribute("nsa.executable_found", true);

                    nsaProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = nsaExecutablePath,
                            UseShellExecute = true,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            WorkingDirectory = Path.GetDirectoryName(nsaExecutablePath),
                        },
                        EnableRaisingEvents = true
                    };

                    nsaProcess.Exited += OnNSAProcessExited;
                    nsaProcess.Start();

                    span.SetAttribute("nsa.process_started", true);
                    span.SetAttribute("nsa.pid", nsaProcess.Id);

                    // Always send StartSurveillance if we have the required parameters
                    if (baseUrl != null && sessionSecret != null && token != null && examUuid != null && studentUuid != null)
                    {
                        span.SetAttribute("nsa.sending_surveillance_message", true);
                        WriteMessage(new StartSurveillanceMessage(
                            baseUrl,
                            sessionSecret,
                            token,
                            examUuid,
                            studentUuid
                        ));
                    }
                    else
                    {
                        span.SetAttribute("nsa.skipped_surveillance_message", true);
                        span.SetAttribute("nsa.missing_base_url", baseUrl == null);
                        span.SetAttribute("nsa.missing_session_secret", sessionSecret == null);
                        span.SetAttribute("nsa.missing_token", token == null);
                        span.SetAttribute("nsa.missing_exam_uuid", examUuid == null);
                        span.SetAttribute("nsa.missing_student_uuid", studentUuid == null);
                    }

                    span.SetStatus(Status.Ok);
                }
                catch (Exception ex)
                {
                    // Process failed to start
                    span.SetAttribute("nsa.executable_path", nsaExecutablePath);
                    span.SetAttribute("nsa.error", "startFailed");
                    span.SetAttribute("nsa.error_message", ex.Message);
                    span.SetStatus(Status.Error.WithDescription(ex.Message));

                    // Drop the process that failed to start, so the next HasExited check does not throw
                    nsaProcess?.Dispose();
                    nsaProcess = null;
                }
            }
        }

        /// <summary>
        /// Handles the NSA process exited event by restarting the process after a short delay.
        /// This ensures continuous surveillance during exam sessions.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void OnNSAProcessExited(object? sender, EventArgs e)
        {
            using var span = Tracer.StartSpan("SystemNSABridge.OnNSAProcessExited");

            if (sender is Process process)
            {
                span.SetAttribute("nsa.exited_pid", process.Id);
                span.SetAttribute("nsa.exit_code", process.ExitCode);
                process.Dispose();
            }

            lock (processLock)
            {
                // An exit of a process that has already been replaced leaves its successor alone
                if (nsaProcess != sender)
                    return;
                nsaProcess = null;
            }

            // Wait a bit before restarting to avoid rapid restart loops
            span.SetAttribute("nsa.restarting", true);
            span.SetStatus(Status.Ok);
            
            Task.Delay(1000).ContinueWith(_ => StartNSAProcess());
        }

        /// <summary>
        /// Writes a message to the NSA named pipe for IPC communication.
        /// Messages are serialized as UTF-8 bytes with a 2-byte length header.
        /// </summary>
        /// <param name="message">The message object to serialize and send.</param>
        private void WriteMessage(object message)
        {
            using var span = Tracer.StartSpan("SystemNSABridge.WriteMessage");

            span.SetAttribute("nsa.message_type", message.GetType().Name);
            span.SetAttribute("nsa.pipe_name", nsaPipeName);

            try
            {
                using var pipe = new NamedPipeClientStream(".", nsaPipeName, PipeDirection.Out);
                pipe.Connect(5000); // 5 second timeout

                var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(message, jsonOptions);

                // Send length prefix (2 bytes) followed by JSON data
                var length = jsonBytes.Length;
                pipe.WriteByte((byte)(length / 256));
                pipe.WriteByte((byte)(length % 256));
                pipe.Write(jsonBytes, 0, jsonBytes.Length);
                pipe.Flush();

                span.SetAttribute("nsa.message_size", length);
                span.SetAttribute("nsa.success", true);
                span.SetStatus(Status.Ok);
            }
            catch (Exception ex)
            {
                // Handle communication errors silently
                span.SetAttribute("nsa.error", "writeFailed");
                span.SetAttribute("nsa.error_message", ex.Message);
                span.SetStatus(Status.Error.WithDescription(ex.Message));
            }
        }

        /// <summary>
        /// Disposes the NSA bridge, stopping surveillance and cleaning up resources.
        /// Ensures the NSA process is properly stopped and all resources are released.
        /// </summary>
        public void Dispose()
        {
            using var span = Tracer.StartSpan("SystemNSABridge.Dispose");

            if (isDisposed)
            {
                span.SetAttribute("nsa.already_disposed", true);
                span.SetStatus(Status.Ok);
                return;
            }

            isDisposed = true;
            span.SetAttribute("nsa.disposing", true);

            StopNSAProcess();
            GC.SuppressFinalize(this);

            span.SetStatus(Status.Ok);
        }

        /// <summary>
        /// Stops the NSA process if it's currently running.
        /// Forcibly terminates the process and waits for it to exit.
        /// </summary>
        private void StopNSAProcess()
        {
            using var span = Tracer.StartSpan("SystemNSABridge.StopNSAProcess");

            lock (processLock)
            {
                if (nsaProcess != null && !nsaProcess.HasExited)
                {
                    span.SetAttribute("nsa.stopping_process", true);
                    span.SetAttribute("nsa.pid", nsaProcess.Id);

                    try
                    {
                        nsaProcess.Exited -= OnNSAProcessExited;
                        nsaProcess.Kill();
                        nsaProcess.WaitForExit();
                        span.SetAttribute("nsa.process_stopped", true);
                        span.SetAttribute("nsa.exit_code", nsaProcess.ExitCode);
                    }
                    catch (Exception ex)
                    {
                        // Process might have already exited
                        span.SetAttribute("nsa.error", "stopFailed");
                        span.SetAttribute("nsa.error_message", ex.Message);
                        span.SetStatus(Status.Error.WithDescription(ex.Message));
                    }
                }
                else
                {
                    span.SetAttribute("nsa.no_process_to_stop", true);
                }

                nsaProcess?.Dispose();
                nsaProcess = null;
            }

            span.SetStatus(Status.Ok);
        }

        /// <summary>
        /// Represents the message format for starting surveillance.
        /// This struct is serialized to JSON and sent to the NSA executable via named pipe.
        /// </summary>
        /// <param name="baseUrl">The base URL of the Solrivia API.</param>
        /// <param name="sessionSecret">The session secret for authentication.</param>
        /// <param name="token">The authentication token.</param>
        /// <param name="examUuid">The exam UUID to monitor.</param>
        /// <param name="studentUuid">The student UUID.</param>
        private readonly struct StartSurveillanceMessage(
            string baseUrl,
            string sessionSecret,
            string token,
            string examUuid,
            string studentUuid
        )
        {
            /// <summary>
            /// Gets the message identifier for the surveillance start command.
            /// </summary>
            public string Id { get; init; } = "StartSurveillance";

            /// <summary>
            /// Gets the base URL of the Solrivia API.
            /// </summary>
            public string BaseUrl { get; init; } = baseUrl;

            /// <summary>
            /// Gets the session secret for authentication.
            /// </summary>
            public string SessionSecret { get; init; } = sessionSecret;

            /// <summary>
            /// Gets the authentication token.
            /// </summary>
            public string Token { get; init; } = token;

            /// <summary>
            /// Gets the exam UUID to monitor.
            /// </summary>
            public string ExamUuid { get; init; } = examUuid;

            /// <summary>
            /// Gets the student UUID.
            /// </summary>
            public string StudentUuid { get; init; } = studentUuid;
        }
    }
}
