namespace Priritro.Core.Motion;

/// <summary>
/// Minutage de l'intro. Toutes les valeurs sont en secondes depuis le début.
/// </summary>
public sealed class SplashTimeline
{
    /// <summary>Durée du fondu de sortie.</summary>
    public const double FadeDuration = 0.55;

    /// <summary>Délai entre le début du fondu et la fermeture.</summary>
    public const double CloseDelay = 0.6;

    public const double TrackingFrom = 14;
    public const double TrackingTo = 5;
    public const double NameDuration = 0.7;

    public SplashTimeline(bool quick)
    {
        Quick = quick;
    }

    public bool Quick { get; }

    public double DrawDuration => Quick ? 0.4 : 1.7;

    public double NameStart => Quick ? 0.2 : 1.15;

    public double VersionStart => Quick ? 0.4 : 1.7;

    /// <summary>
    /// With the default fade at 2.7 s, the fade ends at 3.25 s and closing happens at 3.3 s, so the
    /// screen is fully transparent for 0.05 s before it closes.
    /// </summary>
    public double FinishAt => Quick ? 0.9 : 2.7;

    /// <summary>
    /// Instant de la fermeture.
    /// </summary>
    public double CloseAt(double fadeStart)
        => fadeStart + CloseDelay;

    /// <summary>
    /// Image du lettrage à un instant donné.
    /// </summary>
    /// <param name="seconds">Temps écoulé depuis le début.</param>
    public SplashFrame At(double seconds, double? fadeStart = null)
    {
        // A given fadeStart replaces FinishAt, so the fade can begin earlier or later.
        var finish = fadeStart ?? FinishAt;

        var progress = Easing.EaseInOut(Easing.Phase(seconds, 0, DrawDuration));
        var nameIn = Easing.EaseOut(Easing.Phase(seconds, NameStart, NameDuration));
        // Before VersionStart the elapsed time is at or below 0, so Spring returns 0. Damping 0.7
        // is underdamped, so versionIn overshoots 1.
        var versionIn = Easing.Spring(0.5, NameDuration, seconds - VersionStart);
        var fade = Easing.EaseInOut(Easing.Phase(seconds, finish, FadeDuration));

        // Opacity is clamped but VersionScale is not, so the version briefly scales above 1. The
        // glow scale goes from 0.6 to 1.1 as progress goes from 0 to 1. The name offset falls from
        // 8 to 0, and tracking goes from 14 to 5.
        return new SplashFrame(
            Progress: progress,
            GlowScale: CloseDelay + progress * 0.5,
            GlowOpacity: progress,
            NameOpacity: nameIn,
            NameOffset: 8 * (1 - nameIn),
            NameTracking: TrackingFrom + (TrackingTo - TrackingFrom) * nameIn,
            VersionOpacity: Math.Clamp(versionIn, 0, 1),
            VersionScale: 0.8 + 0.2 * versionIn,
            Opacity: 1 - fade);
    }
}

public readonly record struct SplashFrame(
    double Progress,
    double GlowScale,
    double GlowOpacity,
    double NameOpacity,
    double NameOffset,
    double NameTracking,
    double VersionOpacity,
    double VersionScale,
    double Opacity);
