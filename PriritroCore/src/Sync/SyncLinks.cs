/*
 * Returns the French help page address when french is true, otherwise the English one.
 */
namespace Priritro.Core.Sync;

public static class SyncLinks
{
    public const string LearnMoreFrench = "https://product.example/blog/synchroniser-sessions-ssh";
    public const string LearnMoreEnglish = "https://product.example/en/blog/sync-ssh-sessions";

    public static string LearnMore(bool french) => french ? LearnMoreFrench : LearnMoreEnglish;
}
