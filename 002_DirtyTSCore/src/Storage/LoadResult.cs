using System.Text.Json;

namespace DirtyTS.Core.Storage;

/// <summary>
/// The result of <see cref="AtomicJsonFile.Load{T}"/>. It is always worth the caller's while to surface
/// <see cref="Status"/> and <see cref="BackupPath"/> to the user.
/// </summary>
public sealed record LoadResult<T>(T Value, LoadStatus Status, string? BackupPath, string? Error);
