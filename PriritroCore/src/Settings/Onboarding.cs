namespace Priritro.Core.Settings;

/// <summary>
/// The first-launch welcome (SPEC_V1.md section 10): it shows only once, on a genuinely
/// first launch — not while a first-launch restoration is actually bringing sessions
/// back. The pure decision lives here for tests ; the dismissal itself is persisted
/// through the ordinary settings save.
/// </summary>
public static class Onboarding
{
    /// <summary>
    /// Any existing session suppresses the welcome without marking it done. It can therefore still
    /// appear on a later launch with no sessions.
    /// </summary>
    public static bool ShouldShow(AppSettings settings, bool hasSessions)
        => !settings.OnboardingDone && !hasSessions;

    /// <summary>Marks the welcome as done on the given settings and returns them.</summary>
    public static AppSettings MarkDone(AppSettings settings)
    {
        // Mutates the given instance; the caller must save settings for the dismissal to persist.
        settings.OnboardingDone = true;
        return settings;
    }
}
