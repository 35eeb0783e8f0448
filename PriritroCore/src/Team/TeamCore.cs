using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Priritro.Core.Localization;
using Priritro.Core.Relay;
using NSec.Cryptography;

namespace Priritro.Core.Team;

/// <summary>The small public state kept by a team member beside the folder.</summary>
public sealed class TeamConfig
{
    /// <summary>The member's alias.</summary>
    [JsonPropertyName("alias")] public string? Alias { get; set; }

    /// <summary>The name the invitation gave to the team.</summary>
    [JsonPropertyName("name")] public string Name { get; set; } = "";

    /// <summary>The folders shared by the team.</summary>
    [JsonPropertyName("folders")] public List<string> Folders { get; set; } = [];

    /// <summary>The team identifier.</summary>
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
}

/// <summary>A code printed on paper by one member and used by another once.</summary>
public sealed class TeamInvitation
{
    /// <summary>The unpredictable invitation identifier hidden in the code.</summary>
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The folder that becomes shared when the request is accepted.</summary>
    [JsonPropertyName("folder")] public string Folder { get; set; } = "";

    /// <summary>The invitation code.</summary>
    [JsonPropertyName("code")] public string Code { get; set; } = "";

    /// <summary>When this invitation was created.</summary>
    [JsonPropertyName("created")] public DateTimeOffset Created { get; set; }

    /// <summary>Whether the invitation has already been consumed. Invitations are not reusable.</summary>
    [JsonPropertyName("used")] public bool Used { get; set; }

    /// <summary>When the invitation expires.</summary>
    [JsonIgnore] public DateTimeOffset Expires => Created + TeamInviteCode.Validity;
    /// <summary>
    /// The code object is rebuilt from Code on every access, so Display and Link always follow the
    /// current Code.
    /// </summary>
    [JsonIgnore] public TeamInviteCode InviteCode => new(Code);
    [JsonIgnore] public string Display => InviteCode.Display;
    [JsonIgnore] public string Link => InviteCode.Link;

    /// <summary>
    /// Both conditions must hold: an invitation is inactive once used, and also at the exact
    /// instant it expires.
    /// </summary>
    public bool IsActive(DateTimeOffset now) => !Used && now < Expires;

    /// <summary>How much time remains before the invitation expires.</summary>
    public TimeSpan Remaining(DateTimeOffset now) => Expires > now ? Expires - now : TimeSpan.Zero;
}

/// <summary>A person waiting at the front desk to be placed in a team folder.</summary>
public sealed class TeamPendingJoin
{
    /// <summary>The durable request identifier.</summary>
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The invitation code used for the join.</summary>
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("requestName")] public string RequestName { get; set; } = "";
    [JsonPropertyName("requestHash")] public string RequestHash { get; set; } = "";
    [JsonPropertyName("memberName")] public string MemberName { get; set; } = "";
    [JsonPropertyName("created")] public DateTimeOffset Created { get; set; }

    /// <summary>Whether the join request was refused.</summary>
    [JsonPropertyName("refused")] public bool Refused { get; set; }

    /// <summary>
    /// A pending join stops waiting JoinWait after its creation, whether or not it was refused.
    /// </summary>
    [JsonIgnore] public DateTimeOffset Expires => Created + TeamInviteCode.JoinWait;
}

/// <summary>An incoming join request for an invitation and folder.</summary>
public sealed record TeamIncomingRequest(Guid Invitation, string Folder, TeamJoinRequest Request)
{
    /// <summary>
    /// Two requests with the same name on the same invitation share this identifier.
    /// </summary>
    public string Id => Invitation.ToString("D") + "/" + Request.Name;
}

/// <summary>Owner-local memory that a teammate joined a folder.</summary>
public sealed record TeamArrival(Guid Invitation, string Folder, string FolderName, string MemberName, string MemberId, DateTimeOffset At)
{
    public string Text => L.F("%@ a rejoint « %@ ».", MemberName, FolderName);
}

/// <summary>The data a view needs to show a team without touching the existing library model.</summary>
public sealed class TeamSnapshot
{
    /// <summary>
    /// Null until the first refresh has completed.
    /// </summary>
    public DateTimeOffset? Refreshed { get; set; }
    public List<TeamFolderState> Folders { get; set; } = [];

