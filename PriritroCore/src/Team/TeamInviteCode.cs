using System.Collections.Concurrent;
using System.Text;
using NSec.Cryptography;

namespace Priritro.Core.Team;

/// <summary>
/// The invite code every join file rests on: eight symbols from Crockford's base32
/// alphabet, so each carries five bits, 40 in all. Written and read as their symbols, 4 + 4 the
/// only form anyone ever sees; the relay's address is derived from the code itself.
/// </summary>
public sealed class TeamInviteCode : IEquatable<TeamInviteCode>
{
    /// <summary>The code's length after stripping every separator, and the only length there has ever been.</summary>
    public const int Length = 8;

    /// <summary>A fixed 16-byte salt, the head of a SHA-256 over <see cref="SaltInfo"/>: the same for everyone, since both sides must derive the same key.</summary>
    private static readonly byte[] Salt = TeamCrypto.Sha256(System.Text.Encoding.UTF8.GetBytes(SaltInfo))[..16];

    /// <summary>
    /// Three passes over 64 MiB, on one thread: the same cost however many cores a prospective
    /// joiner's node happens to have.
    /// </summary>
    private const int Passes = 3;
    /// <summary>
    /// 64 × 1024 KiB, that is 64 MiB. It is given in KiB because that is the unit
    /// Argon2Parameters.MemorySize takes.
    /// </summary>
    private const int MemoryKiB = 64 * 1024;

    /// <summary>
    /// Each label below keeps one derivation apart from the others. Changing any of them changes
    /// every salt, address and key built from a code, so peers on different labels never meet.
    /// </summary>
    public const string SaltInfo = "priritro-team/v2/invite-salt";

    public const string IdInfo = "priritro-team/v2/invite-id";

    public const string TokenInfo = "priritro-team/v2/invite-token";

    public const string KeyInfo = "priritro-team/v2/invite-key";

    /// <summary>How long a code stays valid, counted from its creation.</summary>
    public static readonly TimeSpan Validity = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long a joiner waits for an answer once its request is sent: a
    /// window of its own, paid once.
    /// </summary>
    public static readonly TimeSpan JoinWait = TimeSpan.FromMinutes(15);

    /// <summary>Published for advertising only: the relay's own address is already derived from this code alone, so hiding <em>this</em> buys nothing the address did not already give away.</summary>
    public const string LinkPrefix = "https://app.example/rejoindre#";

    /// <summary>Only keyed by distinct 8-symbol codes per process lifetime.</summary>
    private static readonly ConcurrentDictionary<string, byte[]> StretchedCache = new();

    /// <param name="symbols">Already validated and uppercase — never the code as the person typed it.</param>
    public TeamInviteCode(string symbols) => Symbols = symbols;

    /// <summary>The eight symbols themselves, uppercase, with no separator at all — the form everything else in this module is built on.</summary>
    public string Symbols { get; }

    /// <summary>
    /// 256 is a multiple of 32, so masking a random byte to its low five bits makes each of the 32
    /// symbols equally likely.
    /// </summary>
    public static TeamInviteCode Generate() => new(new string(TeamCrypto.RandomBytes(Length)
        .Select(b => "0123456789ABCDEFGHJKMNPQRSTVWXYZ"[b & 0x1f]).ToArray()));

    /// <summary>The form ingestion accepts, and what the file name and address are computed from: both sides have to derive from the same eight symbols, not from how anyone chose to type them.</summary>
    public string Compact => Symbols;

    /// <summary>What is shown to the person — the two clusters of four cross a meeting table intact — never what a name or address is computed from, for exactly that reason.</summary>
    public string Display => Symbols.Length == Length ? $"{Symbols[..4]}-{Symbols[4..]}" : Symbols;

    /// <summary>The link that wraps the code for publishing — carrying nothing the code alone does not already.</summary>
    public string Link => LinkPrefix + Display;

