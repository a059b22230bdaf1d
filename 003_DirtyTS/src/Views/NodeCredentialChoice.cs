namespace DirtyTS.Views;

/// <summary>The credential choice a folder dialog ended with.</summary>
public enum NodeCredentialChoice
{
    /// <summary>No credential.</summary>
    None,
    /// <summary>Inherited from the parent folder.</summary>
    Inherit,
    /// <summary>One of the saved credentials.</summary>
    Saved,
    /// <summary>A credential of the node's own.</summary>
    Own,
}