    /// <summary>Revoked teams, by identifier and name.</summary>
    public List<(string TeamId, string Name)> Revoked { get; set; } = [];

    /// <summary>Issues found for the team.</summary>
    public List<TeamIssue> Issues { get; set; } = [];

    /// <summary>Present while the last refresh could not read the relay. Cached visible data may still be shown.</summary>
    public Exception? Error { get; set; }

    /// <summary>The classified reason when the relay was unreachable, to draw a matching screen.</summary>
    public RelayFailure? Failure { get; set; }

    /// <summary>True while the client decides in silence to try again. The screen stays quiet instead of shouting.</summary>
    public bool Retrying { get; set; }
}

/// <summary>A user-visible message surfaced by the team view model.</summary>
public sealed record TeamNotice(string Text)
{
    /// <summary>
    /// The identifier is drawn per instance, so two notices with the same text are still unequal. A
    /// copy made with `with` keeps the same identifier.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
}

/// <summary>A remembered team and folder.</summary>
public sealed record TeamSelection(Guid Team, string Folder);

/// <summary>For tests and non-UI hosts that do not want a platform-specific preference location.</summary>
public sealed class MemoryTeamPreferences : ITeamPreferences
{
    private readonly Dictionary<string, string> _items = [];
    public string? Load(string key) => _items.GetValueOrDefault(key);
    public void Save(string key, string? value)
    {
        // Saving null removes the key, so Load returns null for it afterwards.
        if (value is null) _items.Remove(key);
        else _items[key] = value;
    }
}

/// <summary>How patiently a client treats a relay that is momentarily unreachable.</summary>
/// <remarks>
/// The interval doubles with each failure and is capped at a maximum.
/// </remarks>
public struct TeamBackoff
{
    /// <summary>Thirty seconds between quiet health checks.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(120);
    public static readonly TimeSpan Maximum = TimeSpan.FromMinutes(30);

    /// <summary>
    /// As a mutable struct, Failed and Succeeded change only the variable they are called on, so
    /// calling them on a copy leaves the stored backoff unchanged.
    /// </summary>
    public int Failures { get; private set; }
    public DateTimeOffset? RetryAt { get; private set; }

    /// <summary>
    /// One success clears the whole streak, so the next failure starts again at the shortest wait.
    /// </summary>
    public void Succeeded()
    {
        Failures = 0;
        RetryAt = null;
    }

    public void Failed(DateTimeOffset now)
    {
        Failures++;
        // Failures is incremented before the shift, so the first failure already waits 240 s. Then
        // 8, 16, and at the fourth 32 minutes, capped to 30. Capping the shift at 20 keeps the
        // tick product inside a long: 120 s times 2^20 is about 1.3e15 ticks.
        var wait = TimeSpan.FromTicks(Interval.Ticks * (1L << Math.Min(Failures, 20)));
        RetryAt = now + (wait < Maximum ? wait : Maximum);
    }

    /// <summary>
    /// With no RetryAt, a try is always allowed. Otherwise it is allowed from the instant RetryAt
    /// is reached.
    /// </summary>
    public readonly bool CanTry(DateTimeOffset now)
        => RetryAt is not { } at || now >= at;
}

/// <summary>Failure while constructing or opening client-side team secrets.</summary>
public sealed class TeamCryptoException(TeamCryptoError error)
    : Exception($"PKAED team crypto error: {error}")
{
    public TeamCryptoError Error { get; } = error;
}

/// <summary>Minimal lowercase hexadecimal for compact protocol metadata.</summary>
public static class TeamHex
{
    /// <summary>Lowercase hexadecimal.</summary>
    public static string Encode(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(bytes);

    /// <summary>Decode lowercase or uppercase hexadecimal, or <see langword="null"/> for invalid input.</summary>
    public static byte[]? Decode(string? text)
    {
        // Odd-length text is rejected before parsing. Any other malformed text is turned from an
        // exception into null.
        if (text is null || text.Length % 2 != 0) return null;
        try { return Convert.FromHexString(text); } catch (FormatException) { return null; }
    }
}
