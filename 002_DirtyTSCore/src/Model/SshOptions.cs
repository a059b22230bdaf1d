/*
 * SSH settings: an optional path to a private key file.
 */
namespace DirtyTS.Core.Model;

public sealed class SshOptions
{
    public string? PrivateKeyPath { get; set; }
}
