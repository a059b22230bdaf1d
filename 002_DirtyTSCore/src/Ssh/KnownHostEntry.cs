/*
 * Holds one trusted host's key algorithm and SHA-256 fingerprint.
 */
namespace DirtyTS.Core.Ssh;

public sealed record KnownHostEntry(string KeyType, string Fingerprint);
