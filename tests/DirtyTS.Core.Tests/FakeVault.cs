/*
 * Keeps entries in a plain ordinal dictionary that tests can read directly. Set and Remove both go
 * through ApplyBatch, so every write counts once in Batches and obeys FailWrites.
 */
using DirtyTS.Core.Secrets;

namespace DirtyTS.Core.Tests;

/// <summary>An in-memory vault that counts batches and can refuse writes.</summary>
internal sealed class FakeVault : ICredentialVault
{
    public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
    public int Batches { get; private set; }
    public bool FailWrites { get; set; }

    public string? Get(string key) => Values.GetValueOrDefault(key);

    public void Set(string key, string secret) => ApplyBatch([new(key, secret)], []);

    public void Remove(string key) => ApplyBatch([], [key]);

    public void ApplyBatch(IReadOnlyList<KeyValuePair<string, string>> sets, IReadOnlyList<string> removes)
    {
        // The throw comes before the counter and the dictionary change, so a refused write leaves
        // both untouched.
        if (FailWrites) throw new IOException("vault.dat is locked");
        Batches++;
        foreach (var (k, v) in sets) Values[k] = v;
        foreach (var k in removes) Values.Remove(k);
    }
}
