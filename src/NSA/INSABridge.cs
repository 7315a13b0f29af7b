using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrasaTra.NSA
{
    /// <summary>
    /// Interface for system-specific NSA implementations.
    /// </summary>
    public interface INSABridge
    {
        /// <summary>
        /// Starts exam surveillance.
        /// </summary>
        /// <param name="baseUrl">The base URL of the Solrivia API.</param>
        /// <param name="sessionSecret">The session secret for authentication.</param>
        /// <param name="token">The authentication token.</param>
        /// <param name="examUuid">The exam UUID to monitor.</param>
        /// <param name="studentUuid">The student UUID.</param>
        void StartSurveillance(string baseUrl, string sessionSecret, string token, string examUuid, string studentUuid);

        /// <summary>
        /// Registers NSA message handlers with the KioskBridge.
        /// </summary>
        /// <param name="bridge">The KioskBridge to register handlers with.</param>
        /// <param name="sessionBridge">The session bridge for obtaining session secret</param>
        void Register(KioskBridge bridge, SessionSecret.ISessionBridge sessionBridge)
        {
            bridge.RegisterHandler("StartSurveillance", args =>
            {
                if (args.Length != 3)
                {
                    return;
                }

                var baseUrl = args[0];
                var examUuid = args[1];
                var studentUuid = args[2];

                if (baseUrl is null || baseUrl.GetValueKind() != JsonValueKind.String)
                {
                    return;
                }

                if (examUuid is null || examUuid.GetValueKind() != JsonValueKind.String)
                {
                    return;
                }

                if (studentUuid is null || studentUuid.GetValueKind() != JsonValueKind.String)
                {
                    return;
                }

                // Get session secret and token from session bridge
                var sessionSecret = sessionBridge.GetSessionSecret();
                var token = sessionBridge.GetToken();

                StartSurveillance(baseUrl.GetValue<string>(), sessionSecret, token, examUuid.GetValue<string>(), studentUuid.GetValue<string>());
            });
        }
    }
}
