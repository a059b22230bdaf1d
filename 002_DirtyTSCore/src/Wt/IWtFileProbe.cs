namespace DirtyTS.Core.Wt
{
    /// <summary>
    /// File system checks, behind an interface so they can be replaced in tests.
    /// </summary>
    public interface IWtFileProbe
    {
        /// <summary>Whether <paramref name="rawPath"/> exists.</summary>
        bool Exists(string rawPath);

        /// <summary>Whether <paramref name="exe"/> is found on the path.</summary>
        bool OnPath(string exe);
    }
}
