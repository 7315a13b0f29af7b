using DrasaTra.Logging;
using DrasaTra.Networking;

namespace DrasaTra.Tests;

public sealed class LoggingAndDiagnosticsTests : IDisposable
{
    private static readonly DateTime Now = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
    private readonly string directory = Directory.CreateTempSubdirectory("drasatra-log-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public void ErrorLoggerWritesOneEntryLine()
    {
        new ErrorLogger("1.2.3", directory, 1024, 3, () => Now).Log("boom", "Test", true);

        Assert.Equal(
            "timestamp=2026-01-02T03:04:05.0000000Z appVersion=1.2.3 source=Test terminating=true message=boom" + Environment.NewLine + Environment.NewLine,
            File.ReadAllText(Path.Combine(directory, "error.log")));
    }

    [Fact]
    public void ErrorLoggerRotatesAFullFileAndKeepsTheNewestArchives()
    {
        var logger = new ErrorLogger("1.2.3", directory, 10, 2, () => Now);

        for (var entry = 0; entry < 4; entry++)
        {
            logger.Log($"entry {entry}", "Test", false);
        }

        Assert.Equal(
            ["error-20260102-030405-01.log", "error-20260102-030405-02.log", "error.log"],
            Directory.GetFiles(directory).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Contains("message=entry 3", File.ReadAllText(Path.Combine(directory, "error.log")));
        Assert.Contains("message=entry 2", File.ReadAllText(Path.Combine(directory, "error-20260102-030405-02.log")));
    }

    [Fact]
    public async Task NetworkDiagnosticsReportTheDnsLookupAndTheAdapters()
    {
        var withTarget = await NetworkDiagnostics.CollectAsync(new Uri("http://localhost:8080/"));
        var withoutTarget = await NetworkDiagnostics.CollectAsync(null);

        var lookup = Assert.IsType<Dictionary<string, object?>>(withTarget["dnsLookup"]);
        Assert.Equal("localhost", lookup["host"]);
        Assert.Contains("127.0.0.1", Assert.IsType<List<string>>(lookup["addresses"]));
        Assert.IsType<List<Dictionary<string, object?>>>(withTarget["adapters"]);
        Assert.False(withoutTarget.ContainsKey("dnsLookup"));
        Assert.True(withoutTarget.ContainsKey("adapters"));
    }
}
