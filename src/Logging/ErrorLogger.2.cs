using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DrasaTra.Logging {
    public class ErrorLogger {
        private readonly string _appVersion;
        private readonly string _logDirectory;
        private readonly string _activeLogPath;
        private readonly long _maxFileBytes;
        private readonly int _maxArchiveFiles;
        private readonly Func<DateTime> _nowProvider;
        private readonly object _sync = new();

        public ErrorLogger(string appVersion, string logDirectory, long maxFileBytes, int maxArchiveFiles, Func<DateTime>? nowProvider = null) {
            _appVersion = appVersion;
            _logDirectory = logDirectory;
            _activeLogPath = Path.Combine(_logDirectory, "error.log");
            _maxFileBytes = maxFileBytes;
            _maxArchiveFiles = maxArchiveFiles;
            _nowProvider = nowProvider ?? (() => DateTime.UtcNow);
        }

        public void Log(string message, string source, bool isTerminating) {
            try {
                lock (_sync) {
                    RotateIfNeeded();
                    var entry = LogEntry(message, source, isTerminating);
                    File.AppendAllText(_activeLogPath, entry, System.Text.Encoding.UTF8);
                }
            }
            catch {
            }
        }

        private string LogEntry(string message, string source, bool isTerminating) {
            var timestamp = _nowProvider().ToString("O", CultureInfo.InvariantCulture);
            var builder = new System.Text.StringBuilder();
            builder.Append("timestamp=").Append(timestamp);
            builder.Append(" appVersion=").Append(_appVersion);
            builder.Append(" source=").Append(source);
            builder.Append(" terminating=").Append(isTerminating.ToString().ToLowerInvariant());
            builder.Append(" message=").Append(message);
            builder.AppendLine();
            builder.AppendLine();
            return builder.ToString();
        }

        private void RotateIfNeeded() {
            if (!File.Exists(_activeLogPath)) {
                return;
            }

            var info = new FileInfo(_activeLogPath);
            if (info.Length < _maxFileBytes) {
                return;
            }

            var timestamp = _nowProvider().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            int suffix = 0;
            string archivePath;
            do {
                archivePath = Path.Combine(_logDirectory, $"error-{timestamp}-{suffix:D2}.log");
                suffix++;
            } while (File.Exists(archivePath));

            File.Move(_activeLogPath, archivePath);

            var archives = Directory.GetFiles(_logDirectory, "error-*.log")
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.Name, StringComparer.Ordinal)
                .ToList();

            foreach (var staleArchive in archives.Skip(_maxArchiveFiles)) {
                try {
                    staleArchive.Delete();
                }
                catch {
                }
            }
        }
    }
}
