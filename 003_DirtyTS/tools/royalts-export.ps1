<#
  Exports a Royal TS document (.rtsz) to the JSON file that the program's Royal TS import reads.
  It opens the document through the RoyalDocument.PowerShell module and writes every object of it,
  flat, each naming its parent, with each password encrypted for the current Windows user by
  ConvertFrom-SecureString (DPAPI).

  Contract (the program starts it with Windows PowerShell):
    royalts-export.ps1 -Path <document.rtsz> [-PasswordFromStdin] [-OutDir <folder>]
  -PasswordFromStdin  the document password is the first line on stdin (UTF-8; empty for none).
                      Without it the password is asked for, so the script can be run by hand.
  -OutDir             where the .json goes (default: the current folder).
  On success it prints "HANDOFF: <full path of the .json>" on stdout and exits 0.
  Exit 2: the RoyalDocument.PowerShell module can't be loaded. Exit 3: the document can't be
  opened (missing file or wrong password). Any other failure exits 1. Messages go to stderr.
  The .json: { Format: "dirtyts-royal-export", Version: 1, Document: {...}, Objects: [{...}] }.
#>
param(
    [Parameter(Mandatory = $true)][string]$Path,
    [switch]$PasswordFromStdin,
    [string]$OutDir = "."
)

$ErrorActionPreference = 'Stop'

# Anything not handled below ends the script with exit code 1.
trap {
    [Console]::Error.WriteLine("royalts-export: $_")
    exit 1
}

function Stop-Export([int]$Code, [string]$Message) {
    [Console]::Error.WriteLine("royalts-export: $Message")
    exit $Code
}

# A value as text, keeping null as null.
function Get-Text($Value) {
    if ($null -eq $Value) { return $null }
    return [string]$Value
}

# A Guid as text, or null when there is none.
function Get-GuidOrNull($Value) {
    if ($null -eq $Value -or [string]$Value -eq '') { return $null }
    return [string]$Value
}

# A Guid as text; a missing one is the empty Guid, since IDs can't be null in the JSON.
function Get-GuidText($Value) {
    $id = Get-GuidOrNull $Value
    if ($null -eq $id) { return [Guid]::Empty.ToString() }
    return $id
}

function Get-IntOrNull($Value) {
    if ($null -eq $Value -or [string]$Value -eq '') { return $null }
    return [int]$Value
}

function Get-BoolOrNull($Value) {
    if ($null -eq $Value) { return $null }
    return [bool]$Value
}

# A port of 0 or less means none was set, so it is left out.
function Get-PortOrNull($Value) {
    $port = Get-IntOrNull $Value
    if ($null -eq $port -or $port -le 0) { return $null }
    return $port
}

# A System.IO.Ports enum value (given as a number, an enum or a name) as its number.
function Get-EnumNr($Value, [type]$EnumType) {
    if ($null -eq $Value -or [string]$Value -eq '') { return $null }
    $e = $Value -as $EnumType
    if ($null -eq $e) { return $null }
    return [int]$e
}

# A password encrypted for the current Windows user, as ConvertFrom-SecureString writes it;
# "" when there is none.
function Protect-Secret($Value) {
    if ($Value -is [securestring]) {
        if ($Value.Length -eq 0) { return "" }
        return ConvertFrom-SecureString -SecureString $Value
    }
    $text = [string]$Value
    if ($text.Length -eq 0) { return "" }
    return ConvertFrom-SecureString -SecureString (ConvertTo-SecureString -String $text -AsPlainText -Force)
}

