/*
 * Turns a URL or bare host into a lowercase domain and joins it with a lowercased canonical file
 * name to look up and store per-domain naming rules in the settings object's dictionary. Lookups
 * and writes both go through BuildKey, so stored keys always have the same normalized form.
 */
using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

public static class BrowserDomainRuleHelpers
{
    public static string NormalizeDomain(string? urlOrDomain)
    {
        if (string.IsNullOrWhiteSpace(urlOrDomain))
            return "unknown";
        if (Uri.TryCreate(urlOrDomain, UriKind.Absolute, out var uri))
            return NormalizeHost(uri.Host);
        return NormalizeHost(urlOrDomain);
    }

    private static string NormalizeHost(string host)
    {
        host = host.Trim().Trim('.').ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal))
            host = host[4..];
        return string.IsNullOrWhiteSpace(host) ? "unknown" : host;
    }

    public static string BuildKey(string domain, string canonicalName) =>
        NormalizeDomain(domain) + "|" + canonicalName.Trim().ToLowerInvariant();

    public static bool TryGetTarget(AppSettings settings, string domain, string canonicalName, out string target)
    {
        target = "";
        settings.BrowserDomainNamingRules ??= new Dictionary<string, string>();
        var key = BuildKey(domain, canonicalName);
        // A stored target that fails file-name validation counts as no rule, but target still
        // holds it after TryGetValue, so callers must check the return value.
        return settings.BrowserDomainNamingRules.TryGetValue(key, out target!)
               && FileNameRules.IsValidFileName(target, out _);
    }

    public static void Remember(AppSettings settings, string domain, string canonicalName, string target)
    {
        if (!FileNameRules.IsValidFileName(target, out var reason))
            throw new ArgumentException(reason, nameof(target));
        settings.BrowserDomainNamingRules ??= new Dictionary<string, string>();
        settings.BrowserDomainNamingRules[BuildKey(domain, canonicalName)] = target;
    }

    public static int Count(AppSettings settings) => settings.BrowserDomainNamingRules?.Count ?? 0;
}
