using Priritro.Core.Localization;

namespace Priritro.Core.Monitoring;

/// <summary>
/// Ce que l'accueil dit d'une date de connexion.
/// </summary>
public static class HomeFormat
{
    /// <summary>Âge d'une date, dans la phrase simple du support (« il y a 2 h », « hier »).</summary>
    public static string Age(DateTimeOffset date, DateTimeOffset now)
    {
        // A future date gives a negative span and reads as just now.
        var span = now - date;
        if (span < TimeSpan.FromSeconds(60)) return L.T("à l'instant");
        if (span < TimeSpan.FromHours(1)) return L.F("il y a %lld min", (long)span.TotalMinutes);
        if (span < TimeSpan.FromDays(1)) return L.F("il y a %lld h", (long)span.TotalHours);

        // Past a day, local calendar days are counted, so a count of 0 or 1 reads as yesterday.
        var days = (int)(now.ToLocalTime().Date - date.ToLocalTime().Date).TotalDays;
        return days > 1 ? L.F("il y a %lld j", days) : L.T("hier");
    }
}
