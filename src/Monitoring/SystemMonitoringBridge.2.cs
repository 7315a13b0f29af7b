using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using OpenTelemetry;
using OpenTelemetry.Trace;
using DrasaTra.OpenTelemetry;

namespace DrasaTra.Monitoring {
    public class SystemMonitoringBridge : IMonitoringBridge, IDisposable {
        private static readonly Tracer Tracer = OpenTelemetryManager.Instance.GetTracer();

        private const string monitoringPipeName = "SolriviaMonitoring";

        private readonly string loaderExecutablePath;
        private readonly JsonSerializerOptions jsonOptions;
        private volatile bool isDisposed;

        private readonly object processLock = new object();
        private Process? loaderProcess;

        private string? baseUrl;
        private string? sessionSecret;
        private string? token;
        private string? examUuid;
        private string? studentUuid;

        private readonly DefenderEventWatcher? defenderEventWatcher;

        public SystemMonitoringBridge(DefenderEventWatcher? defenderEventWatcher = null) {
            this.defenderEventWatcher = defenderEventWatcher;

            var executableName = "SolriviaLoader.exe";

            this.loaderExecutablePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Solrivia",
                executableName);

            this.jsonOptions = new JsonSerializerOptions {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
        }

        public void StartSurveillance(string baseUrl, string sessionSecret, string token, string examUuid, string studentUuid) {
            using var span = Tracer.StartActiveSpan("SystemMonitoringBridge.StartSurveillance");
            span.SetAttribute("loader.base_url", baseUrl);
            span.SetAttribute("loader.exam_uuid", examUuid);
            span.SetAttribute("loader.student_uuid", studentUuid);
            span.SetAttribute("loader.has_session_secret", !string.IsNullOrEmpty(sessionSecret));
            span.SetAttribute("loader.has_token", !string.IsNullOrEmpty(token));
            span.SetAttribute("loader.operating_system", Environment.OSVersion.VersionString);

            this.baseUrl = baseUrl;
            this.sessionSecret = sessionSecret;
            this.token = token;
            this.examUuid = examUuid;
            this.studentUuid = studentUuid;

            // Update Defender event watcher with new session info
            defenderEventWatcher?.UpdateSession(examUuid, studentUuid);

            StopLoaderProcess();
            StartLoaderProcess();
        }

        private void StartLoaderProcess() {
            using var span = Tracer.StartActiveSpan("SystemMonitoringBridge.StartLoaderProcess");
            span.SetAttribute("loader.executable_path", loaderExecutablePath);

            lock (processLock) {
                span.SetAttribute("loader.lock_acquired", true);

                if (isDisposed) {
                    span.SetAttribute("loader.skipped", "disposed");
                    span.SetStatus(Status.Ok);
                    return;
                }

                if (loaderProcess != null && !loaderProcess.HasExited) {
                    span.SetAttribute("loader.skipped", "alreadyRunning");
                    span.SetAttribute("loader.existing_pid", loaderProcess.Id);
                    span.SetStatus(Status.Ok);
                    return;
                }

                try {
                    if (!File.Exists(loaderExecutablePath)) {
                        span.SetAttribute("loader.executable_path", loaderExecutablePath);
                        span.SetAttribute("loader.error", "executableNotFound");
                        span.SetStatus(Status.Error.WithDescription("Loader executable not found"));
                        return;
                    }

                    span.SetAttribute("loader.executable_path", loaderExecutablePath);
                    span.SetAttribute("loader.executable_found", true);

                    loaderProcess = new Process {
                        StartInfo = new ProcessStartInfo {
                            FileName = loaderExecutablePath,
                            UseShellExecute = true,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            WorkingDirectory = Path.GetDirectoryName(loaderExecutablePath)
                        },
                        EnableRaisingEvents = true
                    };

                    loaderProcess.Exited += OnLoaderProcessExited;
                    loaderProcess.Start();

                    span.SetAttribute("loader.process_started", true);
                    span.SetAttribute("loader.pid", loaderProcess.Id);

                    if (baseUrl != null && sessionSecret != null && token != null && examUuid != null && studentUuid != null) {
                        span.SetAttribute("loader.sending_surveillance_message", true);

                        var message = new StartSurveillanceMessage(
                            baseUrl,
                            sessionSecret,
                            token,
                            examUuid,
                            studentUuid);

                        WriteMessage(message);
                    }
                    else {
                        span.SetAttribute("loader.skipped_surveillance_message", true);

                        span.SetAttribute("loader.missing_base_url", baseUrl == null);
                        span.SetAttribute("loader.missing_session_secret", sessionSecret == null);
                        span.SetAttribute("loader.missing_token", token == null);
                        span.SetAttribute("loader.missing_exam_uuid", examUuid == null);
                        span.SetAttribute("loader.missing_student_uuid", studentUuid == null);
                    }

                    span.SetStatus(Status.Ok);
                }
                catch (Exception ex) {
                    span.SetAttribute("loader.executable_path", loaderExecutablePath);
                    span.SetAttribute("loader.error", "startFailed");
                    span.SetAttribute("loader.error_message", ex.Message);

                    span.SetStatus(Status.Error.WithDescription(ex.Message));
                }
            }
        }

