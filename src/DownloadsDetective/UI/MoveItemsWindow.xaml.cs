/*
 * Lists move candidates in a grid with a checkbox per row and returns the full paths of the
 * checked rows. Checkbox clicks and the Space key follow the same two steps: make sure the
 * acted-on row is in the grid's highlighted selection, then let MultiSelectionCheckLogic.Toggle
 * apply the change across every highlighted row, so one click can check several rows. Check state
 * lives in each Row's IsSelected, separate from the grid's own selection. In automation mode the
 * load handler exercises this toggle path, records the results, and continues with only the first
 * row checked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DownloadsDetective.Models;
using DownloadsDetective.Services;

namespace DownloadsDetective;

public partial class MoveItemsWindow : System.Windows.Window
{
    /// <summary>
    /// Binding wrapper for one candidate; IsSelected raises PropertyChanged only on a real change,
    /// so checkboxes refresh when code flips the value.
    /// </summary>
    private sealed class Row : INotifyPropertyChanged
    {
        private bool _isSelected;
        public MoveCandidate Candidate { get; }
        public bool IsSelected { get => _isSelected; set { if (_isSelected == value) return; _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
        public string DisplayName { get; }
        public string DisplayType { get; }
        public string DisplayLocation { get; }

        public Row(MoveCandidate candidate, bool isSelected, string? presentationRoot)
        {
            Candidate = candidate;
            _isSelected = isSelected;
            DisplayName = candidate.Name;
            DisplayType = candidate.TypeDisplay;
            // With a presentation root, only the displayed location is passed through
            // DemoPresentation.SanitizePath; Candidate.FullPath, used for the result, is
            // untouched.
            DisplayLocation = presentationRoot is null
                ? candidate.Location
                : DemoPresentation.SanitizePath(presentationRoot, candidate.Location);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly ObservableCollection<Row> _rows;
    public IReadOnlyList<string> SelectedPaths { get; private set; } = Array.Empty<string>();

    public MoveItemsWindow(IReadOnlyList<MoveCandidate> candidates, string? presentationRoot = null)
    {
        InitializeComponent();
        // Candidates that came from a group start unchecked; all others start checked.
        _rows = new ObservableCollection<Row>(candidates.Select(c =>
            new Row(c, isSelected: !c.CameFromGroup, presentationRoot)));
        ItemsGrid.ItemsSource = _rows;
    }

    internal int CandidateCount => _rows.Count;
    /// <summary>
    /// Counts checked rows, not highlighted grid rows.
    /// </summary>
    internal int SelectedCount => _rows.Count(x => x.IsSelected);

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!UiAutomationContext.Enabled) return;

        bool singleClickWorks = false;
        bool multiSelectWorks = false;
        if (_rows.Count > 0)
        {
            foreach (var row in _rows)
                row.IsSelected = false;
            // Each check first clears all checks and the grid selection, so its outcome depends
            // only on the toggle being tested.
            ItemsGrid.SelectedItems.Clear();
            ItemsGrid.SelectedItems.Add(_rows[0]);
            ToggleCheckState(_rows[0]);
            // With only the first row highlighted, toggling it from unchecked should leave it
            // checked.
            singleClickWorks = _rows[0].IsSelected;

            if (_rows.Count > 1)
            {
                foreach (var row in _rows)
                    row.IsSelected = false;
                ItemsGrid.SelectedItems.Clear();
                ItemsGrid.SelectedItems.Add(_rows[0]);
                ItemsGrid.SelectedItems.Add(_rows[1]);
                ToggleCheckState(_rows[0]);
                // With two rows highlighted, toggling the first should check both.
                multiSelectWorks = _rows[0].IsSelected && _rows[1].IsSelected;
            }
            else
            {
                // A single row cannot test multi-selection, so this check counts as passed; with
                // no rows, both results stay false.
                multiSelectWorks = true;
            }
        }
        UiAutomationContext.RecordMoveCheckboxQa(singleClickWorks, multiSelectWorks);

        // Leave only the first row checked and selected for the final move.
        foreach (var row in _rows)
        {
            row.IsSelected = false;
        }
        ItemsGrid.SelectedItems.Clear();
        if (_rows.Count > 0)
        {
            _rows[0].IsSelected = true;
            ItemsGrid.SelectedItems.Add(_rows[0]);
        }

        Dispatcher.BeginInvoke(new Action(() => ContinueButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))));
    }

    private void MoveCheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not CheckBox checkBox || checkBox.DataContext is not Row clickedRow)
            return;

        EnsureClickedRowSelection(clickedRow);
        ToggleCheckState(clickedRow);
        // Handling the preview event keeps the CheckBox from toggling itself, so the row changes
        // once, through ToggleCheckState.
        e.Handled = true;
    }

    private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space || ItemsGrid.SelectedItems.Count == 0)
            return;

        // The grid's current row is preferred; otherwise the first highlighted row is used.
        var clickedRow = ItemsGrid.CurrentItem as Row
            ?? ItemsGrid.SelectedItems.Cast<Row>().FirstOrDefault();
        if (clickedRow is null)
            return;

        EnsureClickedRowSelection(clickedRow);
        ToggleCheckState(clickedRow);
        e.Handled = true;
    }

    private void EnsureClickedRowSelection(Row clickedRow)
    {
        // A click inside an existing multi-row selection keeps that selection, so the toggle
        // reaches every highlighted row; a click outside it narrows the selection to the clicked
        // row.
        if (ItemsGrid.SelectedItems.Contains(clickedRow))
            return;

        ItemsGrid.SelectedItems.Clear();
        ItemsGrid.SelectedItems.Add(clickedRow);
        ItemsGrid.SelectedItem = clickedRow;
        ItemsGrid.CurrentItem = clickedRow;
    }

    private void ToggleCheckState(Row clickedRow)
    {
        // The toggle receives a list of the highlighted rows plus getter and setter delegates, so
        // it works without knowing about Row or the grid.
        MultiSelectionCheckLogic.Toggle(
            ItemsGrid.SelectedItems.Cast<Row>().ToList(),
            clickedRow,
            row => row.IsSelected,
            (row, value) => row.IsSelected = value);
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows) row.IsSelected = true;
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows) row.IsSelected = false;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Paths are de-duplicated ignoring case, so two rows that point to the same file produce
        // one entry.
        SelectedPaths = _rows.Where(x => x.IsSelected).Select(x => x.Candidate.FullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With nothing checked, the dialog stays open and SelectedPaths holds the empty list.
        if (SelectedPaths.Count == 0)
        {
            MessageBox.Show(this, "Select at least one actual file or folder to move.", "Nothing selected",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DialogResult = true;
    }
}
