namespace DirtyTS.Core.Ssh;

/// <summary>The private key is encrypted and the passphrase given was missing or did not unlock
/// it; the caller asks for one and tries again.</summary>
public sealed class KeyPassphraseRequiredException(string path)
    : Exception($"The private key {path} needs its passphrase.")
{
    /// <summary>The key file that needs the passphrase.</summary>
    public string Path { get; } = path;
}
