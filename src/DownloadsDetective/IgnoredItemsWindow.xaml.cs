/*
 * Lists the entries of an ignore store in a grid and lets the user remove some or all of them. The
 * store is changed directly, and Changed tells the caller afterwards whether anything was removed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DownloadsDetective.Models;
using DownloadsDetective.Services;

namespace DownloadsDetective;

public partial class IgnoredItemsWindow : Window
{
    private readonly FindingIgnoreStore _store;

    public bool Changed { get; private set; }

    public IgnoredItemsWindow(FindingIgnoreStore store)
    {
        InitializeComponent();
        _store = store;
        Refresh();
    }

    private void Refresh() => IgnoredGrid.ItemsSource = _store.Entries;

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        // Copies the selection first so the loop does not enumerate SelectedItems while the store
        // changes.
        var selected = IgnoredGrid.SelectedItems.Cast<IgnoreEntry>().ToList();
        foreach (var entry in selected) _store.Remove(entry.Key);
        if (selected.Count > 0) Changed = true;
        Refresh();
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        // With nothing stored there is no prompt and Changed keeps its current value.
        if (_store.Entries.Count == 0) return;
        var result = MessageBox.Show(this, "Stop ignoring all saved findings?", "Clear ignored findings", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        _store.Clear();
        Changed = true;
        Refresh();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
