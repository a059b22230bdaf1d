/*
 * The installed WSL distributions as Windows records them: one subkey per distribution under the
 * current user's Lxss key, each naming itself in DistributionName.
 */
using Microsoft.Win32;

namespace DirtyTS.Core.Wt;

/// <summary>Reads the installed WSL distributions from the registry.</summary>
public sealed class RegistryWslDistros : IWslDistros
{
    private const string LxssKey = @"Software\Microsoft\Windows\CurrentVersion\Lxss";

    /// <summary>
    /// The distribution names; empty when WSL has none (no Lxss key), null when the registry couldn't
    /// be read (or this isn't Windows), which says nothing about what is installed.
    /// </summary>
    public IReadOnlyList<string>? Names()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var lxss = Registry.CurrentUser.OpenSubKey(LxssKey);
            if (lxss is null) return [];
            var names = new List<string>();
            foreach (string sub in lxss.GetSubKeyNames())
            {
                using var distro = lxss.OpenSubKey(sub);
                if (distro?.GetValue("DistributionName") is string name && !string.IsNullOrWhiteSpace(name))
                    names.Add(name);
            }
            return names;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
