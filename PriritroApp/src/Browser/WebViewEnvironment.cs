/*
 * Lazily creates one WebView2 environment rooted in the app's WebView folder, with French or US
 * English as the browser language and OS single sign-on turned off. Every caller shares the same
 * cached task.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;
using Priritro.Core;

namespace Priritro.App.Browser;

internal static class WebViewEnvironment
{
    private static Task<CoreWebView2Environment>? _environment;

    public static string Folder => AppPaths.WebViewDirectory;

    public static Task<CoreWebView2Environment> GetAsync()
    {
        // A failed or canceled creation is forgotten, so the next call retries instead of
        // replaying the error.
        if (_environment is { IsFaulted: true } or { IsCanceled: true })
            _environment = null;
        return _environment ??= CreateAsync();
    }

    private static async Task<CoreWebView2Environment> CreateAsync()
    {
        Directory.CreateDirectory(Folder);
        var options = new CoreWebView2EnvironmentOptions
        {
            AllowSingleSignOnUsingOSPrimaryAccount = false,
            Language = Priritro.Core.Localization.L.IsFrench ? "fr-FR" : "en-US"
        };
        return await CoreWebView2Environment.CreateAsync(null, Folder, options);
    }
}
