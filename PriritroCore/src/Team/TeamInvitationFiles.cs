using System.Text;
using System.Text.Json.Serialization;

namespace Priritro.Core.Team;

/// <summary>
/// The body of a join request: what an applicant sends, encrypted under the
/// key derived from the invite code they already know.
/// </summary>
public sealed class TeamJoinRequestBody
{
    /// <summary>The format version, 1; read it before trusting a single key.</summary>
    [JsonPropertyName("v")] [JsonRequired] public int V { get; set; } = 1;
    /// <summary>The applicant's trust key, hex.</summary>
    [JsonPropertyName("sign")] [JsonRequired] public string Sign { get; set; } = "";
    /// <summary>Their public encryption key, hex — where the answer will be sealed to.</summary>
    [JsonPropertyName("enc")] [JsonRequired] public string Enc { get; set; } = "";
    /// <summary>The name they chose, checked with <see cref="TeamPublicIdentity.CleanName"/>.</summary>
    [JsonPropertyName("name")] [JsonRequired] public string Name { get; set; } = "";
    /// <summary>When the request was made, in milliseconds.</summary>
    [JsonPropertyName("time")] [JsonRequired] public long Time { get; set; }
    /// <summary>Optional; purely for an informed decision, never for an authorization.</summary>
    [JsonPropertyName("platform")] public string? Platform { get; set; }
}

/// <summary>
/// What an answer to a join request carries: either a refusal, or the folder, its owner, its relay
/// and the team granted to the applicant.
/// </summary>
public sealed class TeamJoinAnswerBody
{
    [JsonPropertyName("v")] [JsonRequired] public int V { get; set; } = 1;
    /// <summary>A refusal says nothing else about the group — not its name, not its data.</summary>
    [JsonPropertyName("refused")] public bool? Refused { get; set; }
    [JsonPropertyName("folder")] public string? Folder { get; set; }
    [JsonPropertyName("owner")] public string? Owner { get; set; }
    [JsonPropertyName("team")] public string? Team { get; set; }
    /// <summary>Published along with it, so a grant is enough on its own to open that one folder's own relay.</summary>
    [JsonPropertyName("relay")] public string? Relay { get; set; }
    /// <summary>The name the owner already gave this folder.</summary>
    [JsonPropertyName("folderName")] public string? FolderName { get; set; }
    [JsonPropertyName("role")] public string? Role { get; set; }
    [JsonPropertyName("rights")] public List<string>? Rights { get; set; }
}

/// <summary>A failed handoff.</summary>
public sealed class TeamInvitationException : Exception
{
    public TeamInvitationError Error { get; }

    public TeamInvitationException(TeamInvitationError error) : base(error.ToString()) => Error = error;
}

/// <summary>
/// Reading, validating and building the join / answer exchange.
///
/// Requests sit under the zero folder id and are encrypted under a key derived from the invite code
/// (the group does not exist yet for the applicant); answers are sealed to the
/// applicant's own encryption key.
/// </summary>
public static class TeamInvitationFiles
{
    /// <summary>
    /// Both names feed key and name derivation. Changing either one means answers are no longer
    /// found or opened by peers using the other.
    /// </summary>
    public const string AnswerNameInfo = "priritro-team/v1/invite-answer-name";
    public const string AnswerKeyInfo = "priritro-team/v1/invite-answer";

    /// <summary>
    /// Sixteen zero bytes. This is the folder id a request carries, since no folder exists yet for
    /// the applicant.
    /// </summary>
    public static readonly byte[] ZeroFolder = new byte[16];

    /// <summary>
    /// The answer's name, not its content: an answer cannot be named after its content, because
    /// the grant is chosen after the request existed. A hash over the request's own
    /// hash is enough to find the right answer.
    /// </summary>
    public static string AnswerName(byte[] requestHash) =>
        TeamHex.Encode(TeamCrypto.Sha256(
            Encoding.UTF8.GetBytes(AnswerNameInfo),
            requestHash)[..16]) + ".eukteam";

    /// <summary>
    /// The ephemeral key goes before the recipient's key, on both sides. Binding them into the salt
    /// ties the key to this exchange, not just to the shared secret.
    /// </summary>
    private static byte[] AnswerKey(byte[] shared, byte[] ephemeralPublic, byte[] recipientPublic) =>
        TeamCrypto.Hkdf(shared, TeamCrypto.Concat(ephemeralPublic, recipientPublic),
                        AnswerKeyInfo, TeamCrypto.KeyLength);

