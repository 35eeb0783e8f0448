namespace Priritro.Core.Localization;

/// <summary>The text to show for an error the system reported (file, network, permission).</summary>
public static class SystemMessage
{
    /// <summary>
    /// The system's own message, or the exception's type when it gives none.
    /// </summary>
    public static string For(Exception exception)
        => exception.Message.Trim() is { Length: > 0 } message ? message : exception.GetType().Name;
}
