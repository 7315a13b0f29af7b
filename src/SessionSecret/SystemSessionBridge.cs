/*
 * Keeps the session token and secret in memory, decrypting the secret through the encryption key
 * bridge when it is set, so GetSessionSecret returns the decrypted form.
 */
using DrasaTra.EncryptionKey;

namespace DrasaTra.SessionSecret;

public class SystemSessionBridge : ISessionBridge
{
    private readonly IEncryptionKeyBridge encryptionKeyBridge;
    private string? sessionSecret;
    private string? token;

    public SystemSessionBridge(IEncryptionKeyBridge encryptionKeyBridge)
    {
        this.encryptionKeyBridge = encryptionKeyBridge;
    }

    public string? GetSessionSecret()
    {
        // Null until SetSessionSecret has run.
        return sessionSecret;
    }

    public string GetToken()
    {
        // The null-forgiving operator does not stop this returning null before SetToken is called.
        return token!;
    }

    public void SetSessionSecret(string secretEncrypted)
    {
        sessionSecret = encryptionKeyBridge.DecryptSecret(secretEncrypted);
    }

    public void SetToken(string token)
    {
        this.token = token;
    }
}
