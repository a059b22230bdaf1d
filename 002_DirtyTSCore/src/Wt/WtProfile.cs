namespace DirtyTS.Core.Wt;

/// <summary>One Windows Terminal profile as DirtyTS can open it.</summary>
/// <param name="Guid">The profile's id in Windows Terminal; a synced tile keeps it as its ProfileGuid.</param>
/// <param name="Name">The profile's name.</param>
/// <param name="CommandLine">What the profile runs, as Windows Terminal would start it.</param>
/// <param name="StartingDirectory">The Windows folder it starts in, or empty.</param>
/// <param name="Elevated">The profile asks to run as administrator.</param>
/// <param name="Order">Its place in Windows Terminal's list, from 0.</param>
public sealed record WtProfile(Guid Guid, string Name, string CommandLine, string StartingDirectory, bool Elevated, int Order);