# One Royal object with exactly the fields the import reads. A property an object doesn't have
# reads as null.
function ConvertTo-ExportObject($o) {
    return [ordered]@{
        ID                     = Get-GuidText $o.ID
        ParentID               = Get-GuidText $o.ParentID
        Type                   = $o.GetType().Name
        Name                   = Get-Text $o.Name
        Description            = Get-Text $o.Description
        Color                  = Get-Text $o.Color
        URI                    = Get-Text $o.URI
        UserName               = Get-Text $o.UserName
        Password               = Protect-Secret $o.Password
        PositionNr             = [int]$o.PositionNr
        Port                   = Get-PortOrNull $o.Port
        IsSerialPortConnection = [bool]$o.IsSerialPortConnection
        PortName               = Get-Text $o.PortName
        BaudRate               = Get-IntOrNull $o.BaudRate
        DataBits               = Get-IntOrNull $o.DataBits
        Parity                 = Get-EnumNr $o.Parity ([System.IO.Ports.Parity])
        StopBits               = Get-EnumNr $o.StopBits ([System.IO.Ports.StopBits])
        Handshake              = Get-EnumNr $o.Handshake ([System.IO.Ports.Handshake])
        RedirectClipboard      = Get-BoolOrNull $o.RedirectClipboard
        RedirectDrives         = Get-BoolOrNull $o.RedirectDrives
        CredentialFromParent   = [bool]$o.CredentialFromParent
        CredentialMode         = [int]$o.CredentialMode
        CredentialUsername     = Get-Text $o.CredentialUsername
        CredentialPassword     = Protect-Secret $o.CredentialPassword
        CredentialName         = Get-Text $o.CredentialName
        CredentialId           = Get-GuidOrNull $o.CredentialId
        CredentialKeyMode      = Get-IntOrNull $o.CredentialKeyMode
        CredentialKeyFile      = Get-Text $o.CredentialKeyFile
        PrivateKeyPath         = Get-Text $o.PrivateKeyPath
    }
}

try {
    Import-Module RoyalDocument.PowerShell -ErrorAction Stop
}
catch {
    Stop-Export 2 "the RoyalDocument.PowerShell module could not be loaded: $_"
}

# The password: one UTF-8 line on stdin, or asked for when run by hand.
$password = $null
if ($PasswordFromStdin) {
    $reader = New-Object System.IO.StreamReader([Console]::OpenStandardInput(), (New-Object System.Text.UTF8Encoding($false)))
    $line = $reader.ReadLine()
    if (-not [string]::IsNullOrEmpty($line)) {
        $password = ConvertTo-SecureString -String $line -AsPlainText -Force
    }
    $line = $null
}
else {
    $typed = Read-Host -AsSecureString "Royal TS document password (leave blank if none)"
    if ($typed.Length -gt 0) { $password = $typed }
}

try {
    $file = (Resolve-Path -LiteralPath $Path).ProviderPath
    $store = New-RoyalStore -UserName "$env:USERDOMAIN\$env:USERNAME"
    if ($null -eq $password) {
        $doc = Open-RoyalDocument -Store $store -FileName $file
    }
    else {
        $doc = Open-RoyalDocument -Store $store -FileName $file -Password $password
    }
}
catch {
    Stop-Export 3 "the document could not be opened: $_"
}
if ($null -eq $doc) {
    Stop-Export 3 "the document could not be opened: $Path"
}

# Every object below the document, walking each folder once; an object met again (when a folder's
# listing already includes its subfolders' objects) is written once.
$objects = New-Object System.Collections.Generic.List[object]
$seen = @{ ([string]$doc.ID) = $true }
$folders = New-Object System.Collections.Generic.Queue[object]
$folders.Enqueue($doc)
while ($folders.Count -gt 0) {
    $folder = $folders.Dequeue()
    foreach ($o in @(Get-RoyalObject -Folder $folder)) {
        $id = [string]$o.ID
        if ($seen.ContainsKey($id)) { continue }
        $seen[$id] = $true
        $objects.Add((ConvertTo-ExportObject $o))
        if ($o.GetType().Name -eq 'RoyalFolder') { $folders.Enqueue($o) }
    }
}

$export = [ordered]@{
    Format   = 'dirtyts-royal-export'
    Version  = 1
    Document = ConvertTo-ExportObject $doc
    Objects  = $objects.ToArray()
}
$json = ConvertTo-Json -InputObject $export -Depth 5
try { Close-RoyalDocument -Document $doc } catch { }

$null = New-Item -ItemType Directory -Path $OutDir -Force
$outFile = Join-Path (Resolve-Path -LiteralPath $OutDir).ProviderPath 'royalts-export.json'
[System.IO.File]::WriteAllText($outFile, $json, (New-Object System.Text.UTF8Encoding($false)))

# Written as UTF-8 straight to stdout, which the program reads as UTF-8, so a path with
# characters outside the console's code page arrives intact.
$stdout = New-Object System.IO.StreamWriter([Console]::OpenStandardOutput(), (New-Object System.Text.UTF8Encoding($false)))
$stdout.WriteLine("HANDOFF: $outFile")
$stdout.Flush()
exit 0
