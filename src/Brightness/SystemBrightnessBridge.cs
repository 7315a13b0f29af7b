using System.Management;
using System.Text.Json.Nodes;

namespace DrasaTra.Brightness;

/// <summary>
/// Implementation of <see cref="IBrightnessBridge"/> using WMI for brightness control on Windows devices.
/// </summary> 
public class SystemBrightnessBridge : IBrightnessBridge
{
    private readonly ManagementEventWatcher watcher;
    private readonly ManagementClass wmiMonitorBrightness;
    private readonly ManagementClass wmiMonitorBrightnessMethods;

    /// <summary>
    /// Raised whenever the system brightness changes (including external changes).
    /// </summary>
    public event EventHandler<int>? BrightnessChanged;

    public SystemBrightnessBridge()
    {
        var scope = new ManagementScope(@"\\.\root\wmi");

        wmiMonitorBrightness = new ManagementClass("WmiMonitorBrightness")
        {
            Scope = scope
        };

        wmiMonitorBrightnessMethods = new ManagementClass("WmiMonitorBrightnessMethods")
        {
            Scope = scope
        };

        scope.Connect();
        watcher = new ManagementEventWatcher(
          scope, new EventQuery("Select * From WmiMonitorBrightnessEvent")
        );
        watcher.EventArrived += (object sender, EventArrivedEventArgs ev) =>
        {
            var value = ev.NewEvent.Properties["Brightness"].Value.ToString();
            if (value is null) return;
            var parsedValue = int.Parse(value);
            BrightnessChanged?.Invoke(this, parsedValue);
        };
        watcher.Start();
    }

    /// <summary>
    /// Sets display brightness on connected monitors.
    /// </summary>
    /// <param name="value">Brightness level in range 0 - 100 (inclusive) as number.</param>
    public void SetBrightness(int value)
    {
        var normalizedValue = Math.Clamp(value, 0, 100);

        using var instances = wmiMonitorBrightnessMethods.GetInstances();
        var p = new object[] { 1, normalizedValue };
        foreach (ManagementObject mo in instances)
        {
            mo.InvokeMethod("WmiSetBrightness", p);
        }
    }

    /// <summary>
    /// Returns the current display brightness.
    /// </summary>
    public int GetBrightness()
    {
        using var instances = wmiMonitorBrightness.GetInstances();
        foreach (ManagementObject mo in instances)
        {
            return Convert.ToInt32(mo.GetPropertyValue("CurrentBrightness"));
        }
        return 0;
    }
}
