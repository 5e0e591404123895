/*
 * Shows the hash index file's size and path alongside a toggle for the fast index. Clearing acts
 * on the store at once, while the toggle reaches FastIndexEnabled only through Save.
 */
using System.Windows;
using DownloadsDetective.Models;
using DownloadsDetective.Services;

namespace DownloadsDetective;

public partial class IndexSettingsWindow : Window
{
    private readonly HashIndexStore _indexStore;

    public bool FastIndexEnabled { get; private set; }

    public IndexSettingsWindow(bool enabled, HashIndexStore indexStore)
    {
        InitializeComponent();
        _indexStore = indexStore;
        // Keeps the incoming value, so a caller that does not get a DialogResult of true still
        // reads the original setting.
        FastIndexEnabled = enabled;
        FastIndexCheckBox.IsChecked = enabled;
        RefreshIndexInfo();
    }

    private void RefreshIndexInfo()
    {
        IndexSizeText.Text = $"Index size: {FileSizeFormatter.Format(_indexStore.GetIndexFileSize())}";
        IndexPathText.Text = _indexStore.IndexPath;
    }

    private void ClearIndex_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            this,
            "Clear the local hash/fingerprint index? This does not touch any files in Downloads. The next duplicate scan may take longer while the cache is rebuilt.",
            "Clear local index",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        _indexStore.Clear();
        // Re-reads the size and path so the text reflects the emptied index; the clear stays in
        // effect even if the dialog is later cancelled.
        RefreshIndexInfo();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        FastIndexEnabled = FastIndexCheckBox.IsChecked == true;
        DialogResult = true;
    }
}
