using Priritro.Core.Updates;

namespace Priritro.App.UI;

/// <summary>Pages of the product's website, on the host of the update service.</summary>
public static class Update
{
    /// <summary>The address of a website page (e.g. "licence-windows").</summary>
    public static Task<Uri> WebsiteAsync(string page)
        => Task.FromResult(new Uri(UpdateConfig.ApiBaseUrl ?? throw new InvalidOperationException("Aucun site configuré."), page));
}
