/*
 * Shows the verified copies in one duplicate finding and lets the user pick the copy to keep. The
 * choice is returned through KeepPath, FullReverify and DialogResult.
 */
using System.Windows;
using DownloadsDetective.Models;

namespace DownloadsDetective;

/// <summary>Confirms one verified group.</summary>
public partial class DuplicateCleanupWindow : Window
{
    public string? KeepPath { get; private set; }
    public bool FullReverify => FullReverifyCheckBox.IsChecked == true;

    public DuplicateCleanupWindow(DownloadFinding finding)
    {
        InitializeComponent();
        // A null RelatedPaths becomes an empty list, so the heading reads 0 copies and nothing is
        // preselected.
        var paths = finding.RelatedPaths ?? Array.Empty<string>();
        HeadingText.Text = $"{finding.Name}: {paths.Count:N0} verified copies";
        KeepComboBox.ItemsSource = paths;
        MembersList.ItemsSource = paths;
        if (paths.Count > 0) KeepComboBox.SelectedIndex = 0;
    }

    private void Recycle_Click(object sender, RoutedEventArgs e)
    {
        KeepPath = KeepComboBox.SelectedItem as string;
        // If nothing is chosen, DialogResult stays unset and the window stays open.
        if (string.IsNullOrWhiteSpace(KeepPath))
        {
            MessageBox.Show(this, "Choose the copy you want to keep.", "Keep a copy", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }
}
