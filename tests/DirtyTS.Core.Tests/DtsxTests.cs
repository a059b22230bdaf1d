/*
 * Builds a small connection tree with a vault secret and a known host, exports it as a
 * password-encrypted .dtsx and reads it back. It then feeds DtsxFile.TryRead plain JSON and
 * truncated, version-bumped and bit-flipped bytes, checking that each failure gets its own
 * outcome.
 */
using System.Text;
using DirtyTS.Core.Backup;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Ssh;

namespace DirtyTS.Core.Tests;

/// <summary>The password-encrypted .dtsx file: exporting, reading back, and refusing bad files.</summary>
public sealed class DtsxTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dtsx-" + Guid.NewGuid().ToString("N"));

    public DtsxTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Export_reads_back_with_its_password_and_refuses_a_wrong_one()
    {
        var web = new Connection { Name = "web", Type = ConnectionType.Ssh, Host = "web.lan" };
        web.OwnCredential = new Credential { Name = "web", Username = "root" };
        var doc = new ConnectionDocument();
        doc.Root.Children.Add(new Folder { Name = "Servers", Children = [web] });
        var vault = new FakeVault();
        vault.Set(VaultKeys.Password(web.OwnCredential.Id), "s3cret");
        // Known hosts are keyed by host and port, and the export must carry this dictionary back
        // unchanged.
        var hosts = new Dictionary<string, KnownHostEntry> { ["web.lan:22"] = new("ssh-ed25519", "SHA256:abc") };

        // Returns the payload and a list of missing items, which the test expects to be empty
        // because the credential's password is in the vault.
        var (payload, missing) = DtsxPayloadBuilder.Build(doc, vault, hosts, new DtsxExportOptions(true, false), _ => null, p => p);
        string file = Path.Combine(_dir, "export.dtsx");
        DtsxFile.Write(file, DtsxEnvelope.Encrypt(payload.Serialize(), "correct horse"));
        byte[] bytes = File.ReadAllBytes(file);

        Assert.Empty(missing);
        Assert.Equal(DtsxReadOutcome.Ok, DtsxFile.TryRead(bytes, "correct horse", out DtsxPayload? back));
        var folder = Assert.IsType<Folder>(Assert.Single(back!.Root.Children));
        var conn = Assert.IsType<Connection>(Assert.Single(folder.Children));
        Assert.Equal(("web", "web.lan", "root"), (conn.Name, conn.Host, conn.OwnCredential!.Username));
        Assert.Equal("s3cret", back.Secrets![VaultKeys.Password(conn.OwnCredential.Id)]);
        Assert.Equal(hosts, back.KnownHosts);

        // A password differing only in the case of one letter fails decryption; the outcome does
        // not tell this apart from damage, and no payload is handed out.
        Assert.Equal(DtsxReadOutcome.WrongPasswordOrDamaged, DtsxFile.TryRead(bytes, "Correct horse", out DtsxPayload? none));
        Assert.Null(none);
    }

    [Fact]
    public void Reading_tells_apart_a_foreign_file_a_newer_version_damage_and_bad_contents()
    {
        byte[] good = DtsxEnvelope.Encrypt(Encoding.UTF8.GetBytes("{}"), "pw");

        // Every export draws a fresh salt and nonce.
        Assert.NotEqual(good, DtsxEnvelope.Encrypt(Encoding.UTF8.GetBytes("{}"), "pw"));

        // Plain JSON lacks the leading magic, and a file cut to eight bytes is likewise reported
        // as NotDtsx rather than as damaged.
        Assert.Equal(DtsxReadOutcome.NotDtsx, DtsxFile.TryRead(Encoding.UTF8.GetBytes("{\"Root\":{}}"), "pw", out _));
        Assert.Equal(DtsxReadOutcome.NotDtsx, DtsxFile.TryRead(good[..8], "pw", out _));   // cut short

        byte[] newer = (byte[])good.Clone();
        newer[4]++;   // the version byte follows the four-byte magic
        Assert.Equal(DtsxReadOutcome.UnsupportedVersion, DtsxFile.TryRead(newer, "pw", out _));

        byte[] damaged = (byte[])good.Clone();
        // Flipping one bit of the last byte makes decryption fail, giving the same outcome as a
        // wrong password.
        damaged[^1] ^= 1;
        Assert.Equal(DtsxReadOutcome.WrongPasswordOrDamaged, DtsxFile.TryRead(damaged, "pw", out _));

        // Opens, but "{}" is no export.
        Assert.Equal(DtsxReadOutcome.InvalidContent, DtsxFile.TryRead(good, "pw", out _));
    }
}
