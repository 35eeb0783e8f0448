namespace Priritro.Core.Sftp;

/// <summary>
/// Codes of an <c>SSH_FXP_STATUS</c> packet (<c>SSH_FX_*</c>), as the raw values carried by
/// <see cref="SftpStatusException.Code"/>. FTP and S3 errors are mapped onto the same codes.
/// </summary>
public static class SftpStatus
{
    public const uint Ok = 0;
    public const uint Eof = 1;
    public const uint NoSuchFile = 2;
    public const uint PermissionDenied = 3;
    public const uint Failure = 4;
    public const uint OperationUnsupported = 8;
}

/// <summary>The same status codes, as an enum to switch on.</summary>
public enum SftpStatusCode : uint
{
    NoSuchFile = SftpStatus.NoSuchFile,
    PermissionDenied = SftpStatus.PermissionDenied,
    Failure = SftpStatus.Failure,
    OpUnsupported = SftpStatus.OperationUnsupported,
}

/// <summary>Flags of an <c>SSH_FXP_OPEN</c> request (<c>SSH_FXF_*</c>).</summary>
[Flags]
public enum SftpOpenFlag : uint
{
    Read = 0x01,
    Write = 0x02,
    Create = 0x08,
    Truncate = 0x10,
    Exclusive = 0x20,
}
