using System.Text.Json;
using Priritro.Core.S3;

namespace Priritro.Core.Sessions;

/// The FTP and S3 options of a session, kept in its <see cref="Session.Extra"/> bag under
/// <c>ftpSecure</c> and <c>s3</c>.
public static class SessionFileOptions
{
    public const string FtpSecureKey = "ftpSecure";
    public const string S3Key = "s3";

    /// <summary>FTPS (explicit TLS); false when not set.</summary>
    public static bool FtpSecure(Session session)
        => session.Extra?.TryGetValue(FtpSecureKey, out var value) == true && value.ValueKind == JsonValueKind.True;

    public static void SetFtpSecure(Session session, bool secure)
        => (session.Extra ??= [])[FtpSecureKey] = JsonSerializer.SerializeToElement(secure);

    /// <summary>A copy of the S3 options; the defaults when the session has none.</summary>
    public static S3Options S3(Session session)
        => session.Extra?.TryGetValue(S3Key, out var value) == true ? S3Options.FromJson(value) : new S3Options();

    public static void SetS3(Session session, S3Options options)
        => (session.Extra ??= [])[S3Key] = JsonSerializer.SerializeToElement(options, Session.Json);
}
