using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using DrasaTra.Audio;
using DrasaTra.Brightness;
using DrasaTra.EncryptionKey;
using DrasaTra.KioskMode;
using DrasaTra.Logging;
using DrasaTra.Monitoring;
using DrasaTra.MouseSettings;
using DrasaTra.KeyboardLayout;
using DrasaTra.SessionSecret;
using DrasaTra.Screenshot;
using DrasaTra.Networking;
using DrasaTra.AppInfo;
using DrasaTra.OpenTelemetry;
using DrasaTra.UserSwitch;
using Microsoft.Web.WebView2.Core;

namespace DrasaTra;


public partial class MainWindow : Window
{
    private static readonly int MAX_SOLRIVIA_DATA_DIR_DELETION_ATTEMPTS = 25;
    private static readonly int SOLRIVIA_DATA_DIR_DELETION_INTERVAL = 200;

    private readonly ErrorLoggingService errorLoggingService;
    private KioskBridge? bridge;
    private DrasaTra.Brightness.IBrightnessBridge? brightness;
    private DrasaTra.Audio.IAudioBridge? audio;
    private DrasaTra.Screenshot.IScreenshotBridge? screenshotBridge;
    private DrasaTra.SessionSecret.ISessionBridge? sessionBridge;
    private DrasaTra.EncryptionKey.IEncryptionKeyBridge? encryptionKeyBridge;
    private DrasaTra.Monitoring.IMonitoringBridge? monitoringBridge;
    private DrasaTra.MouseSettings.IMouseSettingsBridge? mouseSettings;
    private DrasaTra.KeyboardLayout.IKeyboardLayoutBridge? keyboardLayout;
    private DrasaTra.Networking.INetworkBridge? network;
    private DrasaTra.AppInfo.IAppInfoBridge? appInfo;
    private DrasaTra.UserSwitch.UserSwitchWatcher? userSwitchWatcher;
    private DrasaTra.Monitoring.DefenderEventWatcher? defenderWatcher;
    private bool _defenderWatcherStarted = false;

    private readonly HttpClient httpClient = new HttpClient();

    private static readonly int[] ZoomSteps = [50, 67, 75, 90, 100, 110, 125, 150, 175, 200];
    private const int DefaultZoomStepIndex = 4; // 100%
    private int currentZoomStepIndex = DefaultZoomStepIndex;

    private const int ErrorDetailMaxLength = 4096;

    public MainWindow(ErrorLoggingService errorLoggingService)
    {
        this.errorLoggingService = errorLoggingService;
        InitializeComponent();
        SetupInputHooks();
        InitializeAsync();
    }

    private static void SetupInputHooks()
    {
        KeyboardHookManager.SetupHook();
        MouseHookManager.SetupHook();
    }

    private static bool TrueInDebugMode
    {
#if DEBUG
        get { return true; }
#else
        get { return false; }
#endif
    }

    // This mode is true when running tests on development environment
    private static bool TrueInTestMode
    {
#if TEST
        get { return true; }
#else
        get { return false; }
#endif
    }

    private string? GenerateAuthToken(string requestUrl, string timestamp)
    {
        string? key = sessionBridge?.GetSessionSecret();
        if (key == null)
        {
            // no token can be created for the request
            return null;
        }

        var message = $"{timestamp}:{requestUrl}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
        return Convert.ToBase64String(hash);
    }

