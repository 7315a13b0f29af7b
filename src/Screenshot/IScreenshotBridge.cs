/*
 * Defines the screenshot contract and a default Register. Register turns a ScreenshotRequested
 * message carrying four numbers into a TakeScreenshot call, and sends each ScreenshotTaken result
 * flag back to the client.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrasaTra.Screenshot;

public interface IScreenshotBridge
{
    void TakeScreenshot(int startX, int startY, int endX, int endY);

    event EventHandler<bool> ScreenshotTaken;

    public void Register(KioskBridge bridge)
    {
        bridge.RegisterHandler("ScreenshotRequested", args =>
        {
            // A request with the wrong argument count or any non-numeric argument is dropped
            // without a reply.
            if (args.Length != 4) return;
            var (startX, startY, endX, endY) = (args[0], args[1], args[2], args[3]);
            if (
                startX?.GetValueKind() != JsonValueKind.Number || startY?.GetValueKind() != JsonValueKind.Number
                || endX?.GetValueKind() != JsonValueKind.Number || endY?.GetValueKind() != JsonValueKind.Number
            ) return;

            TakeScreenshot(startX.GetValue<int>(), startY.GetValue<int>(), endX.GetValue<int>(), endY.GetValue<int>());
        });

        ScreenshotTaken += (sender, status) => bridge.NotifyClient("ScreenshotTaken", status);
    }
}
