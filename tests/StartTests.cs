using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using DrasaTra.AppInfo;

namespace DrasaTra.Tests;

public class StartTests
{
    private static readonly string AssemblyPath = typeof(KioskBridge).Assembly.Location;

    /// <summary>Reads AssemblyMetadata from the metadata: loading the attributes would load WPF.</summary>
    private static string? AssemblyMetadata(string key)
    {
        using var pe = new PEReader(File.OpenRead(AssemblyPath));
        var reader = pe.GetMetadataReader();
        foreach (var handle in reader.GetAssemblyDefinition().GetCustomAttributes())
        {
            var attribute = reader.GetCustomAttribute(handle);
            if (attribute.Constructor.Kind != HandleKind.MemberReference) continue;
            var parent = reader.GetMemberReference((MemberReferenceHandle)attribute.Constructor).Parent;
            if (parent.Kind != HandleKind.TypeReference
                || reader.GetString(reader.GetTypeReference((TypeReferenceHandle)parent).Name) != "AssemblyMetadataAttribute") continue;
            var blob = reader.GetBlobReader(attribute.Value);
            blob.ReadUInt16(); // prolog
            if (blob.ReadSerializedString() == key) return blob.ReadSerializedString();
        }
        return null;
    }

    [Fact]
    public void BuiltAssemblyEmbedsTheLandingPageAndCarriesItsVersions()
    {
        var assembly = typeof(KioskBridge).Assembly;
        using var page = assembly.GetManifestResourceStream("landing-page.html");
        Assert.NotNull(page);
        var html = new StreamReader(page).ReadToEnd();
        Assert.Contains("checkServerURL", html);
        Assert.Contains("ShutdownRequested", html);

        Assert.False(string.IsNullOrWhiteSpace(AssemblyMetadata("MinServerVersion")));
        Assert.NotEqual(new Version(0, 0, 0, 0), assembly.GetName().Version);
    }

    [Fact]
    public async Task GetAppInfoAnswersTheFourValues()
    {
        var bridge = new KioskBridge();
        var version = typeof(KioskBridge).Assembly.GetName().Version!.ToString(3);
        var minServerVersion = AssemblyMetadata("MinServerVersion")!;
        IAppInfoBridge appInfo = new AppInfoBridge(version, minServerVersion);
        appInfo.Register(bridge);

        var answer = await Page.Query(bridge, "getAppInfo");

        Assert.Equal(
            $"{{\"appVersion\":\"{version}\",\"appPlatform\":\"Windows\",\"appPlatformId\":\"windows\",\"minServerVersion\":\"{minServerVersion}\"}}",
            answer);
    }
}
