/*
 * Declares the monitoring entry point. Its default Register method wires a "StartSurveillance"
 * handler on the kiosk bridge that validates the three JavaScript arguments and adds the session
 * secret and token from the session bridge.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DrasaTra.SessionSecret;

namespace DrasaTra.Monitoring;

/// <summary>
/// Abstracts the monitoring process for the JS bridge.
/// </summary>
public interface IMonitoringBridge
{
    public void StartSurveillance(string baseUrl, string sessionSecret, string token, string examUuid, string studentUuid);

    public void Register(KioskBridge bridge, ISessionBridge sessionBridge)
    {
        bridge.RegisterHandler("StartSurveillance", args =>
        {
            // Calls with the wrong argument count, a null argument or a non-string JSON value are
            // silently ignored, and nothing starts.
            if (args.Length != 3)
                return;

            var baseUrlArg = args[0];
            var examUuidArg = args[1];
            var studentUuidArg = args[2];

            if (baseUrlArg is not { } || baseUrlArg.GetValueKind() != JsonValueKind.String)
                return;
            if (examUuidArg is not { } || examUuidArg.GetValueKind() != JsonValueKind.String)
                return;
            if (studentUuidArg is not { } || studentUuidArg.GetValueKind() != JsonValueKind.String)
                return;

            // The secret and token are never taken from the script arguments. They are read from
            // the session bridge at the moment of each call.
            var sessionSecret = sessionBridge.GetSessionSecret();
            var token = sessionBridge.GetToken();
            StartSurveillance(baseUrlArg.GetValue<string>(), sessionSecret, token, examUuidArg.GetValue<string>(), studentUuidArg.GetValue<string>());
        });
    }
}
