using System.Text;
using Priritro.Core.Localization;

namespace Priritro.Core.Sftp;

/// <summary>
/// The rights of a remote file or directory: who may read, write or execute it.
/// Read only from the outside.
/// </summary>
public readonly record struct PermissionBits : IEquatable<PermissionBits>
{
    public enum Permission
    {
        Read, Write, Execute
    }

    public enum Role
    {
        Owner, Group, Others
    }

    /// <summary>
    /// Symbolic walks this array in order, so it must stay owner, group, others, as `ls -l` prints
    /// them.
    /// </summary>
    public static readonly Role[] Roles = [Role.Owner, Role.Group, Role.Others];
    public static readonly Permission[] Permissions = [Permission.Read, Permission.Write, Permission.Execute];

    private readonly uint _mode;

    public uint Mode => _mode;

    /// <summary>
    /// Keeps the nine rights and the setuid, setgid and sticky bits and drops everything above
    /// them. For example a stat mode of octal 0100644 becomes 420 (0644).
    /// </summary>
    public PermissionBits(uint mode) => _mode = mode & 4095 /* 07777 */;

    private static uint Bit(Role role, Permission permission)
    {
        // Each role holds three bits, owner highest. For example group write is 2 << 3 = 16, octal
        // 020.
        int shift = role switch { Role.Owner => 6, Role.Group => 3, _ => 0 };
        uint access = permission switch { Permission.Read => 4u, Permission.Write => 2u, _ => 1u };
        return access << shift;
    }

    public bool Get(Role role, Permission permission) => (Mode & Bit(role, permission)) != 0;

    /// <summary>
    /// The same value with one right turned on or off. Goes through the same constructor
    /// as <see cref="Parse"/>, so the mask is applied in exactly one place.
    /// </summary>
    public PermissionBits With(Role role, Permission permission, bool on) =>
        WithBit(Bit(role, permission), on);

    /// <summary>
    /// Clearing only removes bits from a value that is already masked. Setting adds at most one
    /// standard or special bit, so the result stays within 07777.
    /// </summary>
    private PermissionBits WithBit(uint bit, bool on) =>
        new(on ? Mode | bit : Mode & ~bit);

    // Special bits, kept apart from the nine standard rights.
    public bool Setuid => (Mode & 2048 /* 04000 */) != 0;
    public bool Setgid => (Mode & 1024 /* 02000 */) != 0;
    public bool Sticky => (Mode & 512 /* 01000 */) != 0;

    public PermissionBits WithSetuid(bool on) => WithBit(2048 /* 04000 */, on);
    public PermissionBits WithSetgid(bool on) => WithBit(1024 /* 02000 */, on);
    public PermissionBits WithSticky(bool on) => WithBit(512 /* 01000 */, on);

    /// <summary>Octal form: "644", or "4755" when a special bit is set.</summary>
    public string Octal
    {
        get
        {
            // The padding gives at least three digits: 420 gives "644" and 8 gives "010".
            string s = Convert.ToString(Mode, 8).PadLeft(3, '0');
            // Any mode above 0777 has a special bit and already has four digits. For example 2541
            // gives "4755".
            return Mode <= 511 /* 0777 */ ? s : s.PadLeft(4, '0');
        }
    }

    /// <summary>
    /// Reads an octal string ("644", "0644", "4755"). Null if it isn't a valid mode — the
    /// value is the question put to the user, so being given something unusable isn't an
    /// error worth throwing for.
    /// </summary>
    public static PermissionBits? Parse(string octal)
    {
        // Only spaces and tabs are trimmed. An empty or blank string fails the length test and
        // gives null.
        string s = octal.Trim(' ', '\t');
        // With three or four digits from 0 to 7 the value is at most 07777, so the conversion
        // cannot fail and the mask keeps every digit. "0644" and "644" give the same mode.
        if (s.Length is < 3 or > 4 || !s.All(c => c is >= '0' and <= '7'))
            return null;
        return new PermissionBits(Convert.ToUInt32(s, 8));
    }

    /// <summary>
    /// The mode as the ten letters `ls -l` prints: a type, then three triplets of rights
    /// for the owner, the group and the others.
    /// </summary>
    public string Symbolic(bool isDirectory)
    {
        // Only a directory gets "d". Every other kind of entry shows "-".
        StringBuilder sb = new(isDirectory ? "d" : "-");
        foreach (Role role in Roles)
        {
            sb.Append(Get(role, Permission.Read) ? 'r' : '-');
            sb.Append(Get(role, Permission.Write) ? 'w' : '-');

            bool execute = Get(role, Permission.Execute);
            // A special bit replaces the execution right's place in the triplet, and the case
            // tells whether execution is also set: "s" on its own would claim the right even
            // when it is missing.
            bool special = role switch { Role.Owner => Setuid, Role.Group => Setgid, _ => Sticky };
            char letter = role == Role.Others ? 't' : 's';
            // For example 04755 shows as "-rwsr-xr-x" and 04644 as "-rwSr--r--". The sticky bit
            // shows as "t" or "T" in the others triplet.
            sb.Append(special
                ? (execute ? letter : char.ToUpperInvariant(letter))
                : (execute ? 'x' : '-'));
        }
        return sb.ToString();
    }

    /// <summary>
    /// A warning about how open the mode really is, taking the whole mode into account.
    /// Null when there's nothing to flag.
    /// </summary>
    public string? Warning
    {
        get
        {
            // Only the first matching warning is returned, so write access for others hides the
            // setuid/setgid and owner warnings.
            if (Get(Role.Others, Permission.Write))
                return L.T("N'importe quel utilisateur du serveur pourra modifier cet élément. À éviter, sauf cas précis (dossier temporaire).");
            if (Setuid || Setgid)
                return L.T("Les bits setuid / setgid font s'exécuter le programme avec les droits de son propriétaire ou groupe.");
            // Not raised when none of the nine rights is set, such as 000 or a mode with only
            // special bits.
            if (!Get(Role.Owner, Permission.Read) && !Get(Role.Owner, Permission.Write) && (Mode & 511 /* 0777 */) != 0)
                return L.T("Le propriétaire n'aura aucun droit de lecture ni d'écriture sur cet élément.");
            return null;
        }
    }

    /// <summary>The classic modes, described.</summary>
    public static IReadOnlyList<(string Label, uint Mode)> Presets() =>
    [
        (L.T("644 - fichier : lu par tous, modifié par le propriétaire"), 420),
        (L.T("600 - fichier privé (clés, secrets)"), 384),
        (L.T("664 - fichier partagé avec le groupe"), 436),
        (L.T("755 - programme ou dossier : lu par tous"), 493),
        (L.T("700 - dossier privé"), 448),
        (L.T("775 - dossier partagé avec le groupe"), 509),
    ];
}
