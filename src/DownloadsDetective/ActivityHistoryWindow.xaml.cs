using System.Windows;
using DownloadsDetective.Services;

namespace DownloadsDetective;

public partial class ActivityHistoryWindow : Window
{
    private readonly ActivityHistoryStore _store;
    private readonly string? _presentationRoot;

    public ActivityHistoryWindow(ActivityHistoryStore store, string? presentationRoot = null)
    {
        InitializeComponent();
        _store = store;
        _presentationRoot = presentationRoot;
        Reload();
    }

    /// <summary>
    /// With a presentation root, every shown value goes through DemoPresentation.SanitizePath.
    /// Without one, null shows as empty text.
    /// </summary>
    private string Present(string? value) => _presentationRoot is null ? value ?? "" : DemoPresentation.SanitizePath(_presentationRoot, value);

    private void Reload() => HistoryGrid.ItemsSource = _store.Load(500)
        .Select(r => new Row(r.TimestampDisplay, r.Action, r.Status, Present(r.SourcePath), Present(r.DestinationPath), Present(r.Details)))
        .ToList();

    /// <summary>
    /// Builds the UndoService on this window's store, so the undo is logged to the history shown
    /// here and Reload picks up that new record.
    /// </summary>
    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        var undo = new UndoService(_store);
        var candidate = undo.FindLatestUndoable();
        if (candidate is null)
        {
            MessageBox.Show(this, "There is no move or rename that can be undone: the item has moved on, or something now stands at its original path.", "Undo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Any answer other than Yes leaves the file system untouched.
        if (MessageBox.Show(this, "Undo this change?\n\n" + Present(candidate.Display), "Undo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var result = undo.Undo(candidate);
        MessageBox.Show(this, result.Message, "Undo", MessageBoxButton.OK, result.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
        Reload();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private sealed record Row(string Time, string Action, string Status, string Source, string Destination, string Details);
}
