namespace DrasaTra.AppInfo;

/// <summary>
/// What getAppInfo answers: the client's version and platform, and the oldest server version it
/// works with.
/// </summary>
public record AppInfo(
    string AppVersion,
    string AppPlatform,
    string AppPlatformId,
    string MinServerVersion
);
