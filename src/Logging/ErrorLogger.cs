/*
 * Appends single-line key=value error entries to error.log, each followed by a blank line, under a
 * lock on one logger instance. Before every write, a file that has reached the size limit is
 * renamed to a timestamped archive, and only the newest archives up to the configured count are
 * kept. Log swallows every exception, so a failed write or rotation never reaches the caller and
 * that entry is simply lost.
 */
using System.Globalization;
using System.Text;

namespace DrasaTra.Logging;

public class ErrorLogger
{
    private readonly string _appVersion;
    private readonly string _logDirectory;
    private readonly string _activeLogPath;
    private readonly long _maxFileBytes;
    private readonly int _maxArchiveFiles;
    private readonly Func<DateTime> _nowProvider;
    private readonly object _sync = new();

    public ErrorLogger(
        string appVersion,
        string logDirectory,
        long maxFileBytes,
        int maxArchiveFiles,
        Func<DateTime>? nowProvider = null)
    {
        _appVersion = appVersion;
        _logDirectory = logDirectory;
        _activeLogPath = Path.Combine(_logDirectory, "error.log");
        _maxFileBytes = maxFileBytes;
        _maxArchiveFiles = maxArchiveFiles;
        // Timestamps in entries and archive names come from this clock, which defaults to the
        // current UTC time.
        _nowProvider = nowProvider ?? (() => DateTime.UtcNow);
    }

    public void Log(string message, string source, bool isTerminating)
    {
        try
        {
            lock (_sync)
            {
                RotateIfNeeded();
                var entry = LogEntry(message, source, isTerminating);
                File.AppendAllText(_activeLogPath, entry, Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    private string LogEntry(string message, string source, bool isTerminating)
    {
        // The "O" round-trip format gives a culture-independent timestamp with fractional seconds.
        var timestamp = _nowProvider().ToString("O", CultureInfo.InvariantCulture);
        var builder = new StringBuilder();
        builder.Append("timestamp=").Append(timestamp);
        builder.Append(" appVersion=").Append(_appVersion);
        builder.Append(" source=").Append(source);
        builder.Append(" terminating=").Append(isTerminating.ToString().ToLowerInvariant());
        builder.Append(" message=").Append(message);
        builder.AppendLine();
        builder.AppendLine();
        return builder.ToString();
    }

    private void RotateIfNeeded()
    {
        if (!File.Exists(_activeLogPath))
        {
            return;
        }

        var fileInfo = new FileInfo(_activeLogPath);
        // Rotation happens once the file has reached the limit, so the active file can exceed it
        // by up to one entry.
        if (fileInfo.Length < _maxFileBytes)
        {
            return;
        }

        var timestamp = _nowProvider().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var suffix = 0;
        string archivedPath;
        // Two rotations in the same second get suffixes 00 and 01, and so on, so an existing
        // archive is never overwritten.
        do
        {
            archivedPath = Path.Combine(_logDirectory, $"error-{timestamp}-{suffix:D2}.log");
            suffix++;
        } while (File.Exists(archivedPath));

        File.Move(_activeLogPath, archivedPath);

        // The "error-*.log" pattern does not match the active error.log. Because the names start
        // with the sortable timestamp, an ordinal descending sort puts the newest archives first.
        // With a limit of 3 and 5 archives, the two oldest are deleted.
        var oldArchives = Directory.GetFiles(_logDirectory, "error-*.log")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.Name, StringComparer.Ordinal)
            .Skip(_maxArchiveFiles)
            .ToList();

        foreach (var archive in oldArchives)
        {
            try
            {
                // A deletion failure is ignored, and that file is retried on the next rotation.
                archive.Delete();
            }
            catch
            {
            }
        }
    }
}
