/*
 * Shows one finding's explanation, its related paths with a role for each, and any comparison
 * items. When presentationRoot is given, the reason and the paths pass through
 * DemoPresentation.SanitizePath before display. Copy and Show in Explorer then act on the
 * displayed path string. The internal properties report the row count, comparison count, tab
 * visibility and horizontal scroll setting.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DownloadsDetective.Models;
using DownloadsDetective.Services;

namespace DownloadsDetective;

public partial class GroupDetailsWindow : Window
{
    public GroupDetailsWindow(DownloadFinding finding, string? presentationRoot = null)
    {
        InitializeComponent();
        HeadingText.Text = finding.FindingDisplay + ": " + finding.Name;
        ExplanationText.Text = presentationRoot == null ? finding.Reason : DemoPresentation.SanitizePath(presentationRoot, finding.Reason);
        // With no RelatedPaths, FullPath becomes the only row at index 0, for example giving the
        // role "Reference" for an exact duplicate.
        var paths = finding.RelatedPaths ?? new[] { finding.FullPath };
        // Roles depend only on position: index 0 gets the first role and every later index the
        // second. For example, a ContainedFolder pair shows "Contained folder" then "Larger
        // folder".
        PathsGrid.ItemsSource = paths.Select((path, index) => new PathRow(
            RoleFor(finding, index),
            presentationRoot == null ? path : DemoPresentation.SanitizePath(presentationRoot, path)))
            .ToList();
        if (PathsGrid.Items.Count > 0) PathsGrid.SelectedIndex = 0;
        ComparisonGrid.ItemsSource = finding.ComparisonItems ?? Array.Empty<FindingComparisonItem>();
        // The tab is hidden when ComparisonItems is null or empty.
        ComparisonTab.Visibility = finding.ComparisonItems is { Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;
    }

    internal int MemberCount => PathsGrid.Items.Count;
    internal int ComparisonCount => ComparisonGrid.Items.Count;
    internal bool HasComparisonTab => ComparisonTab.Visibility == Visibility.Visible;
    internal bool HasHorizontalPathScroll => ScrollViewer.GetHorizontalScrollBarVisibility(PathsGrid)
        == ScrollBarVisibility.Visible;

    private static string RoleFor(DownloadFinding finding, int index)
    {
        switch (finding.Kind)
        {
            case FindingKind.ExactDuplicateFile:
            case FindingKind.ExactDuplicateFolder:
                // Example: an exact duplicate folder group of three rows reads "Reference",
                // "Duplicate folder", "Duplicate folder".
                return index == 0 ? "Reference" : (finding.Kind == FindingKind.ExactDuplicateFolder ? "Duplicate folder" : "Duplicate");
            case FindingKind.ArchiveContentsMatch:
            case FindingKind.ArchiveMemberExactMatch:
                return index == 0 ? "Archive" : "Extracted folder";
            case FindingKind.ContainedFolder:
                return index == 0 ? "Contained folder" : "Larger folder";
            case FindingKind.NearDuplicateFolder:
                return index == 0 ? "Folder A" : "Folder B";
            case FindingKind.InstallerVersionFamily:
                return index == 0 ? "Newest candidate" : "Older candidate";
            default:
                return "Member";
        }
    }

    private PathRow? Selected => PathsGrid.SelectedItem as PathRow;

    private void CopyPath_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } row) Clipboard.SetText(row.Path);
    }

    private void ShowInExplorer_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row) return;
        try
        {
            // A folder opens directly, while a file uses /select so Explorer highlights it in its
            // parent. A path that is neither does nothing.
            if (Directory.Exists(row.Path))
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + row.Path + "\"") { UseShellExecute = true });
            else if (File.Exists(row.Path))
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + row.Path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open File Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// One grid row pairs the positional role label with the path as displayed.
    /// </summary>
    private sealed record PathRow(string Role, string Path);
}
