/*
 * Exposes the app info to the kiosk bridge as the getAppInfo query.
 */
namespace DrasaTra.AppInfo;

public interface IAppInfoBridge
{
    AppInfo GetAppInfo();

    void Register(KioskBridge bridge)
    {
        bridge.RegisterQuery("getAppInfo", [], args => GetAppInfo());
    }
}