        private void OnLoaderProcessExited(object? sender, EventArgs e) {
            using var span = Tracer.StartActiveSpan("SystemMonitoringBridge.OnLoaderProcessExited");

            if (sender is Process process) {
                span.SetAttribute("loader.exited_pid", process.Id);
                span.SetAttribute("loader.exit_code", process.ExitCode);
                process.Dispose();
            }

            lock (processLock) {
                loaderProcess = null;
            }

            span.SetAttribute("loader.restarting", true);
            span.SetStatus(Status.Ok);

            Task.Delay(1000).ContinueWith(_ => StartLoaderProcess());
        }

        private void WriteMessage(object message) {
            using var span = Tracer.StartActiveSpan("SystemMonitoringBridge.WriteMessage");
            span.SetAttribute("loader.message_type", message.GetType().Name);
            span.SetAttribute("loader.pipe_name", monitoringPipeName);

            try {
                using var client = new NamedPipeClientStream(
                    ".",
                    monitoringPipeName,
                    PipeDirection.Out);

                client.Connect(5000);

                var data = JsonSerializer.SerializeToUtf8Bytes(message, jsonOptions);

                int length = data.Length;
                client.WriteByte((byte)(length / 256));
                client.WriteByte((byte)(length & 255));
                client.Write(data, 0, data.Length);
                client.Flush();

                span.SetAttribute("loader.message_size", length);
                span.SetAttribute("loader.success", true);
                span.SetStatus(Status.Ok);
            }
            catch (Exception ex) {
                span.SetAttribute("loader.error", "writeFailed");
                span.SetAttribute("loader.error_message", ex.Message);

                span.SetStatus(Status.Error.WithDescription(ex.Message));
            }
        }

        public void Dispose() {
            using var span = Tracer.StartActiveSpan("SystemMonitoringBridge.Dispose");

            if (isDisposed) {
                span.SetAttribute("loader.already_disposed", true);
                span.SetStatus(Status.Ok);
                return;
            }

            isDisposed = true;

            span.SetAttribute("loader.disposing", true);

            StopLoaderProcess();
            GC.SuppressFinalize(this);

            span.SetStatus(Status.Ok);
        }

        private void StopLoaderProcess() {
            using var span = Tracer.StartActiveSpan("SystemMonitoringBridge.StopLoaderProcess");

            lock (processLock) {
                if (loaderProcess != null && !loaderProcess.HasExited) {
                    span?.SetAttribute("loader.stopping_process", true);
                    span?.SetAttribute("loader.pid", loaderProcess.Id);

                    try {
                        loaderProcess.Exited -= OnLoaderProcessExited;

                        loaderProcess.Kill();
                        loaderProcess.WaitForExit();

                        span?.SetAttribute("loader.process_stopped", true);
                        span?.SetAttribute("loader.exit_code", loaderProcess.ExitCode);
                    }
                    catch (Exception ex) {
                        span?.SetAttribute("loader.error", "stopFailed");
                        span?.SetAttribute("loader.error_message", ex.Message);

                        span?.SetStatus(Status.Error.WithDescription(ex.Message));
                    }
                }
                else {
                    span?.SetAttribute("loader.no_process_to_stop", true);
                }

                loaderProcess?.Dispose();
                loaderProcess = null;

                span?.SetStatus(Status.Ok);
            }
        }

        private readonly struct StartSurveillanceMessage {
            public string Id { get; init; }
            public string BaseUrl { get; init; }
            public string SessionSecret { get; init; }
            public string Token { get; init; }
            public string ExamUuid { get; init; }
            public string StudentUuid { get; init; }

            public StartSurveillanceMessage(string baseUrl, string sessionSecret, string token, string examUuid, string studentUuid) {
                Id = "StartSurveillance";
                BaseUrl = baseUrl;
                SessionSecret = sessionSecret;
                Token = token;
                ExamUuid = examUuid;
                StudentUuid = studentUuid;
            }
        }
    }
}
