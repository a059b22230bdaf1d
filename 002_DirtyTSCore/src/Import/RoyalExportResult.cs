namespace DirtyTS.Core.Import;

/// <summary>How a run of the export script ended, with the file it handed off (only with
/// <see cref="RoyalExportOutcome.Ok"/>) and its exit code.</summary>
public sealed record RoyalExportResult(RoyalExportOutcome Outcome, string? HandOffPath, int ExitCode);
