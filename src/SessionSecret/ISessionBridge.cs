/*
 * Wires the page's "SessionChanged" message to SetSessionTokenFromArgs, which stores a token and a
 * session secret sent as two string arguments. Both Register and that handler are default
 * interface members, so implementers supply only the four getters and setters.
 */
using System;
using System.Text.Json.Nodes;

namespace DrasaTra.SessionSecret;

public interface ISessionBridge
{
    void Register(KioskBridge bridge)
    {
        bridge.RegisterHandler("SessionChanged", SetSessionTokenFromArgs);
    }

    void SetSessionSecret(string value);
    void SetToken(string value);

    string? GetSessionSecret();
    string GetToken();

    private void SetSessionTokenFromArgs(JsonValue[] args)
    {
        // Any other argument count is dropped without error, and the previously stored values
        // stay.
        if (args.Length != 2)
        {
            return;
        }
        var sessionSecretValue = args[0];
        if (sessionSecretValue is null || sessionSecretValue.GetValueKind() != System.Text.Json.JsonValueKind.String)
        {
            return;
        }
        var tokenValue = args[1];
        if (tokenValue is null || tokenValue.GetValueKind() != System.Text.Json.JsonValueKind.String)
        {
            return;
        }
        // Both arguments are checked before either setter runs, so an invalid call changes neither
        // value.
        SetToken(tokenValue.GetValue<string>());
        SetSessionSecret(sessionSecretValue.GetValue<string>());
    }
}
