/*
 * Holds the version strings given at construction with a fixed Windows platform name and id, and
 * returns all four as one AppInfo on each call.
 */
using System.Text.Json;

namespace DrasaTra.AppInfo;

public class AppInfoBridge(
    string appVersion,
    string minServerVersion
    ) : IAppInfoBridge
{
    readonly string appVersion = appVersion;
    readonly string appPlatform = "Windows";
    readonly string appPlatformId = "windows";
    readonly string minServerVersion = minServerVersion;

    public AppInfo GetAppInfo()
    {
        return new AppInfo(
            appVersion,
            appPlatform,
            appPlatformId,
            minServerVersion
        );
    }
}
