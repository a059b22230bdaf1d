/*
 * The shape of the JSON the PowerShell export script writes from a Royal TS document: a format
 * tag and version, the document object itself and every object below it, flat, each naming its
 * parent. RoyalImporter.Parse reads it case-insensitively and checks the shape; Build maps it.
 */
namespace DirtyTS.Core.Import;

/// <summary>The exporter's file. Document and Objects stay null when the file lacks them, which
/// Parse refuses.</summary>
public sealed class RoyalExport
{
    /// <summary>"dirtyts-royal-export" for a file this version reads.</summary>
    public string? Format { get; set; }
    /// <summary>The file format's version; 1 is read.</summary>
    public int Version { get; set; }
    /// <summary>The Royal TS document; its ID is the parent of the top-level objects.</summary>
    public RoyalObject Document { get; set; } = null!;
    /// <summary>Every folder, connection and credential of the document, in no set order.</summary>
    public List<RoyalObject> Objects { get; set; } = null!;
}

/// <summary>One Royal TS object as the exporter wrote it. Which fields are filled depends on
/// <see cref="Type"/> (RoyalFolder, RoyalCredential, RoyalRDSConnection, RoyalSSHConnection, ...).</summary>
public sealed class RoyalObject
{
    public Guid ID { get; set; }
    public Guid ParentID { get; set; }
    /// <summary>The Royal TS class name of the object.</summary>
    public string Type { get; set; } = "";
    public string? Name { get; set; }
    public string? Description { get; set; }
    /// <summary>"#RRGGBB" or "#AARRGGBB".</summary>
    public string? Color { get; set; }
    /// <summary>The host of a connection.</summary>
    public string? URI { get; set; }
    /// <summary>A saved credential's username.</summary>
    public string? UserName { get; set; }
    /// <summary>A saved credential's password, still protected as the exporter left it.</summary>
    public string Password { get; set; } = "";
    /// <summary>The object's place among its siblings.</summary>
    public int PositionNr { get; set; }
    public int? Port { get; set; }

    /// <summary>An SSH object that really is a serial-port connection.</summary>
    public bool IsSerialPortConnection { get; set; }
    public string? PortName { get; set; }
    public int? BaudRate { get; set; }
    public int? DataBits { get; set; }
    /// <summary>System.IO.Ports.Parity as a number.</summary>
    public int? Parity { get; set; }
    /// <summary>System.IO.Ports.StopBits as a number.</summary>
    public int? StopBits { get; set; }
    /// <summary>System.IO.Ports.Handshake as a number.</summary>
    public int? Handshake { get; set; }

    public bool? RedirectClipboard { get; set; }
    public bool? RedirectDrives { get; set; }

    /// <summary>The object takes its credential from its parent folder.</summary>
    public bool CredentialFromParent { get; set; }
    /// <summary>0 none, 2 the object's own username and password, 3 a saved credential by
    /// <see cref="CredentialId"/>, 4 a saved credential by <see cref="CredentialName"/>.</summary>
    public int CredentialMode { get; set; }
    public string? CredentialUsername { get; set; }
    /// <summary>The object's own password, still protected as the exporter left it.</summary>
    public string CredentialPassword { get; set; } = "";
    public string? CredentialName { get; set; }
    public Guid? CredentialId { get; set; }
    /// <summary>1 when the credential authenticates with <see cref="CredentialKeyFile"/>.</summary>
    public int? CredentialKeyMode { get; set; }
    public string? CredentialKeyFile { get; set; }
    /// <summary>The connection's own private key path.</summary>
    public string? PrivateKeyPath { get; set; }
}
