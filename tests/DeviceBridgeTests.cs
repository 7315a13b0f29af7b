using DrasaTra.Audio;
using DrasaTra.Brightness;
using DrasaTra.KeyboardLayout;
using DrasaTra.MouseSettings;
using DrasaTra.Networking;
using DrasaTra.Screenshot;

namespace DrasaTra.Tests;

/// <summary>
/// Each device bridge's own Register, with the Windows side replaced by a recorder: what reaches
/// it from the page's JSON, and what the page gets back.
/// </summary>
public class DeviceBridgeTests
{
    private readonly KioskBridge bridge = new();
    private readonly List<string> calls = [];

    private sealed class Brightness(List<string> calls) : IBrightnessBridge
    {
        public event EventHandler<int>? BrightnessChanged;
        public void SetBrightness(int value) => calls.Add($"SetBrightness {value}");
        public int GetBrightness() => 40;
        public void Change(int value) => BrightnessChanged?.Invoke(this, value);
    }

    [Fact]
    public async Task BrightnessIsAskedSetAndReported()
    {
        var brightness = new Brightness(calls);
        ((IBrightnessBridge)brightness).Register(bridge);
        var sent = Page.Listen(bridge);

        Assert.Equal("40", await Page.Query(bridge, "getBrightness"));
        Page.Notify(bridge, "BrightnessChanged", 70);
        Page.Notify(bridge, "BrightnessChanged", "70");
        brightness.Change(55);

        Assert.Equal(["SetBrightness 70"], calls);
        Assert.Equal(["{\"type\":\"BrightnessChanged\",\"body\":[55]}"], sent);
    }

    private sealed class Screenshot(List<string> calls) : IScreenshotBridge
    {
        public event EventHandler<bool>? ScreenshotTaken;

        public void TakeScreenshot(int startX, int startY, int endX, int endY)
        {
            calls.Add($"TakeScreenshot {startX} {startY} {endX} {endY}");
            ScreenshotTaken?.Invoke(this, startX < endX);
        }
    }

    [Fact]
    public void ScreenshotRequestedTakesTheScreenshotAndReportsTheOutcome()
    {
        ((IScreenshotBridge)new Screenshot(calls)).Register(bridge);
        var sent = Page.Listen(bridge);

        Page.Notify(bridge, "ScreenshotRequested", 1, 2, 30, 40);
        Page.Notify(bridge, "ScreenshotRequested", 30, 2, 1, 40);
        Page.Notify(bridge, "ScreenshotRequested", 1, 2, 30);

        Assert.Equal(["TakeScreenshot 1 2 30 40", "TakeScreenshot 30 2 1 40"], calls);
        Assert.Equal([
            "{\"type\":\"ScreenshotTaken\",\"body\":[true]}",
            "{\"type\":\"ScreenshotTaken\",\"body\":[false]}"], sent);
    }

    private sealed class Mouse(List<string> calls) : IMouseSettingsBridge
    {
        public event EventHandler<MouseSettingsState> MouseSettingsChanged { add { } remove { } }
        public MouseSettingsState State = new(MouseHandedness.left, 10, true);
        public MouseSettingsState GetMouseSettings() => State;
        public void SetMouseHandedness(MouseHandedness mouseHandedness) => calls.Add($"SetMouseHandedness {mouseHandedness}");
        public void SetPointerSpeed(int speed) => calls.Add($"SetPointerSpeed {speed}");
        public void SetIsTapClick(bool isTapClick) => calls.Add($"SetIsTapClick {isTapClick}");
    }

    [Fact]
    public async Task MouseSettingsAreAskedAndSet()
    {
        var mouse = new Mouse(calls);
        ((IMouseSettingsBridge)mouse).Register(bridge);

        Assert.Equal("{\"mouseHandedness\":\"left\",\"speed\":10,\"isTapClick\":true}", await Page.Query(bridge, "getMouseSettings"));
        mouse.State = new(MouseHandedness.right, 3, null);
        Assert.Equal("{\"mouseHandedness\":\"right\",\"speed\":3}", await Page.Query(bridge, "getMouseSettings"));

        Page.Notify(bridge, "SetMouseHandedness", "left");
        Page.Notify(bridge, "SetMouseHandedness", "Left");
        Page.Notify(bridge, "SetPointerSpeed", 7);
        Page.Notify(bridge, "SetPointerSpeed", "7");
        Page.Notify(bridge, "SetIsTapClick", true);
        Page.Notify(bridge, "SetIsTapClick", 1);

        Assert.Equal(["SetMouseHandedness left", "SetPointerSpeed 7", "SetIsTapClick True"], calls);
    }

