/*
 * Keeps domain naming rules in a JSON file of key-to-target pairs, keyed the same way as
 * BrowserDomainRuleHelpers.BuildKey. Every read, including Count and each TryGet, loads the file
 * again, and Remember rewrites the whole file through a temporary copy.
 */
using System.Text.Json;
using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

public sealed class BrowserRuleStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public string RulesPath { get; }
    public BrowserRuleStore(string? pathOverride = null) => RulesPath = pathOverride ?? Path.Combine(AppDataPaths.AppFolder, "browser-domain-rules.json");

    public IReadOnlyDictionary<string, string> Load()
    {
        // Any read or parse failure yields an empty set, so an unreadable file behaves like no
        // rules and the next Remember writes a file holding only the new rule.
        try
        {
            if (!File.Exists(RulesPath))
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(RulesPath), JsonOptions)
                ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch { return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
    }

    public bool TryGet(string domain, string canonicalName, out string target)
    {
        var rules = Load();
        return rules.TryGetValue(BrowserDomainRuleHelpers.BuildKey(domain, canonicalName), out target!)
               && FileNameRules.IsValidFileName(target, out _);
    }

    public void Remember(string domain, string canonicalName, string target)
    {
        if (!FileNameRules.IsValidFileName(target, out var reason)) throw new ArgumentException(reason, nameof(target));
        var rules = new Dictionary<string, string>(Load(), StringComparer.OrdinalIgnoreCase)
        {
            [BrowserDomainRuleHelpers.BuildKey(domain, canonicalName)] = target
        };
        Save(rules);
    }

    public int Count => Load().Count;
    public void Clear() { try { if (File.Exists(RulesPath)) File.Delete(RulesPath); } catch { } }

    private void Save(Dictionary<string, string> rules)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RulesPath)!);
        // Writing to a .tmp sibling and then moving it over the rules file means a failed write
        // leaves the previous file intact.
        var temp = RulesPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(rules, JsonOptions));
        File.Move(temp, RulesPath, overwrite: true);
    }
}