    private async void InitializeAsync()
    {
        // Fresh state for every (re)start: clear up any data left by a previous run.
        ClearSolriviaDataDir();

        var solriviaDataDir = SolriviaDataDir();
        // Disable HTTP/HTTPS proxy so the WebView cannot use third-party proxy software
        // (which could route content outside the intended server).
        var env = await CoreWebView2Environment.CreateAsync(null, solriviaDataDir,
            new CoreWebView2EnvironmentOptions("--no-proxy-server"));
        await WebView.EnsureCoreWebView2Async(env);
        await WebView.CoreWebView2.Profile.ClearBrowsingDataAsync();
        await errorLoggingService.EnableWebViewRuntimeErrorLogging(WebView.CoreWebView2);
        ApplyZoomStep();

        WebView.CoreWebView2.SourceChanged += (sender, args) =>
        {
            var urlInfo = ExtractDetailsFromUrl(WebView.CoreWebView2.Source);
            if (urlInfo is (string host, int port))
            {
                OpenTelemetryManager.Instance.UpdateOtlpEndpoint(
                    host: host,
                    port: port,
                    path: "/telemetry/v1/traces");
                // prevent duplicated starts on navigation of the same website
                if (defenderWatcher is not null && !_defenderWatcherStarted)
                {
                    _defenderWatcherStarted = true;
                    defenderWatcher.Start(); // fire and forget
                }
            }
        };

        WebView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        WebView.CoreWebView2.WebResourceRequested += (sender, args) =>
        {
            string requestUrl = args.Request.Uri;
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            string? token = GenerateAuthToken(requestUrl, timestamp);
            if (token != null)
            {
                args.Request.Headers.SetHeader(name: "X-App-Auth", value: token);
                args.Request.Headers.SetHeader(name: "X-App-Timestamp", value: timestamp);
            }
        };

        WebView.CoreWebView2.ContextMenuRequested += (sender, args) =>
        {
            if (TrueInDebugMode) return;
            // Remove files, places and everything from the menus
            IList<CoreWebView2ContextMenuItem> menuList = args.MenuItems;
            var allowedMenuItems = new string[] { "reload", "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll", "play", "pause" };
            for (int i = menuList.Count - 1; i >= 0; i--)
            {
                if (!allowedMenuItems.Contains(menuList[i].Name))
                {
                    menuList.RemoveAt(i);
                }
            }
        };
        WebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        WebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
        WebView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
        WebView.CoreWebView2.Settings.AreHostObjectsAllowed = true;
        WebView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
        WebView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
        WebView.CoreWebView2.Settings.IsReputationCheckingRequired = false;
        WebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
        WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
        WebView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
        WebView.CoreWebView2.Settings.AreDevToolsEnabled = TrueInDebugMode || TrueInTestMode;
        WebView.KeyDown += WebView_KeyDown;
        await BlockFilePicker();

        bridge = new KioskBridge();
        // Hand each host event on to the page, on the UI thread: some are raised elsewhere, such as
        // BrightnessChanged on a WMI thread.
        bridge.ClientNotification += (sender, payload) =>
            Dispatcher.Invoke(() => WebView.CoreWebView2.PostWebMessageAsJson(payload));

        // Device Management

        userSwitchWatcher = new UserSwitchWatcher(bridge);
        userSwitchWatcher.Start();

        audio = new SystemAudioBridge();
        audio.Register(bridge);

        brightness = new SystemBrightnessBridge();
        brightness.Register(bridge);

        screenshotBridge = new SystemScreenshotBridge();
        screenshotBridge.Register(bridge);

        // Session Management
        encryptionKeyBridge = new SystemEncryptionKeyBridge();
        encryptionKeyBridge.Register(bridge);

        sessionBridge = new SystemSessionBridge(encryptionKeyBridge: encryptionKeyBridge);
        sessionBridge.Register(bridge);

        // Anti-Cheating
        defenderWatcher = new DefenderEventWatcher();
        monitoringBridge = new SystemMonitoringBridge(defenderEventWatcher: defenderWatcher);
        monitoringBridge.Register(bridge, sessionBridge: sessionBridge);

        mouseSettings = new SystemMouseSettingsBridge();
        mouseSettings.Register(bridge);

        // I18n
        keyboardLayout = new KeyboardLayoutBridge(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        keyboardLayout.Register(bridge);

        // Networking
        network = new NetworkBridge();
        network.Register(bridge);

        Assembly asm = Assembly.GetExecutingAssembly();
        string requiredMinServerVersion = GetRequiredMinServerVersion(asm);
        appInfo = new AppInfoBridge(asm.GetName().Version?.ToString(3) ?? "unknown",
            requiredMinServerVersion);
        appInfo.Register(bridge);

        bridge.RegisterHandler("ShutdownRequested", (args) => { Application.Current.Shutdown(1); });

        bridge.RegisterQuery("checkServerURL", argTypes: [typeof(JsonElement)], async args =>
        {
            var urlString = ((JsonElement)args[0]).GetString();
            Uri.TryCreate(urlString, UriKind.Absolute, out var targetUri);
            try
            {
                HttpResponseMessage resp = await httpClient.PostAsync(urlString, null);

                if (resp.IsSuccessStatusCode)
                {
                    return new Dictionary<string, object> { ["ok"] = true };
                }

                return await BuildErrorDictAsync("unknown", null, targetUri,
                    statusCode: (int)resp.StatusCode,
                    reasonPhrase: resp.ReasonPhrase);
            }
            catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.SecureConnectionError)
            {
                return await BuildErrorDictAsync("certificate", ex, targetUri);
            }
            catch (Exception ex)
            {
                return await BuildErrorDictAsync("unknown", ex, targetUri);
            }
        });

        WebView.CoreWebView2.PermissionRequested += delegate (object? sender, CoreWebView2PermissionRequestedEventArgs args)
        {
            if (args.PermissionKind == CoreWebView2PermissionKind.Microphone)
            {
                // Allow microphone access
                args.State = CoreWebView2PermissionState.Allow;
            }
            else
            {
                // Do not allow any other permissions
                args.State = CoreWebView2PermissionState.Deny;
            }
            args.Handled = true;
        };

        WebView.CoreWebView2.AddHostObjectToScript("windowsKioskAPI", bridge);

        // Get HTML from embedded resources
        using var streamReader = new StreamReader(asm.GetManifestResourceStream("landing-page.html")!);
        var html = streamReader.ReadToEnd();

        WebView.CoreWebView2.NavigationCompleted += (sender, args) =>
        {
            if (args.IsSuccess || args.HttpStatusCode != 0)
            {
                // Do not touch navigations to HTTP servers
                return;
            }
            WebView.CoreWebView2.NavigateToString(html);
        };

        WebView.CoreWebView2.NavigateToString(html);
    }

