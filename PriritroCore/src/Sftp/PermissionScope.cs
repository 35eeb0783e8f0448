namespace Priritro.Core.Sftp;

/// <summary>How far a permission change goes below a selected directory.</summary>
public enum PermissionScope
{
    /// <summary>The selected items only.</summary>
    None,
    /// <summary>The selected items and every directory below them.</summary>
    Directories,
    /// <summary>The selected items and everything below them.</summary>
    All,
}