    private sealed class Keyboard(List<string> calls) : IKeyboardLayoutBridge
    {
        public event EventHandler<ActiveKeyboardLayoutChanged>? ActiveKeyboardLayoutChanged { add { } remove { } }

        public List<KeyboardLayout.KeyboardLayout> GetKeyboardLayouts() =>
        [
            new("0000040b", true, new Localized("Suomi", "Finska", "Finnish")),
            new("0000041d", false, new Localized("Ruotsi", "Svenska", "Swedish")),
        ];

        public void RequestActiveKeyboardLayoutChanged(ActiveKeyboardLayoutChanged msg) => calls.Add($"Activate {msg.Id}");
    }

    [Fact]
    public async Task KeyboardLayoutsAreListedAndActivated()
    {
        ((IKeyboardLayoutBridge)new Keyboard(calls)).Register(bridge);

        Assert.Equal(
            "[{\"id\":\"0000040b\",\"active\":true,\"displayNames\":{\"fi\":\"Suomi\",\"sv\":\"Finska\",\"en\":\"Finnish\"},\"displayName\":\"Suomi\"}," +
            "{\"id\":\"0000041d\",\"active\":false,\"displayNames\":{\"fi\":\"Ruotsi\",\"sv\":\"Svenska\",\"en\":\"Swedish\"},\"displayName\":\"Ruotsi\"}]",
            await Page.Query(bridge, "getKeyboardLayouts"));

        Page.Notify(bridge, "ActiveKeyboardLayoutChanged", "0000041d");
        Page.Notify(bridge, "ActiveKeyboardLayoutChanged", 1053);

        Assert.Equal(["Activate 0000041d"], calls);
    }

    private sealed class Audio(List<string> calls) : IAudioBridge
    {
        public event EventHandler<ActiveAudioDeviceChanged>? ActiveAudioDeviceChanged { add { } remove { } }
        public event EventHandler<AudioDeviceVolumeChanged>? AudioDeviceVolumeChanged { add { } remove { } }
        public event EventHandler<int>? AudioDevicesChanged { add { } remove { } }

        public List<AudioDevice> GetAudioDevices() => [new("{0.0.0}.{speaker}", "Speakers", "output", [], 35, false, true)];
        public void RequestActiveAudioDeviceChanged(ActiveAudioDeviceChanged msg) => calls.Add($"Activate {msg.Flow} {msg.Id}");
        public void RequestAudioDeviceVolumeChanged(AudioDeviceVolumeChanged msg) => calls.Add($"Volume {msg.Id} {msg.Value} {msg.Muted}");
    }

    [Fact]
    public async Task AudioDevicesAreListedActivatedAndTheirVolumeSet()
    {
        ((IAudioBridge)new Audio(calls)).Register(bridge);

        Assert.Equal(
            "[{\"id\":\"{0.0.0}.{speaker}\",\"displayName\":\"Speakers\",\"flow\":\"output\",\"tags\":[],\"volume\":35,\"mute\":false,\"active\":true}]",
            await Page.Query(bridge, "getAudioDevices"));

        Page.Notify(bridge, "ActiveAudioDeviceChanged", "output", "{0.0.0}.{speaker}");
        Page.Notify(bridge, "ActiveAudioDeviceChanged", "output");
        Page.Notify(bridge, "AudioDeviceVolumeChanged", "{0.0.0}.{speaker}", 60, true);
        Page.Notify(bridge, "AudioDeviceVolumeChanged", "{0.0.0}.{speaker}", "60", true);

        Assert.Equal(["Activate output {0.0.0}.{speaker}", "Volume {0.0.0}.{speaker} 60 True"], calls);
    }

    private sealed class Networks : INetworkBridge
    {
        public event EventHandler<ActiveNetworkChanged> ActiveNetworksChanged { add { } remove { } }
        public List<Network> GetActiveNetworks() => [new("Ethernet 2", NetworkType.ethernet), new("ExamWifi", NetworkType.wifi)];
    }

    [Fact]
    public async Task ActiveNetworksAreListedWithTheirTypeByName()
    {
        ((INetworkBridge)new Networks()).Register(bridge);

        Assert.Equal(
            "[{\"name\":\"Ethernet 2\",\"type\":\"ethernet\"},{\"name\":\"ExamWifi\",\"type\":\"wifi\"}]",
            await Page.Query(bridge, "getActiveNetworks"));
    }
}