    private void WebView_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl and Alt modifier state (either side)
        bool ctrl = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl);
        bool alt = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt);

        // WebView has focus, so we don't intercept input events, only check for shortcuts
        if (ctrl && !alt)
        {
            switch (e.Key)
            {
                case System.Windows.Input.Key.R:  // Ctrl+R (Reload)
                    WebView.Reload();
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.Add: // NumPad '+'
                case System.Windows.Input.Key.OemPlus:
                    ZoomIn();
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.Subtract: // NumPad '-'
                case System.Windows.Input.Key.OemMinus:
                    ZoomOut();
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.D0:
                case System.Windows.Input.Key.NumPad0:
                    ResetZoom();
                    e.Handled = true;
                    break;
            }
        }
    }

    private void ApplyZoomStep()
    {
        WebView.ZoomFactor = ZoomSteps[currentZoomStepIndex] / 100.0;
    }

    private void ZoomIn()
    {
        currentZoomStepIndex = Math.Min(currentZoomStepIndex + 1, ZoomSteps.Length - 1);
        ApplyZoomStep();
    }

    private void ZoomOut()
    {
        currentZoomStepIndex = Math.Max(currentZoomStepIndex - 1, 0);
        ApplyZoomStep();
    }

    private void ResetZoom()
    {
        currentZoomStepIndex = DefaultZoomStepIndex;
        ApplyZoomStep();
    }

    private async Task BlockFilePicker()
    {
        await WebView.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.enable", "{}");
        await WebView.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.setInterceptFileChooserDialog", "{\"enabled\":true}");

        var receiver = WebView.CoreWebView2.GetDevToolsProtocolEventReceiver("Page.fileChooserOpened");
        receiver.DevToolsProtocolEventReceived += (sender, args) =>
        {
            // Do nothing -> Dialog never opens
        };
    }

    private static string SolriviaDataDir() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solrivia");

    private static (string host, int? port)? ExtractDetailsFromUrl(string url)
    {
        try
        {
            Uri uri = new Uri(url);
            return (uri.Host, uri.Port);
        }
        catch (Exception)
        {
            // Handle invalid URI
        }
        return null;
    }

    private static void ClearSolriviaDataDir()
    {
        // Keep everything as is when running in dev or test
        if (TrueInDebugMode)
        {
            return;
        }
        string dir = SolriviaDataDir();
        int actualDurationMs = MAX_SOLRIVIA_DATA_DIR_DELETION_ATTEMPTS * SOLRIVIA_DATA_DIR_DELETION_INTERVAL;
        DateTime threshold = DateTime.UtcNow.AddMilliseconds(actualDurationMs);
        while (Directory.Exists(dir) && DateTime.UtcNow < threshold)
        {
            try
            {
                Directory.Delete(dir, true); // recursive
            }
            catch
            {
                // Ignore and retry
                System.Threading.Thread.Sleep(SOLRIVIA_DATA_DIR_DELETION_INTERVAL);
            }
        }

        if (Directory.Exists(dir))
        {
            Debug.WriteLine($"Warning: Directory {dir} could not be deleted within {actualDurationMs}ms.");
        }
        else
        {
            Debug.WriteLine($"Successfully deleted directory {dir}: before deadline {threshold}");
        }
    }

    private static string GetRequiredMinServerVersion(Assembly assembly)
    {
        string? v = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "MinServerVersion")
            ?.Value;
        if (string.IsNullOrWhiteSpace(v))
        {
            throw new InvalidOperationException("Missing required MinServerVersion configuration.");
        }
        return v;
    }

    private static async Task<Dictionary<string, object>> BuildErrorDictAsync(
        string errorKind, Exception? ex, Uri? targetUri,
        int? statusCode = null, string? reasonPhrase = null)
    {
        var details = new Dictionary<string, object>();
        if (statusCode is not null) details["statusCode"] = statusCode;
        if (reasonPhrase is not null) details["reasonPhrase"] = reasonPhrase;
        if (ex is not null)
        {
            string detail = ex.ToString();
            if (detail.Length > ErrorDetailMaxLength)
            {
                detail = detail[..ErrorDetailMaxLength] + "...[truncated]";
            }
            var exceptionDetails = new Dictionary<string, object>
            {
                ["type"] = ex.GetType().Name,
                ["message"] = ex.Message,
                ["detail"] = detail,
            };
            if (ex is HttpRequestException httpEx)
            {
                exceptionDetails["httpRequestError"] = httpEx.HttpRequestError.ToString();
            }
            details["exception"] = exceptionDetails;
        }
        details["diagnostics"] = await NetworkDiagnostics.CollectAsync(targetUri);
        return new Dictionary<string, object>
        {
            ["ok"] = false,
            ["error"] = errorKind,
            ["details"] = details,
        };
    }

    private void CloseWebView()
    {
        // Kill the WebView so that user does not have access to browser window
        var browserProcess = System.Diagnostics.Process.GetProcessById(Convert.ToInt32(WebView.CoreWebView2.BrowserProcessId));
        WebView.Dispose();
        try
        {
            browserProcess.WaitForExit(5000); // wait max 5 seconds
        }
        catch (Exception) { } // ignore
    }

    protected override void OnClosed(EventArgs e)
    {
        errorLoggingService.DisableWebViewRuntimeErrorLogging();
        base.OnClosed(e);
        userSwitchWatcher?.Dispose();
        (monitoringBridge as IDisposable)?.Dispose();
        defenderWatcher?.Dispose();
        (encryptionKeyBridge as IDisposable)?.Dispose();
        SystemAudio.Instance.Dispose();
        (audio as IDisposable)?.Dispose();
        (network as IDisposable)?.Dispose();
        KeyboardHookManager.ReleaseHook();
        MouseHookManager.ReleaseHook();
        CloseWebView();
        ClearSolriviaDataDir();
    }

}
