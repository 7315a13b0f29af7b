using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using DrasaTra.Logging;

namespace DrasaTra;

public class App : Application
{
    private const long MaxLogFileBytes = 1024 * 1024;
    private const int MaxLogArchiveFiles = 5;

    [STAThread]
    public static void Main()
    {
        var app = new App();
        // Logs live outside the Solrivia data folder, which MainWindow deletes on every start and close.
        var logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrasaTra", "Logs");
        var appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";
        var errorLoggingService = new ErrorLoggingService(appVersion, logDirectory, MaxLogFileBytes, MaxLogArchiveFiles);
        errorLoggingService.RegisterUnhandledExceptionHandlers(app);
        app.Run(new MainWindow(errorLoggingService));
    }

    /// <summary>
    /// Clears the clipboard; a clipboard that another program holds open is passed over.
    /// </summary>
    public static void TryClearClipboard()
    {
        try
        {
            Clipboard.Clear();
        }
        catch (COMException)
        {
        }
    }
}
