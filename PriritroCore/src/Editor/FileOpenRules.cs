namespace Priritro.Core.Editor;

/// <summary>
/// Decides, for an opened file, which application should read it — and remembers the answer for
/// next time, like the Finder's "Open in"/"Always open in".
/// Everything here is pure, so the whole policy is testable without the UI.
///
/// Keys are the extension for a file with one (rules outlive a file being replaced or renamed),
/// else the full name lower-cased: "Makefile" and "Dockerfile" have no extension to speak of, and
/// ".gitignore"/".env" are extensions whose first part is a dot.
/// </summary>
public static class FileOpenRules
{
    /// <summary>Extensions of files that are projects or can run code: macOS bundles and scripts,
    /// and the executable types on Windows — .NET assemblies, shortcuts, installers, batch scripts,
    /// disk images, macro-capable office documents and web pages.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> ExecutableExtensions =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "command", "terminal", "tool", "sh", "zsh", "bash",
            "scpt", "applescript", "workflow", "app", "pkg", "mpkg", "inetloc", "fileloc", "webloc", "url",
            "jar", "py", "rb", "pl",
            "exe", "msi", "bat", "cmd", "ps1", "vbs", "js", "wsf", "hta", "lnk", "scr", "com", "reg", "msix",
            "msixbundle", "appx", "appxbundle", "appref-ms", "cpl", "msc", "pif", "psm1", "vbe", "jse", "wsh",
            "ws", "sct", "settingcontent-ms", "library-ms", "search-ms", "scf", "application", "gadget", "inf",
            "chm", "website", "mht", "mhtml", "rdp", "rdg", "rdpw", "ica", "ovpn", "appinstaller", "jnlp", "xbap", "vsto", "msu",
            "mst", "diagcab", "diagpkg", "cab", "theme", "themepack", "xnk", "ins", "isp", "prf", "ops", "grp",
            "osd", "webpnp", "printerexport", "job", "iso", "img", "vhd", "vhdx", "udf", "dmg", "msp",
            "pyw", "pyc", "pyo", "pyz", "pyzw", "csh", "ksh", "fish", "ps1xml", "ps2", "ps2xml", "psc1", "psc2", "psd1",
            "psdm1", "msh", "msh1", "msh2", "mshxml", "msh1xml", "msh2xml", "wsc", "vb", "vbp", "vsmacros", "vsw",
            "xll", "wll", "ocx", "hlp", "hpj", "cnt", "ms", "mcf", "plg", "prg", "bas", "bgi", "tmp", "asx", "mdt",
            "mdw", "mdz", "shs", "shb", "mad", "maf", "mag", "mam", "maq", "mar", "mas", "mat", "mau", "mav", "maw",
            "docm", "dotm", "xlsm", "xltm", "xlam", "pptm", "potm", "ppam", "ppsm", "sldm", "doc", "dot", "wbk",
            "xls", "xlt", "xla", "xlw", "xlsb", "ppt", "pot", "pps", "ppa", "pub", "one", "onepkg", "mda", "mdb",
            "mde", "ade", "adp", "accdb", "accde", "accdr", "accdt", "slk", "iqy", "rtf",
            "html", "htm", "xhtml", "shtml", "svg", "svgz", "htc"
        };

    /// <summary>Extensions of content that only gets displayed — documents and media the OS
    /// offers no "run" action for. A file outside this set gets the open warning
    /// (see <see cref="NeedsOpenWarning"/>).</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> SafeExtensions =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "txt", "text", "log", "md", "markdown", "rst", "csv", "tsv", "json", "jsonc", "ndjson",
            "yaml", "yml", "toml", "ini", "conf", "cfg", "diff", "patch",
            "png", "jpg", "jpeg", "gif", "bmp", "webp", "tif", "tiff", "ico", "heic", "heif", "avif",
            "pdf", "docx", "xlsx", "pptx", "odt", "ods", "odp",
            "mp3", "wav", "flac", "ogg", "oga", "opus", "m4a", "aac", "mp4", "m4v", "mkv", "mov", "avi", "webm", "wmv",
            "zip", "7z", "gz", "tgz", "bz2", "xz", "tar"
        };

    /// <summary>A fresh, unchosen <b>Built-in</b> choice — the editor's own viewer. The value in
    /// <see cref="Priritro.Core.Settings.FileOpenPolicy.DefaultChoice"/> until the user chooses.</summary>
    public static Priritro.Core.Settings.FileOpenChoice BuiltIn =>
        new Priritro.Core.Settings.FileOpenChoice { Kind = "builtIn" };

    /// <summary>The OS default application — <c>open</c> / <c>xdg-open</c> / <c>cmd /c start</c>.</summary>
    public static Priritro.Core.Settings.FileOpenChoice SystemDefault =>
        new Priritro.Core.Settings.FileOpenChoice { Kind = "system" };

    /// <summary>A specific application, given its executable path.</summary>
    public static Priritro.Core.Settings.FileOpenChoice App(string path) =>
        new Priritro.Core.Settings.FileOpenChoice { Kind = "app", AppPath = path };

    /// <summary>The rule key for a file name: lower-cased, and the extension when there is one.</summary>
    public static string Key(string fileName)
    {
        // Lower-casing first makes the key case-free, so "README.TXT" and "readme.txt" share one
        // rule. The "ext:" and "name:" prefixes keep an extension key apart from a whole-name key
        // with the same text, such as a file literally named "txt".
        var lower = fileName.ToLowerInvariant();
        var ext = Priritro.Core.Editor.EditorSyntax.Extension(lower);
        return ext.Length > 0 ? "ext:" + ext
                              : "name:" + lower;
    }

    /// <summary>A key as the user reads it: ".ext" for an extension, the name as-is otherwise.
    /// Used wherever a rule is shown or deleted (settings, the app setup page). Unknown shapes
    /// pass through unchanged.</summary>
    public static string DisplayKey(string key)
    {
        // Strips the 4-character "ext:" or the 5-character "name:" prefix: "ext:md" shows as
        // ".md", and "name:makefile" shows as "makefile".
        if (key.StartsWith("ext:", System.StringComparison.Ordinal))
            return "." + key[4..];
        if (key.StartsWith("name:", System.StringComparison.Ordinal))
            return key[5..];
        return key;
    }

    /// <summary>Whether a choice can actually be used: <c>builtIn</c> and <c>system</c> always
    /// can, an <c>app</c> only while its executable exists.</summary>
    public static bool IsUsable(Priritro.Core.Settings.FileOpenChoice choice, System.Func<string, bool>? exists = null)
    {
        // Any kind other than "app" counts as usable, including an unrecognised kind string, which
        // Label also shows as the built-in editor.
        if (choice.Kind != "app") return true;
        var path = choice.AppPath;
        // A missing or empty path fails without calling the existence check.
        if (path is null || path.Length == 0) return false;
        // The injected check lets tests decide existence without touching the disk.
        return (exists ?? System.IO.File.Exists)(path);
    }

    /// <summary>The name the UI shows for a choice (the system default, the application's own
    /// name, or the built-in editor).</summary>
    public static string Label(Priritro.Core.Settings.FileOpenChoice choice) => choice.Kind switch
    {
        "system" => Priritro.Core.Localization.L.T("Application par défaut du système"),
        "app" =>
            choice.AppPath is { Length: > 0 } path ? System.IO.Path.GetFileNameWithoutExtension(path)
                                                   : Priritro.Core.Localization.L.T("Application"),
        _ => Priritro.Core.Localization.L.T("Éditeur d'Priritro")
    };

    /// <summary>Same application: the same kind, and for an app the same executable (paths
    /// compared ignoring case).</summary>
    public static bool SameChoice(Priritro.Core.Settings.FileOpenChoice a, Priritro.Core.Settings.FileOpenChoice b) =>
        a.Kind == b.Kind && (a.Kind != "app" ||
                             string.Equals(a.AppPath, b.AppPath, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The application to use for a file: its own rule when the choice is still usable, otherwise
    /// the default of <see cref="Priritro.Core.Settings.FileOpenPolicy.DefaultChoice"/> (the built-in
    /// editor when that default is no longer usable); <c>null</c> when the user still has to choose.
    /// </summary>
    public static Priritro.Core.Settings.FileOpenChoice? ChoiceFor(Priritro.Core.Settings.FileOpenPolicy policy, string fileName, System.Func<string, bool>? exists = null)
    {
        // A rule whose application has disappeared is skipped, not deleted, so it works again if
        // the executable comes back. A usable rule answers even before the user has ever chosen a
        // default.
        if (policy.Rules.TryGetValue(Key(fileName), out var rule) && IsUsable(rule, exists)) return rule;
        // Null only when no usable rule matched and no default was ever chosen; that is the
        // caller's cue to ask.
        if (!policy.HasChosen) return null;
        // A default app that has vanished falls back to BuiltIn for this call only; the stored
        // policy is left as it is.
        return IsUsable(policy.DefaultChoice, exists) ? policy.DefaultChoice : BuiltIn;
    }

    /// <summary>Chooses a default: the value, and the record that the user did so.</summary>
    public static void Choose(Priritro.Core.Settings.FileOpenPolicy policy, Priritro.Core.Settings.FileOpenChoice choice)
    {
        policy.DefaultChoice = choice;
        // HasChosen is what stops ChoiceFor returning null, so it must be set alongside the value.
        policy.HasChosen = true;
    }

    /// <summary>
    /// Routes a file to an application for good: overwrites any rule for its key (name vs
    /// extension). Deleting it again is done from the application's setup page, where every rule
    /// is listed whether or not its file is open.
    /// </summary>
    public static void Remember(Priritro.Core.Settings.FileOpenPolicy policy, Priritro.Core.Settings.FileOpenChoice choice, string fileName) =>
        policy.Rules[Key(fileName)] = choice;

    /// <summary>Brings a settings file written by an older version into the new form: a saved
    /// "don't ask" (<c>askOnFirstOpen: false</c>) counts as a made choice, and the key
    /// does not survive re-saving.</summary>
    public static void MigrateFromOlderVersion(Priritro.Core.Settings.FileOpenPolicy policy)
    {
        // Remove both reads and deletes the key, so this runs once per settings file. A file
        // without the key is treated as already migrated and left untouched.
        if (policy.Extra is null || !policy.Extra.Remove("askOnFirstOpen", out var element)) return;
        // Only a literal JSON false means "don't ask"; true, null or any other value still counts
        // as asking.
        var ask = element.ValueKind != System.Text.Json.JsonValueKind.False;
        // An existing true is never reset. Saved rules also count as a made choice, even if asking
        // was still on.
        if (!policy.HasChosen) policy.HasChosen = policy.Rules.Count > 0 || ask is false;
        // An emptied Extra goes back to null, the same state the early return checks for.
        if (policy.Extra.Count == 0) policy.Extra = null;
    }

    /// <summary>Whether a file is known to be executable by the OS, per its extension (see
    /// <see cref="ExecutableExtensions"/>). Extensionless files are not known to be.</summary>
    public static bool CanRunCommands(string fileName)
    {
        var extension = ExtensionOf(fileName);
        // A name with no extension, such as "Makefile", is never reported as runnable.
        return extension is not null && ExecutableExtensions.Contains(extension);
    }

    /// <summary>Whether opening a file gets the warning: executables, and extensionless or
    /// unrecognised files that might be anything at all. Broader than <see cref="CanRunCommands"/>
    /// — a known document type stays silent.</summary>
    public static bool NeedsOpenWarning(string fileName)
    {
        var extension = ExtensionOf(fileName);
        // No extension always warns. An extension listed in both sets still warns, because the
        // executable list is checked first.
        return extension is null || ExecutableExtensions.Contains(extension) || !SafeExtensions.Contains(extension);
    }

    /// <summary>The extension of a file name, without the dot, or <c>null</c> when there is none.</summary>
    static string? ExtensionOf(string fileName)
    {
        // "setup.exe. " trims to "setup.exe", giving "exe". "notes." trims to "notes" and has no
        // extension.
        var name = fileName.TrimEnd('.', ' '); // Windows ignores trailing dots
        // Only the last dot counts: "a.tar.gz" gives "gz", and ".env" gives "env".
        var dot = name.LastIndexOf('.');
        return dot >= 0 && dot < name.Length - 1 ? name[(dot + 1)..] : null;
    }

    /// <summary>A remote file name, cleaned for display and kept to a readable length — hostile
    /// servers control it, and a very long name must not scroll across a dialog.
    /// Newlines become spaces: a name with one would otherwise push the whole dialog around.</summary>
    public static string ShownName(string fileName, int limit = 120)
    {
        // Newlines become spaces here so they count toward the limit.
        var clean = Priritro.Core.Ssh.ServerText.Clean(fileName, 4000).Replace('\n', ' ');
        if (clean.Length <= limit) return clean;
        // Keep the name recognisable: both ends, with the middle cut away.
        var endLength = limit / 2;
        // One place is left for the ellipsis. With limit 120, endLength is 60 and startLength is 59: the first
        // 59 characters, then "…", then the last 60, for 120 in all.
        var startLength = limit - endLength - 1;
        while (startLength > 0 && char.IsHighSurrogate(clean[startLength - 1])) startLength--;
        // Both cut points move away from the middle of a surrogate pair, so no half character is
        // left at either side. The result can then be one or two characters shorter than the
        // limit.
        var cutFrom = clean.Length - endLength;
        while (cutFrom < clean.Length && char.IsLowSurrogate(clean[cutFrom])) cutFrom++;
        return clean[..startLength] + "…" + clean[cutFrom..];
    }
}
