/*
 * Publishes the key from GetEncryptionKey to clients as the "getEncryptionKey" query, while
 * DecryptSecret is not registered with the bridge.
 */
using System.Security.Cryptography;

namespace DrasaTra.EncryptionKey;

/// Operations supported by the encryption key bridge.
public interface IEncryptionKeyBridge
{
    string GetEncryptionKey();
    string DecryptSecret(string encryptedSecret);

    void Register(KioskBridge bridge)
    {
        bridge.RegisterQuery("getEncryptionKey", [], _args =>
            GetEncryptionKey()
        );
    }
}