    /// <summary>
    /// A request file under <see cref="ZeroFolder"/>, its plaintext a <see cref="TeamJoinRequestBody"/>
    /// (kind 4), signed by the applicant and encrypted under the request key.
    /// </summary>
    public static (byte[] Data, string Name) Request(TeamIdentity identity, TeamInviteCode code, DateTimeOffset now,
        string platform = "windows", byte[]? nonce = null)
        => Request(identity, code.RequestKey(), now, platform, nonce);

    public static (byte[] Data, string Name) Request(TeamIdentity identity, byte[] requestKey, DateTimeOffset now,
        string platform = "windows", byte[]? nonce = null)
    {
        TeamPublicIdentity person = identity.PublicIdentity;
        var body = new TeamJoinRequestBody
        {
            Name = person.Name,
            Enc = TeamHex.Encode(person.EncryptionKey),
            Sign = TeamHex.Encode(person.SigningKey),
            Time = now.ToUnixTimeMilliseconds(),
            Platform = platform
        };
        // Kind 4, epoch 1, mv 1 and an empty ext are exactly what OpenRequest demands. Changing
        // any of them here makes every request it opens fail as Malformed.
        byte[] data = TeamFileCodec.Build(TeamFileKind.Request, ZeroFolder, 1, 1,
                                           identity, [],
                                           TeamFileCodec.ToJson(body), requestKey, nonce);
        return (data, TeamFileCodec.ContentName(data));
    }

    /// <summary>
    /// Confirms well-formed and authentic <em>as its own person's</em>, then leaves it to the caller
    /// to decide whether it is within its own time window.
    /// </summary>
    public static TeamJoinRequest OpenRequest(byte[] data, string name, TeamInviteCode code) =>
        OpenRequest(data, name, code.RequestKey());

    public static TeamJoinRequest OpenRequest(byte[] data, string name, byte[] requestKey)
    {
        try
        {
            // The content name is checked before parsing or decrypting, so a file stored under any
            // other name is refused outright.
            if (TeamFileCodec.ContentName(data) != name)
                throw new TeamInvitationException(TeamInvitationError.Malformed);
            TeamParsedFile parsed = TeamFileCodec.Parse(data);
            if (parsed.Kind != TeamFileKind.Request
                || !parsed.FolderId.AsSpan().SequenceEqual(ZeroFolder)
                || parsed.Epoch != 1 || parsed.Mv != 1
                || parsed.Ext.Length != 0)
                throw new TeamInvitationException(TeamInvitationError.Malformed);

            // A null result means decryption failed with this key, which includes a request made
            // under a different code.
            byte[] plain = TeamCrypto.Decrypt(parsed.Cipher, requestKey, parsed.Nonce, parsed.Aad)
                           ?? throw new TeamInvitationException(TeamInvitationError.Malformed);
            TeamJoinRequestBody body = TeamFileCodec.FromJson<TeamJoinRequestBody>(plain);
            if (body is not { V: 1 }
                || TeamHex.Decode(body.Enc) is not { Length: 32 } encryptionKey
                || TeamHex.Decode(body.Sign) is not { Length: 32 } signingKey)
                throw new TeamInvitationException(TeamInvitationError.Malformed);

            // The name must already be in its clean form. A name that CleanName would alter is
            // refused rather than rewritten, so the name kept is the one that was signed.
            string? tidyname = TeamPublicIdentity.CleanName(body.Name);
            if (tidyname == null || tidyname != body.Name)
                throw new TeamInvitationException(TeamInvitationError.Malformed);

            // The author must be the person the body names, and the signature must be theirs.
            var person = new TeamPublicIdentity(tidyname, encryptionKey, signingKey);
            if (!person.MemberId.AsSpan().SequenceEqual(parsed.Author)
                || !TeamCrypto.Verify(parsed.Signature, parsed.Signed, TeamCrypto.FileContext, signingKey))
                throw new TeamInvitationException(TeamInvitationError.Malformed);

            // FromUnixTimeMilliseconds throws ArgumentOutOfRangeException for an out-of-range
            // time, and the catch below turns that into Malformed. The time window itself is left
            // to the caller.
            return new TeamJoinRequest(name, parsed.FileHash, person, DateTimeOffset.FromUnixTimeMilliseconds(body.Time));
        }
        catch (Exception e) when (e is TeamFileException or TeamCryptoException or ArgumentOutOfRangeException)
        {
            // Every parse, crypto and range failure reaches the caller as the same Malformed
            // error.
            throw new TeamInvitationException(TeamInvitationError.Malformed);
        }
    }

