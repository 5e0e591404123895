/*
 * Edits Naming Assistant settings in a modal dialog that is seeded from the constructor arguments
 * and read back through properties after Save closes it with a true result. Browse fills the
 * folder box. Clear Rules only sets a request flag for the caller to act on; nothing is deleted
 * here. Save refuses to enable the assistant without an existing folder, then reads the check box,
 * mode and folder.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DownloadsDetective.Models;
using Microsoft.Win32;

namespace DownloadsDetective;

public partial class NamingAssistantSettingsWindow : System.Windows.Window
{
    public bool AssistantEnabled { get; private set; }
    public NamingAssistantMode AssistantMode { get; private set; }
    public string FolderPath { get; private set; }
    public bool ClearRememberedRulesRequested { get; private set; }

    public NamingAssistantSettingsWindow(bool enabled, NamingAssistantMode mode, string folderPath, int rememberedRuleCount = 0)
    {
        InitializeComponent();
        OpenDemoButton.Visibility = Visibility.Collapsed;
        AssistantEnabled = enabled;
        AssistantMode = mode;
        FolderPath = folderPath;
        EnabledCheckBox.IsChecked = enabled;
        // ReplaceExisting maps to the second combo entry; any other mode shows the first.
        ModeComboBox.SelectedIndex = mode == NamingAssistantMode.ReplaceExisting ? 1 : 0;
        FolderTextBox.Text = folderPath;
        // The N0 format adds group separators, so 1234 shows as "1,234 filename rule(s)
        // remembered." under an English culture.
        RememberedRulesText.Text = rememberedRuleCount == 0
            ? "No filenames remembered yet."
            : $"{rememberedRuleCount:N0} filename rule(s) remembered.";
        // With no remembered rules there is nothing to clear, so the button starts disabled.
        ClearRulesButton.IsEnabled = rememberedRuleCount > 0;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose the folder for Download Naming Assistant",
            Multiselect = false
        };

        if (Directory.Exists(FolderTextBox.Text))
        {
            dialog.InitialDirectory = FolderTextBox.Text;
        }

        if (dialog.ShowDialog(this) == true)
        {
            FolderTextBox.Text = dialog.FolderName;
        }
    }

    private void OpenDemo_Click(object sender, RoutedEventArgs e)
    {
        // The demo window is built from the owning MainWindow, so the click does nothing when the
        // owner is anything else.
        if (Owner is MainWindow main)
        {
            var demo = new DemoStudioWindow(main)
            {
                Owner = this
            };
            demo.Show();
        }
    }

    private void ClearRules_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
            this,
            "Forget all remembered desktop and browser filename choices? The assistant/browser companion will ask again the next time each filename/site rule appears.",
            "Clear remembered filenames?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Only the flag is set. The button is disabled so the request cannot be repeated, and the
        // text tells the user that clearing waits for Save.
        ClearRememberedRulesRequested = true;
        RememberedRulesText.Text = "Remembered filename rules will be cleared when you Save & start.";
        ClearRulesButton.IsEnabled = false;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string folderPath = FolderTextBox.Text.Trim();
        // A missing folder blocks saving only while the assistant is enabled; a disabled assistant
        // can be saved with any folder text, even empty.
        if (EnabledCheckBox.IsChecked == true && !Directory.Exists(folderPath))
        {
            MessageBox.Show(
                this,
                "Choose an existing folder before enabling the Naming Assistant.",
                "Folder not found",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        AssistantEnabled = EnabledCheckBox.IsChecked == true;
        // Any tag other than "ReplaceExisting", or no selection at all, gives AskEveryTime.
        AssistantMode = (ModeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "ReplaceExisting"
            ? NamingAssistantMode.ReplaceExisting
            : NamingAssistantMode.AskEveryTime;
        FolderPath = folderPath;
        DialogResult = true;
    }
}