    /// <summary>
    /// Accepts a pasted line or a raw code: isolates everything after its last
    /// <c>#</c> or <c>/</c>; upper-cases; maps Crockford's look-alikes (O to 0, I and L to 1);
    /// strips separators; then refuses whatever still is not exactly 8 symbols from the alphabet.
    /// </summary>
    public static TeamInviteCode Parse(string text)
    {
        // The trailing slash goes first so that a link ending in "/" still yields the code after
        // its last '#' or '/'. For example, "…#ABCD-EFGH/" gives "ABCD-EFGH".
        text = text.Trim().TrimEnd('/');
        int cut = Math.Max(text.LastIndexOf('#'), text.LastIndexOf('/'));
        if (cut >= 0) text = text[(cut + 1)..];

        var symbols = new System.Collections.Generic.List<char>();
        foreach (char raw in text.ToUpperInvariant())
        {
            // Separators are dropped wherever they appear, so "abcd efgh", "ABCD-EFGH" and
            // "ab_cdefgh" all become ABCDEFGH.
            if (raw is '-' or '_' || char.IsWhiteSpace(raw)) continue;
            // U has no mapping and is not in the alphabet, so it is refused below.
            char symbol = raw is 'O' ? '0' : raw is 'I' or 'L' ? '1' : raw;
            // A bad symbol is reported before the length is checked, so "ABCD-EFGU" fails as
            // InvalidCharacter, not WrongLength.
            if (!"0123456789ABCDEFGHJKMNPQRSTVWXYZ".Contains(symbol)) throw new TeamInviteCodeException(TeamInviteCodeError.InvalidCharacter);
            symbols.Add(symbol);
        }
        if (symbols.Count != Length) throw new TeamInviteCodeException(TeamInviteCodeError.WrongLength);
        return new TeamInviteCode(new string(symbols.ToArray()));
    }

    /// <summary>
    /// Argon2id over the code — the entire security margin of everything derived from it
    /// afterwards. Identical on both sides, hence the salt can never be per-user or random.
    /// </summary>
    public byte[] Stretched
    {
        get
        {
            // The cache is checked before Argon2id, since every uncached call costs three passes
            // over 64 MiB.
            if (StretchedCache.TryGetValue(Symbols, out var cached)) return cached;

            var options = new Argon2Parameters
            {
                DegreeOfParallelism = 1,
                MemorySize = MemoryKiB,
                NumberOfPasses = Passes,
            };
            var derived = new Argon2id(options).DeriveBytes(Encoding.ASCII.GetBytes(Symbols), Salt, 32);

            // A prospective joiner typos freely, and every 8-symbol value is a distinct entry here —
            // the eviction it bounds costs one more Argon2id hash, never a cache that fails.
            if (StretchedCache.Count > 32) StretchedCache.Clear();
            // If two threads race here, GetOrAdd keeps whichever value was stored first. Both are
            // equal, because the inputs are.
            return StretchedCache.GetOrAdd(Symbols, derived);
        }
    }

    /// <summary>The relay both peers point their bundle at — exactly the rule <see cref="TeamCrypto.RelayAddressOf"/> already states.</summary>
    public TeamCrypto.RelayAddress Address() =>
        TeamCrypto.RelayAddressOf(Stretched, IdInfo, TokenInfo);

    /// <summary>
    /// The key the join request is encrypted under (the answer itself is encrypted by ECDH to
    /// its recipient, not by this key).
    /// </summary>
    public byte[] RequestKey() => TeamCrypto.Hkdf(Stretched, [], KeyInfo, TeamCrypto.KeyLength);

    /// <summary>
    /// A plain ordinal comparison is enough, because Parse has already normalised case, look-alikes
    /// and separators.
    /// </summary>
    public bool Equals(TeamInviteCode? other) => other is not null && Symbols == other.Symbols;
    public override bool Equals(object? obj) => Equals(obj as TeamInviteCode);
    public override int GetHashCode() => Symbols.GetHashCode();
}
