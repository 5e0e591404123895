/*
 * Drives DownloadNamingAssistant against a temp folder that already holds "Monthly Report.pdf"
 * containing "old". Settings go through a default SettingsStore whose file is deleted in Dispose.
 * Candidates come either from the folder watcher after a partial download is renamed, or directly
 * from TryCreateCollisionCandidate. DecideAsync takes a prompt callback and applies the chosen
 * rename or replace through SafeFileActionService, whose DemoRecycleBin collects displaced files
 * in .SimulatedRecycleBin. Tests check the file contents afterwards and the NamingAssistantRules
 * saved in settings.
 */
using DownloadsDetective.Models;
using DownloadsDetective.Services;

namespace DownloadsDetective.Tests;

/// <summary>
/// Tests in one xUnit collection do not run in parallel, which matters because every test here
/// writes the same settings file.
/// </summary>
[Collection("AppFolder")]
public sealed class NamingAssistantTests : IDisposable
{
    private readonly string _root = TestEnvironment.NewFolder("naming");
    private readonly SettingsStore _settings = new();
    private readonly DownloadNamingAssistant _assistant;

    public NamingAssistantTests()
    {
        // Points the assistant at this test's folder. Later Save calls in a test replace the whole
        // settings object.
        _settings.Save(new AppSettings { NamingAssistantEnabled = true, NamingAssistantFolderPath = _root });
        var actions = new SafeFileActionService(new DemoRecycleBin(_root), new ActivityHistoryStore(Path.Combine(_root, ".demo-activity-history.jsonl")));
        _assistant = new DownloadNamingAssistant(actions, _settings);
        File.WriteAllText(Path.Combine(_root, "Monthly Report.pdf"), "old");
    }

    public void Dispose()
    {
        _assistant.Dispose();
        File.Delete(_settings.SettingsPath);
    }

    private string Download(string name, string text)
    {
        var path = Path.Combine(_root, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Throws when called, so any test passing it fails if the assistant tries to ask.
    /// </summary>
    private static (NamingPromptChoice, string) NoPrompt(DownloadCollisionCandidate _) => throw new InvalidOperationException("prompted");

    private DownloadCollisionCandidate Candidate(string path)
    {
        Assert.True(DownloadNamingAssistant.TryCreateCollisionCandidate(path, _root, out var candidate));
        return candidate!;
    }

    [Fact]
    public async Task WatchAskOnceThenApplyTheRememberedName()
    {
        // The watcher reports the clash once the .crdownload file is renamed to its final name.
        // TrySetResult ignores any second notification.
        var arrived = new TaskCompletionSource<DownloadCollisionCandidate>();
        _assistant.CollisionDetected += (_, c) => arrived.TrySetResult(c);
        _assistant.Start(_root);
        Download("Monthly Report (1).pdf.crdownload", "new");
        File.Move(Path.Combine(_root, "Monthly Report (1).pdf.crdownload"), Path.Combine(_root, "Monthly Report (1).pdf"));

        var candidate = await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("Monthly Report (1).pdf", "Monthly Report.pdf"), (candidate.BrowserName, candidate.CanonicalName));
        // UseEnteredName renames the download to the entered name and remembers it, keyed by the
        // canonical name.
        var first = await _assistant.DecideAsync(candidate, c => (NamingPromptChoice.UseEnteredName, "Report Final.pdf"));
        Assert.True(first!.Succeeded);
        Assert.Equal("new", File.ReadAllText(Path.Combine(_root, "Report Final.pdf")));
        Assert.Equal("Report Final.pdf", _settings.Load().NamingAssistantRules["Monthly Report.pdf"]);

        // The "(2)" download reuses the remembered name without prompting. It replaces "Report
        // Final.pdf", recycles the previous content "new", and leaves Monthly Report.pdf alone.
        var second = await _assistant.DecideAsync(Candidate(Download("Monthly Report (2).pdf", "newer")), NoPrompt);
        Assert.True(second!.Succeeded);
        Assert.Equal("newer", File.ReadAllText(Path.Combine(_root, "Report Final.pdf")));
        Assert.Equal("new", File.ReadAllText(Directory.GetFiles(Path.Combine(_root, ".SimulatedRecycleBin")).Single()));
        Assert.Equal("old", File.ReadAllText(Path.Combine(_root, "Monthly Report.pdf")));
    }

    [Fact]
    public void CandidatesNeedAFinishedTopLevelRepeatOfAnExistingFile()
    {
        // Rejected in turn: no existing Budget.xlsx, a file in a subfolder, an unfinished
        // .crdownload, and a name with no copy suffix.
        Assert.False(DownloadNamingAssistant.TryCreateCollisionCandidate(Download("Budget (1).xlsx", "x"), _root, out _));
        Directory.CreateDirectory(Path.Combine(_root, "sub"));
        File.WriteAllText(Path.Combine(_root, "sub", "Monthly Report.pdf"), "old");
        Assert.False(DownloadNamingAssistant.TryCreateCollisionCandidate(Download("sub/Monthly Report (1).pdf", "x"), _root, out _));
        Assert.False(DownloadNamingAssistant.TryCreateCollisionCandidate(Download("Monthly Report (1).pdf.crdownload", "x"), _root, out _));
        Assert.False(DownloadNamingAssistant.TryCreateCollisionCandidate(Download("Monthly Report.pdf", "x"), _root, out _));
    }

    [Fact]
    public async Task ReplaceExistingModeRecyclesTheOldFileWithoutAsking()
    {
        _settings.Save(new AppSettings { NamingAssistantMode = NamingAssistantMode.ReplaceExisting });

        // The download takes the canonical name, the old file is recycled, and no rule is saved.
        var result = await _assistant.DecideAsync(Candidate(Download("Monthly Report (1).pdf", "new")), NoPrompt);

        Assert.True(result!.Succeeded);
        Assert.Equal("new", File.ReadAllText(Path.Combine(_root, "Monthly Report.pdf")));
        Assert.False(File.Exists(Path.Combine(_root, "Monthly Report (1).pdf")));
        Assert.Equal("old", File.ReadAllText(Directory.GetFiles(Path.Combine(_root, ".SimulatedRecycleBin")).Single()));
        Assert.Empty(_settings.Load().NamingAssistantRules);
    }

    [Theory]
    [InlineData(NamingPromptChoice.KeepBrowserName)]
    [InlineData(NamingPromptChoice.IgnoreThisTime)]
    public async Task KeepAndIgnoreLeaveEverythingAsItWas(NamingPromptChoice choice)
    {
        // Both choices return null, leave the files as they were and save no rule; the entered
        // "Other.pdf" is ignored.
        var result = await _assistant.DecideAsync(Candidate(Download("Monthly Report (1).pdf", "new")), _ => (choice, "Other.pdf"));

        Assert.Null(result);
        Assert.Equal(["Monthly Report (1).pdf", "Monthly Report.pdf"], Directory.GetFiles(_root).Select(Path.GetFileName).Order());
        Assert.Empty(_settings.Load().NamingAssistantRules);
    }
}
