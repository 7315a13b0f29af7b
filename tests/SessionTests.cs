using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DrasaTra.EncryptionKey;
using DrasaTra.Monitoring;
using DrasaTra.SessionSecret;

namespace DrasaTra.Tests;

/// <summary>Session secret, encryption key and surveillance, joined as MainWindow joins them.</summary>
public class SessionTests
{
    /// <summary>An RSA key that stands for the CNG key of SystemEncryptionKeyBridge.</summary>
    private sealed class RsaKey : IEncryptionKeyBridge
    {
        public readonly RSA Rsa = RSA.Create(2048);

        public string GetEncryptionKey() => Convert.ToBase64String(Rsa.ExportSubjectPublicKeyInfo());

        public string DecryptSecret(string encryptedSecret) =>
            Encoding.UTF8.GetString(Rsa.Decrypt(Convert.FromBase64String(encryptedSecret), RSAEncryptionPadding.OaepSHA256));

        public string Encrypt(string secret) =>
            Convert.ToBase64String(Rsa.Encrypt(Encoding.UTF8.GetBytes(secret), RSAEncryptionPadding.OaepSHA256));
    }

    private sealed class Monitoring : IMonitoringBridge
    {
        public readonly List<string[]> Starts = [];

        public void StartSurveillance(string baseUrl, string sessionSecret, string token, string examUuid, string studentUuid) =>
            Starts.Add([baseUrl, sessionSecret, token, examUuid, studentUuid]);
    }

    private readonly KioskBridge bridge = new();
    private readonly RsaKey key = new();
    private readonly SystemSessionBridge session;
    private readonly Monitoring monitoring = new();

    public SessionTests()
    {
        ((IEncryptionKeyBridge)key).Register(bridge);
        session = new SystemSessionBridge(encryptionKeyBridge: key);
        ((ISessionBridge)session).Register(bridge);
        ((IMonitoringBridge)monitoring).Register(bridge, sessionBridge: session);
    }

    [Fact]
    public void SessionChangedHoldsTheTokenAndTheDecryptedSecret()
    {
        Page.Notify(bridge, "SessionChanged", key.Encrypt("secret"), "token");

        Assert.Equal("secret", session.GetSessionSecret());
        Assert.Equal("token", session.GetToken());
    }

    [Fact]
    public void SessionChangedWithTheWrongArgumentsChangesNothing()
    {
        Page.Notify(bridge, "SessionChanged", key.Encrypt("secret"));
        Page.Notify(bridge, "SessionChanged", key.Encrypt("secret"), 7);
        Page.Notify(bridge, "SessionChanged", 7, "token");

        Assert.Null(session.GetSessionSecret());
        Assert.Null(session.GetToken());
    }

    [Fact]
    public async Task GetEncryptionKeyAnswersThePublicKey()
    {
        var answer = await Page.Query(bridge, "getEncryptionKey");

        Assert.Equal(key.GetEncryptionKey(), JsonSerializer.Deserialize<string>(answer!));
    }

    [Fact]
    public void StartSurveillanceAddsTheSessionSecretAndToken()
    {
        Page.Notify(bridge, "SessionChanged", key.Encrypt("secret"), "token");

        Page.Notify(bridge, "StartSurveillance", "https://exam.test", "exam", "student");

        var start = Assert.Single(monitoring.Starts);
        Assert.Equal(["https://exam.test", "secret", "token", "exam", "student"], start);
    }

    [Fact]
    public void StartSurveillanceWithTheWrongArgumentsIsIgnored()
    {
        Page.Notify(bridge, "StartSurveillance", "https://exam.test", "exam");
        Page.Notify(bridge, "StartSurveillance", "https://exam.test", "exam", 7);
        Page.Notify(bridge, "StartSurveillance", 7, "exam", "student");

        Assert.Empty(monitoring.Starts);
    }
}
