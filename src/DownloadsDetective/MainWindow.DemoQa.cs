using System.IO;
using DownloadsDetective.Models;
using DownloadsDetective.Services;

namespace DownloadsDetective;

/// <summary>UI QA on the demo workspace, through this window and the real dialogs under UiAutomationContext.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Each of these kinds must appear at least once in the demo scan. A kind left off this list is
    /// not checked.
    /// </summary>
    private static readonly FindingKind[] DemoKinds =
    [
        FindingKind.ExactDuplicate, FindingKind.ExactDuplicateFolder, FindingKind.NearDuplicateFolder, FindingKind.ContainedFolder,
        FindingKind.VerifiedExtractedArchive, FindingKind.InstallerVersionFamily, FindingKind.OldInstaller, FindingKind.OldFile,
        FindingKind.IncompleteDownload, FindingKind.EmptyFolder
    ];

    public async Task<IReadOnlyList<DemoQaResult>> RunDemoUiQaAsync(DemoWorkspace workspace)
    {
        var results = new List<DemoQaResult>();
        // Settings are captured before any step so the finally block can undo the rule removal and
        // the mode change.
        var saved = _settingsStore.Load();
        try
        {
            await LoadFolderAndScanForDemoAsync(workspace.RootPath);
            var findings = LastRawResultForDemo?.Findings ?? [];
            var missing = DemoKinds.Where(kind => findings.All(x => x.Kind != kind)).ToList();
            results.Add(new DemoQaResult("Scan finds every demo scenario", missing.Count == 0,
                missing.Count == 0 ? $"{findings.Count} findings" : "missing " + string.Join(", ", missing)));

            // First throws if there is no exact duplicate. The catch below reports that as a
            // failed "UI QA ran to the end" check.
            var duplicate = findings.First(x => x.Kind == FindingKind.ExactDuplicate);
            var duplicateDetails = new GroupDetailsWindow(duplicate, workspace.RootPath) { Owner = this };
            duplicateDetails.Show();
            results.Add(new DemoQaResult("Duplicate details list every member", duplicateDetails.MemberCount == duplicate.Members.Count && duplicateDetails.HasHorizontalPathScroll,
                $"{duplicateDetails.MemberCount} members, horizontal path scroll {(duplicateDetails.HasHorizontalPathScroll ? "on" : "off")}"));
            duplicateDetails.Close();

            var near = findings.First(x => x.Kind == FindingKind.NearDuplicateFolder);
            var nearDetails = new GroupDetailsWindow(near, workspace.RootPath) { Owner = this };
            nearDetails.Show();
            results.Add(new DemoQaResult("Near-duplicate folders show a comparison tab", nearDetails.HasComparisonTab && nearDetails.ComparisonCount > 0,
                $"{nearDetails.ComparisonCount} compared items"));
            nearDetails.Close();

            // BeginMove comes before MoveFindingsAsync so the move dialog already sees Enabled and
            // the destination.
            var moved = UiAutomationContext.BeginMove(workspace.MoveDestinationPath);
            await MoveFindingsAsync([duplicate]);
            // A move that does not finish within 30 s throws TimeoutException, which ends the run
            // through the catch.
            var moveResults = await moved.WaitAsync(TimeSpan.FromSeconds(30));
            // Keep-both means the destination file exists, the source is gone and the file name
            // changed.
            var keptBoth = moveResults.FirstOrDefault(x => x.Succeeded && File.Exists(x.DestinationPath));
            results.Add(new DemoQaResult("Move keeps both on a name collision",
                keptBoth is not null && !File.Exists(keptBoth.SourcePath) && Path.GetFileName(keptBoth.DestinationPath) != Path.GetFileName(keptBoth.SourcePath),
                keptBoth is null ? string.Join("; ", moveResults.Select(x => x.Message)) : DemoPresentation.SanitizePath(workspace.RootPath, keptBoth.DestinationPath)));
            results.Add(new DemoQaResult("Move checkboxes follow the selection",
                UiAutomationContext.MoveSingleClickCheckboxPassed && UiAutomationContext.MoveMultiSelectCheckboxPassed,
                $"single click {UiAutomationContext.MoveSingleClickCheckboxPassed}, multi-select {UiAutomationContext.MoveMultiSelectCheckboxPassed}"));

            // The naming check asks once and must not leave a remembered rule behind in the user's settings.
            UpdateSettings(s =>
            {
                s.NamingAssistantMode = NamingAssistantMode.Ask;
                s.NamingAssistantRules.Remove(Path.GetFileName(workspace.NamingCanonicalPath));
            });
            var named = UiAutomationContext.BeginNaming(UiAutomationContext.NamingRequestedFileName);
            // The assistant starts before the collision file is created, so the repeated download
            // appears while it is running.
            StartNamingAssistant(workspace.RootPath);
            new DemoScenarioService().CreateNamingCollision(workspace);
            var naming = await named.WaitAsync(TimeSpan.FromSeconds(30));
            var renamedPath = Path.Combine(workspace.RootPath, UiAutomationContext.NamingRequestedFileName);
            results.Add(new DemoQaResult("Naming Assistant renames the repeated download",
                naming.Succeeded && File.Exists(renamedPath) && !File.Exists(workspace.NamingRepeatedPath), naming.Message));
        }
        catch (Exception ex)
        {
            results.Add(new DemoQaResult("UI QA ran to the end", false, ex.GetType().Name + ": " + ex.Message));
        }
        finally
        {
            // Runs on success and on failure. It turns automation off and restores the saved
            // settings both on disk and in memory. It then disposes the naming assistant in
            // automation mode, or restarts it under the restored settings.
            UiAutomationContext.Disable();
            _settingsStore.Save(saved);
            _settings = saved;
            if (_automationMode) _namingAssistant?.Dispose();
            else RestartNamingAssistant();
        }
        return results;
    }
}
