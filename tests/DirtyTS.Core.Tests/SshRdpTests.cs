/*
 * Checks the pure decision functions behind SSH and RDP sessions. SshConnectFailure turns an
 * attempt's flags and a thrown exception into a failure kind, and SshDropClassifier turns how a
 * shell ended into a DropReason. SshKeyLoader is tested on real PEM files written to a temp
 * folder, and RdpDisconnectMapping on mapping codes to drop reasons and human-readable text.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using DirtyTS.Core.Rdp;
using DirtyTS.Core.Sessions;
using DirtyTS.Core.Ssh;
using Renci.SshNet.Common;

namespace DirtyTS.Core.Tests;

public class SshRdpTests
{
    /// <summary>
    /// All flags default to false, so each case sets only the flag it is testing.
    /// </summary>
    private static SshConnectAttempt Attempt(bool cancelled = false, bool mismatch = false, bool rejected = false,
        bool prompt = false, bool passwordSent = false) => new(cancelled, mismatch, rejected, prompt, passwordSent);

    [Fact]
    public void Ssh_connect_failures_classified()
    {
        var kex = new SshConnectionException("Key exchange failed.");
        // Teardown makes a cancelled connect throw anything; the cancel wins.
        Assert.Equal(SshConnectFailureKind.Cancelled, SshConnectFailure.Classify(Attempt(cancelled: true, mismatch: true), kex));
        // With no cancel, a host-key mismatch wins over the key-exchange exception that came with
        // it.
        Assert.Equal(SshConnectFailureKind.HostKeyChanged, SshConnectFailure.Classify(Attempt(mismatch: true), kex));
        var refused = new SessionRefusedException("Private key file not found");
        // Classify looks inside an AggregateException wrapper, and Find searches nested inner
        // exceptions for the first one of the wanted type.
        Assert.Equal(SshConnectFailureKind.Refused, SshConnectFailure.Classify(Attempt(), new AggregateException(refused)));
        Assert.Same(refused, SshConnectFailure.Find<SessionRefusedException>(new InvalidOperationException("x", new AggregateException(refused))));
        Assert.Equal(SshConnectFailureKind.AuthFailed,
            SshConnectFailure.Classify(Attempt(), new SshAuthenticationException("Permission denied (password).")));
        // A link that died after the password went out is not retried with it.
        Assert.Equal(SshConnectFailureKind.AuthFailed, SshConnectFailure.Classify(Attempt(passwordSent: true), kex));
        // An expired host-key prompt is reported as such rather than as the network error that
        // surfaced.
        Assert.Equal(SshConnectFailureKind.HostKeyPromptExpired, SshConnectFailure.Classify(Attempt(prompt: true), kex));
        Assert.Equal(SshConnectFailureKind.Network,
            SshConnectFailure.Classify(Attempt(), new SocketException((int)SocketError.ConnectionRefused)));
    }

    [Fact]
    public void Ssh_shell_end_classified()
    {
        // Only a clean stream end with no transport error counts as the remote side ending; every
        // other case is a network drop and can be reconnected.
        Assert.Equal(DropReason.RemoteEnded, SshDropClassifier.Classify(streamEnded: true, transportError: false));
        Assert.Equal(DropReason.Network, SshDropClassifier.Classify(streamEnded: true, transportError: true));
        Assert.Equal(DropReason.Network, SshDropClassifier.Classify(streamEnded: false, transportError: false));
    }

    [Fact]
    public void Ssh_key_loaded_and_a_missing_or_wrong_passphrase_asked_for()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // The same EC key is written twice: once as an unencrypted PEM, once as encrypted
            // PKCS#8 under the passphrase "secret".
            using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var plain = Path.Combine(dir, "plain");
            var locked = Path.Combine(dir, "locked");
            File.WriteAllText(plain, ec.ExportECPrivateKeyPem());
            File.WriteAllText(locked, ec.ExportEncryptedPkcs8PrivateKeyPem("secret",
                new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));

            // Load's result is cast to IDisposable and disposed, so it is a disposable key object.
            using (var key = (IDisposable)SshKeyLoader.Load(plain, null)) { }
            using (var key = (IDisposable)SshKeyLoader.Load(locked, "secret")) { }
            // A missing passphrase and a wrong one raise the same exception, so the caller asks
            // the user again in both cases.
            Assert.Throws<KeyPassphraseRequiredException>(() => SshKeyLoader.Load(locked, null));
            Assert.Throws<KeyPassphraseRequiredException>(() => SshKeyLoader.Load(locked, "wrong"));
            Assert.Throws<FileNotFoundException>(() => SshKeyLoader.Load(Path.Combine(dir, "none"), null));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Rdp_disconnect_codes_mapped()
    {
        // 0x904: the socket closed.
        Assert.Equal(DropReason.UserRequested, RdpDisconnectMapping.Map(0x904, 0, weDisconnected: true));
        Assert.Equal(DropReason.Network, RdpDisconnectMapping.Map(0x904, 0, weDisconnected: false));
        // 0x807: the logon failed; extended 9: not allowed to log on.
        Assert.Equal(DropReason.AuthFailed, RdpDisconnectMapping.Map(0x807, 0, false));
        // Extended reason 9 makes it an auth failure whatever the main code is.
        Assert.Equal(DropReason.AuthFailed, RdpDisconnectMapping.Map(3, 9, false));
        // 2: logged off by the remote user; extended 5: taken over by another connection.
        Assert.Equal(DropReason.RemoteEnded, RdpDisconnectMapping.Map(2, 0, false));
        // Extended reason 5 overrides the network reading that 0x904 alone would get.
        Assert.Equal(DropReason.RemoteEnded, RdpDisconnectMapping.Map(0x904, 5, false));
        Assert.Equal(DropReason.UserRequested, RdpDisconnectMapping.Map(1, 0, false));

        // The message is trimmed and the code is appended in hex.
        Assert.Equal("Your credentials did not work. (code 0x807)",
            RdpDisconnectMapping.Describe(DropReason.AuthFailed, 0x807, 0, " Your credentials did not work. "));
        // With no message, text for the reason is used; the code is shown in hex without padding,
        // and a non-zero extended reason is added.
        Assert.Equal("The remote session ended. (code 0x3, extended 5)",
            RdpDisconnectMapping.Describe(DropReason.RemoteEnded, 3, 5, null));
    }
}
