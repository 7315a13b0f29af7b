using System.Text;
using System.Security.Cryptography;

namespace DrasaTra.EncryptionKey;

public class SystemEncryptionKeyBridge : IEncryptionKeyBridge, IDisposable
{
    private readonly CngKey key;
    private readonly string encryptionKey;

    public SystemEncryptionKeyBridge()
    {
        var keyName = "Solrivia2TPMPublicKey";

        // For CI builds, use software provider because TPM is not available in CI.
        var provider = Environment.GetEnvironmentVariable("CI") == "true"
            ? CngProvider.MicrosoftSoftwareKeyStorageProvider
            : CngProvider.MicrosoftPlatformCryptoProvider;
        var creationParams = new CngKeyCreationParameters
        {
            Provider = provider,
            KeyUsage = CngKeyUsages.Decryption,
            KeyCreationOptions = CngKeyCreationOptions.OverwriteExistingKey // Each time the app starts, a new key pair is created.
        };

        key = CngKey.Create(CngAlgorithm.Rsa,
                                         keyName,
                                         creationParams);

        using var rsa = new RSACng(key);
        var publicKeyBytes = rsa.ExportSubjectPublicKeyInfo();
        encryptionKey = Convert.ToBase64String(publicKeyBytes);
    }

    /// <summary>
    /// Returns the base64 encoded public key.
    /// </summary>
    public string GetEncryptionKey()
    {
        return encryptionKey;
    }

    /// <summary>
    /// Decrypts a base64 encoded encrypted secret with the private key.
    /// </summary>
    public string DecryptSecret(string encryptedSecret)
    {
        byte[] encryptedData = Convert.FromBase64String(encryptedSecret);
        using var rsa = new RSACng(key);
        byte[] decryptedData = rsa.Decrypt(encryptedData, RSAEncryptionPadding.OaepSHA256);
        return Encoding.UTF8.GetString(decryptedData);
    }

    public void Dispose()
    {
        key.Delete();
        key.Dispose();
        GC.SuppressFinalize(this);
    }
}
