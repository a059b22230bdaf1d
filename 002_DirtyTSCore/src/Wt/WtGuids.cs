/*
 * Windows Terminal gives the profiles it makes itself name-based GUIDs (RFC 4122 version 5: SHA-1
 * over a namespace GUID and a name, the name taken as UTF-16LE bytes). The built-in profiles
 * (Windows PowerShell, cmd, and the first WSL and PowerShell profiles) use one fixed namespace.
 * Profiles from a generator or a fragment use a namespace made from the generator's source name,
 * itself a version 5 GUID in a second fixed namespace. Working the GUID out tells which profile a
 * settings entry is whatever the user renamed it to.
 */
using System.Security.Cryptography;
using System.Text;

namespace DirtyTS.Core.Wt;

/// <summary>The GUIDs Windows Terminal derives from profile names.</summary>
public static class WtGuids
{
    /// <summary>The namespace of the built-in (legacy) profile GUIDs.</summary>
    private static readonly Guid LegacyNamespace = new("2bde4a90-d05f-401c-9492-e40884ead1d8");

    /// <summary>The namespace in which a generator's source name gives that generator's namespace.</summary>
    private static readonly Guid GeneratorNamespace = new("f65ddb7e-706b-4499-8a50-40313caf510a");

    /// <summary>The GUID of the built-in profile called <paramref name="name"/>, e.g. "cmd".</summary>
    public static Guid Legacy(string name) => V5(LegacyNamespace, name);

    /// <summary>The GUID the generator or fragment <paramref name="source"/> (e.g.
    /// "Windows.Terminal.Wsl") gives its profile called <paramref name="name"/>.</summary>
    public static Guid Generated(string source, string name) => V5(V5(GeneratorNamespace, source), name);

    private static Guid V5(Guid ns, string name)
    {
        byte[] text = Encoding.Unicode.GetBytes(name);
        var data = new byte[16 + text.Length];
        ns.TryWriteBytes(data, bigEndian: true, out _);
        text.CopyTo(data, 16);
        Span<byte> hash = stackalloc byte[20];
        SHA1.HashData(data, hash);
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);   // version 5
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);   // RFC 4122 variant
        return new Guid(hash[..16], bigEndian: true);
    }
}