    /// <summary>
    /// A join answer (kind 5), sealed by ephemeral X25519 ECDH to its named recipient's own
    /// encryption key. The header's folder defaults to <see cref="ZeroFolder"/>.
    /// </summary>
    public static (byte[] Data, string Name) Answer(
        TeamJoinAnswerBody body, byte[] requestHash, TeamPublicIdentity person, TeamIdentity admin,
        byte[]? ephemeralSecret = null, byte[]? nonce = null)
    {
        // Passing ephemeralSecret and nonce fixes the output. By default each answer gets a fresh
        // ephemeral key.
        byte[] secret = ephemeralSecret ?? TeamCrypto.RandomKey();
        byte[] ephemeralPublic = TeamCrypto.EncryptionPublicKey(secret);
        byte[] key = AnswerKey(TeamCrypto.SharedSecret(secret, person.EncryptionKey), ephemeralPublic, person.EncryptionKey);
        // A refusal, or a folder that is not hex, sits under ZeroFolder. OpenAnswer only accepts a
        // grant whose body folder decodes to this same header folder.
        byte[] folder = body.Folder is null ? ZeroFolder : TeamHex.Decode(body.Folder) ?? ZeroFolder;

        // Ext is the 32-byte request hash followed by the 32-byte ephemeral public key, 64 bytes
        // in all, which is the layout OpenAnswer checks.
        byte[] data = TeamFileCodec.Build(TeamFileKind.Answer, folder, 1, 1,
                                           admin, TeamCrypto.Concat(requestHash, ephemeralPublic),
                                           TeamFileCodec.ToJson(body), key, nonce);
        return (data, AnswerName(requestHash));
    }

    /// <summary>
    /// Reads an already-fetched answer as its one recipient. The ephemeral key
    /// sitting as plaintext beside the ciphertext is what lets the key be re-derived here, by the
    /// same ECDH the sender used.
    /// </summary>
    public static TeamJoinAnswerBody OpenAnswer(byte[] data, byte[] requestHash, TeamIdentity identity)
    {
        TeamParsedFile parsed;
        try { parsed = TeamFileCodec.Parse(data); }
        catch (TeamFileException) { throw new TeamInvitationException(TeamInvitationError.Malformed); }

        // The answer must be kind 5, its ext exactly 64 bytes, and its first 32 bytes must cite
        // this request's hash. Anything else is refused before any key work.
        if (parsed.Kind != TeamFileKind.Answer || parsed.Ext.Length != 64
            || !parsed.Ext.AsSpan(0, 32).SequenceEqual(requestHash))
            throw new TeamInvitationException(TeamInvitationError.Malformed);

        byte[] ephemeralPublic = parsed.Ext[32..];
        TeamJoinAnswerBody? body;
        try
        {
            // The recipient pairs its own secret with the ephemeral public key. By ECDH this gives
            // the sender's shared secret, and the same key order gives the same key.
            byte[] key = AnswerKey(TeamCrypto.SharedSecret(identity.EncryptionSecret, ephemeralPublic), ephemeralPublic, identity.PublicIdentity.EncryptionKey);
            byte[]? plain = TeamCrypto.Decrypt(parsed.Cipher, key, parsed.Nonce, parsed.Aad);
            body = plain is null ? null : TeamFileCodec.FromJson<TeamJoinAnswerBody>(plain);
        }
        catch (TeamCryptoException) { body = null; }
        // A failed decryption and a wrong version both surface as NotForMe. An answer sealed to
        // another person's key cannot be opened here.
        if (body is not { V: 1 })
            throw new TeamInvitationException(TeamInvitationError.NotForMe);

        // A refusal is checked before any grant field, so it needs no folder, relay, owner or
        // team.
        if (body.Refused == true)
            throw new TeamInvitationException(TeamInvitationError.Refused);

        // Lengths are checked as folder 16 bytes, relay 32 and owner 32. The team name only has to
        // pass CleanName, unlike a request's name, which must already equal its clean form.
        if (body.Folder is null || TeamHex.Decode(body.Folder) is not { Length: 16 } folder
            || !folder.AsSpan().SequenceEqual(parsed.FolderId)
            || body.Relay is null || TeamHex.Decode(body.Relay) is not { Length: 32 } relay
            || body.Owner is null || TeamHex.Decode(body.Owner) is not { Length: 32 } owner
            || body.Team is null || TeamPublicIdentity.CleanName(body.Team) is null)
            throw new TeamInvitationException(TeamInvitationError.Malformed);

        // Written back in canonical hex, as decoded and checked above.
        body.Folder = TeamHex.Encode(folder);
        body.Relay = TeamHex.Encode(relay);
        body.Owner = TeamHex.Encode(owner);
        return body;
    }
}
