namespace DirtyTS.Core.Import
{
    /// <summary>Which "open this file" route a chosen file belongs to. The app decides
    /// what to do with each — this part only names them.</summary>
    public enum ImportFileKind
    {
        /// <summary>Anything the console can't take — say so, and read no further.</summary>
        Unsupported,

        /// <summary>A portable copy.</summary>
        Dtsx,

        /// <summary>Royal TS's own file.</summary>
        RoyalDocument,

        /// <summary>A Royal hand-off file; named separately so the two Royal shapes
        /// can be told apart.</summary>
        RoyalHandOff
    }
}
