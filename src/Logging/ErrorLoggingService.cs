/*
 * Routes failures from the WPF dispatcher, the AppDomain, unobserved tasks and a WebView2 page's
 * JavaScript runtime into one ErrorLogger, created after its log directory exists. The register
 * and unregister methods attach and detach the three process-level handlers as a pair.
 * EnableWebViewRuntimeErrorLogging turns on the DevTools Runtime domain and subscribes to console
 * and exception events. It keeps the receivers in fields so DisableWebViewRuntimeErrorLogging can
 * detach them later.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace DrasaTra.Logging {
    public class ErrorLoggingService {
        private readonly ErrorLogger _errorLogger;

        private CoreWebView2DevToolsProtocolEventReceiver? _runtimeConsoleApiCalledReceiver;
        private CoreWebView2DevToolsProtocolEventReceiver? _runtimeExceptionThrownReceiver;

        public ErrorLoggingService(string appVersion, string logDirectory, long maxFileBytes, int maxArchiveFiles) {
            EnsureLogDirectoryExists(logDirectory);
            _errorLogger = new ErrorLogger(appVersion, logDirectory, maxFileBytes, maxArchiveFiles);
        }

        public void RegisterUnhandledExceptionHandlers(Application application) {
            application.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnTaskSchedulerUnobservedTaskException;
        }

        public void UnregisterUnhandledExceptionHandlers(Application application) {
            application.DispatcherUnhandledException -= OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException -= OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnTaskSchedulerUnobservedTaskException;
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            _errorLogger.Log(e.Exception.ToString(), "DispatcherUnhandledException", true);
            // Marking the exception handled stops WPF's default crash path, and Shutdown(1) then
            // still ends the app with exit code 1.
            e.Handled = true;
            Application.Current.Shutdown(1);
        }

        private void OnAppDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e) {
            // ExceptionObject can be any thrown object, so a non-Exception value is wrapped to get
            // loggable text.
            Exception exception = (e.ExceptionObject as Exception) ?? new Exception($"Non-exception unhandled error: {e.ExceptionObject}");
            _errorLogger.Log(exception.ToString(), "AppDomain.UnhandledException", e.IsTerminating);
        }

        private void OnTaskSchedulerUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e) {
            _errorLogger.Log(e.Exception.ToString(), "TaskScheduler.UnobservedTaskException", false);
            // Marks the exception observed so the runtime no longer treats it as unhandled.
            e.SetObserved();
        }

        public async Task EnableWebViewRuntimeErrorLogging(CoreWebView2 coreWebView2) {
            try {
                // Runtime.enable is awaited before subscribing so the Runtime events are reported
                // at all.
                await coreWebView2.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
                _runtimeConsoleApiCalledReceiver = coreWebView2.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled");
                _runtimeExceptionThrownReceiver = coreWebView2.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown");
                _runtimeConsoleApiCalledReceiver.DevToolsProtocolEventReceived += OnRuntimeConsoleApiCalledEventReceived;
                _runtimeExceptionThrownReceiver.DevToolsProtocolEventReceived += OnRuntimeExceptionThrownEventReceived;
            }
            catch (Exception ex) {
                _errorLogger.Log(ex.ToString(), "WebView.Runtime.enable", false);
            }
        }

        /// <summary>
        /// Each receiver is detached and cleared only if set, so a second call or a call before
        /// enabling does nothing.
        /// </summary>
        public void DisableWebViewRuntimeErrorLogging() {
            if (_runtimeConsoleApiCalledReceiver != null) {
                _runtimeConsoleApiCalledReceiver.DevToolsProtocolEventReceived -= OnRuntimeConsoleApiCalledEventReceived;
                _runtimeConsoleApiCalledReceiver = null;
            }
            if (_runtimeExceptionThrownReceiver != null) {
                _runtimeExceptionThrownReceiver.DevToolsProtocolEventReceived -= OnRuntimeExceptionThrownEventReceived;
                _runtimeExceptionThrownReceiver = null;
            }
        }

        private void OnRuntimeConsoleApiCalledEventReceived(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
            if (IsConsoleErrorPayloadOrUnknown(e.ParameterObjectAsJson)) {
                _errorLogger.Log(e.ParameterObjectAsJson, "WebView.Runtime.consoleAPICalled", false);
            }
        }

        private void OnRuntimeExceptionThrownEventReceived(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
            _errorLogger.Log(e.ParameterObjectAsJson, "WebView.Runtime.exceptionThrown", false);
        }

        /// <summary>
        /// Example: {"type":"log"} gives false and {"type":"error"} gives true. Payloads that fail
        /// to parse or have no string type give true, so they are logged rather than lost.
        /// </summary>
        private static bool IsConsoleErrorPayloadOrUnknown(string payloadJson) {
            try {
                using var document = JsonDocument.Parse(payloadJson);
                var root = document.RootElement;
                if (root.TryGetProperty("type", out var typeElement) && typeElement.ValueKind == JsonValueKind.String) {
                    return typeElement.GetString() == "error";
                }
            }
            catch {
            }
            return true;
        }

        private static void EnsureLogDirectoryExists(string path) {
            if (Directory.Exists(path)) {
                return;
            }

            // CreateDirectory also creates any missing parent directories.
            Directory.CreateDirectory(path);
        }
    }
}
