namespace Priritro.Core.Palette;

/// <summary>
/// An instruction the palette launches when its item is run.
/// </summary>
public abstract record PaletteCommand
{
    /// <summary>Open a session in its own window.</summary>
    public sealed record OpenSession(Guid Id) : PaletteCommand;

    /// <summary>Connect to whatever the given text addresses — see <c>QuickConnect</c>.</summary>
    public sealed record QuickConnectTo(string Text) : PaletteCommand;

    /// <summary>
    /// Open sessions as Mosaic panes — one when <see cref="Ids"/> names a session, or
    /// the surviving members of a saved group in the group's own arrangement.
    /// </summary>
    public sealed record OpenInMosaic(IReadOnlyList<Guid> Ids) : PaletteCommand
    {
        /// <summary>Two commands are equal when their ids match in content and order.</summary>
        public bool Equals(OpenInMosaic? other) => other is not null && Ids.SequenceEqual(other.Ids);

        /// <summary>
        /// Hashing by count keeps equal commands on equal hashes, since matching sequences always
        /// share a length; lists of the same length collide and fall back to Equals. Any hash
        /// change must still agree with the content-and-order comparison above, not the list
        /// reference.
        /// </summary>
        public override int GetHashCode() => Ids.Count;
    }

    /// <summary>Run a macro by id.</summary>
    public sealed record RunMacro(Guid Id) : PaletteCommand;

    /// <summary>Start a session's saved standalone tunnel.</summary>
    public sealed record StartTunnel(Guid Id) : PaletteCommand;

    /// <summary>Run a registered tool by its <see cref="Priritro.Tools.ITool.Id"/>.</summary>
    public sealed record Tool(string Id) : PaletteCommand;

    /// <summary>Perform one palette action.</summary>
    public sealed record Action(PaletteAction Value) : PaletteCommand;

    /// <summary>Open settings at the given page.</summary>
    public sealed record Settings(PaletteSettingsPage Page) : PaletteCommand;
}
