/*
 * Defines a store of string secrets addressed by string keys: read one, set one, remove one, or
 * apply a batch of sets and removes together. DtsxPayloadBuilder only calls Get, with keys built
 * by VaultKeys, and it keeps a value only when the value is neither null nor empty. VaultStatus
 * names what loading the store found.
 */
using System.Collections.Generic;

namespace DirtyTS.Core.Secrets
{
    /// <summary>The abstraction DtsxPayloadBuilder actually needs — not a concrete
    /// vault class.</summary>
    public interface ICredentialVault
    {
        string? Get(string key);

        /// <summary>
        /// Stores <paramref name="secret"/> under <paramref name="key"/>.
        /// </summary>
        void Set(string key, string secret);
        /// <summary>Removes the secret stored under <paramref name="key"/>.</summary>
        void Remove(string key);
        /// <summary>Applies all <paramref name="sets"/> and <paramref name="removes"/>
        /// together.</summary>
        void ApplyBatch(IReadOnlyList<KeyValuePair<string, string>> sets,
                        IReadOnlyList<string> removes);
    }

    public enum VaultStatus
    {
        Loaded,

        /// <summary>There is no file — a fresh install, not a problem.</summary>
        NewFile,

        /// <summary>The file exists but couldn't be read or decrypted.</summary>
        Unreadable
    }
}
