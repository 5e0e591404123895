/*
 * Edits four hotkeys in a modal dialog. The constructor normalizes the incoming values against
 * fixed defaults and shows them in text boxes. Save copies the edited values back into the public
 * properties only after every entry parses, none is reserved and no two match. A caller reads the
 * properties once DialogResult is true; cancelling or failing validation leaves the values set by
 * the constructor.
 */
using System.Windows;
using DownloadsDetective.Services;

namespace DownloadsDetective;

public partial class HotkeySettingsWindow : Window
{
    /// <summary>
    /// Each property holds a normalized gesture and changes only in the constructor and in a Save
    /// that passes every check.
    /// </summary>
    public string ScanModeHotkey { get; private set; }
    public string DownloadsFolderHotkey { get; private set; }
    public string PreviousTabHotkey { get; private set; }
    public string NextTabHotkey { get; private set; }

    public HotkeySettingsWindow(string scanModeHotkey, string downloadsFolderHotkey, string previousTabHotkey, string nextTabHotkey)
    {
        InitializeComponent();
        ScanModeHotkey = HotkeyHelper.NormalizeOrDefault(scanModeHotkey, "Shift+S");
        DownloadsFolderHotkey = HotkeyHelper.NormalizeOrDefault(downloadsFolderHotkey, "Ctrl+D");
        PreviousTabHotkey = HotkeyHelper.NormalizeOrDefault(previousTabHotkey, "Ctrl+PageUp");
        NextTabHotkey = HotkeyHelper.NormalizeOrDefault(nextTabHotkey, "Ctrl+PageDown");
        ScanModeHotkeyTextBox.Text = ScanModeHotkey;
        DownloadsHotkeyTextBox.Text = DownloadsFolderHotkey;
        PreviousTabHotkeyTextBox.Text = PreviousTabHotkey;
        NextTabHotkeyTextBox.Text = NextTabHotkey;
    }
    /// <summary>
    /// Only resets the text boxes; the properties keep their values until Save validates and
    /// commits them.
    /// </summary>
    private void RestoreDefaults_Click(object sender, RoutedEventArgs e)
    {
        ScanModeHotkeyTextBox.Text = "Shift+S";
        DownloadsHotkeyTextBox.Text = "Ctrl+D";
        PreviousTabHotkeyTextBox.Text = "Ctrl+PageUp";
        NextTabHotkeyTextBox.Text = "Ctrl+PageDown";
    }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var choices = new (string Action, string Value, string Fallback)[] {
            ("Toggle scan mode", ScanModeHotkeyTextBox.Text.Trim(), "Shift+S"),
            ("Go to Downloads", DownloadsHotkeyTextBox.Text.Trim(), "Ctrl+D"),
            ("Previous filter tab", PreviousTabHotkeyTextBox.Text.Trim(), "Ctrl+PageUp"),
            ("Next filter tab", NextTabHotkeyTextBox.Text.Trim(), "Ctrl+PageDown")
        };
        // Checks each entry in order, parse first and then reservation, and stops at the first
        // failure so the user sees a single message; no property has been changed at that point.
        foreach (var choice in choices)
        {
            if (!HotkeyHelper.TryParse(choice.Value, out _)) { ShowInvalid(choice.Action, choice.Value); return; }
            if (HotkeyHelper.IsReserved(choice.Value, out var reservedFor)) { ShowReserved(choice.Value, reservedFor); return; }
        }
        // Compares every unordered pair once, so four entries give six comparisons, and only the
        // first clashing pair is reported.
        for (int i = 0; i < choices.Length; i++)
            for (int j = i + 1; j < choices.Length; j++)
                if (HotkeyHelper.SameGesture(choices[i].Value, choices[j].Value))
                {
                    MessageBox.Show(this, $"{choices[i].Action} and {choices[j].Action} cannot use the same hotkey.", "Hotkey conflict", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
        // Reached only after all checks pass; setting DialogResult to true then closes the dialog
        // with the new values.
        ScanModeHotkey = HotkeyHelper.NormalizeOrDefault(choices[0].Value, choices[0].Fallback);
        DownloadsFolderHotkey = HotkeyHelper.NormalizeOrDefault(choices[1].Value, choices[1].Fallback);
        PreviousTabHotkey = HotkeyHelper.NormalizeOrDefault(choices[2].Value, choices[2].Fallback);
        NextTabHotkey = HotkeyHelper.NormalizeOrDefault(choices[3].Value, choices[3].Fallback);
        DialogResult = true;
    }

    private void ShowInvalid(string action, string value)
    {
        MessageBox.Show(this,
            $"'{value}' is not a valid shortcut for {action}. Try Shift+S, Ctrl+D, Ctrl+PageDown or F6.",
            "Invalid hotkey", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ShowReserved(string value, string reservedFor)
    {
        MessageBox.Show(this,
            $"{value} is already reserved for {reservedFor}. Choose another shortcut.",
            "Hotkey conflict", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
