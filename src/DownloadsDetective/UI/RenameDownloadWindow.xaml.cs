/*
 * Asks what to do with a download whose browser-given name collides with an existing file: use a
 * typed name, replace the existing file, keep the browser's name, or ignore it. Each button stores
 * its choice and closes the dialog with a true result; only the typed-name path validates input.
 * Choice starts as IgnoreThisTime, which is what the caller reads if the window closes any other
 * way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DownloadsDetective.Models;
using DownloadsDetective.Services;

namespace DownloadsDetective;

public partial class RenameDownloadWindow : System.Windows.Window
{
    public NamingPromptChoice Choice { get; private set; } = NamingPromptChoice.IgnoreThisTime;
    public string RequestedFileName { get; private set; } = "";

    public RenameDownloadWindow(DownloadCollisionCandidate candidate)
    {
        InitializeComponent();
        ExplanationText.Text = $"'{candidate.BrowserName}' was downloaded while '{candidate.CanonicalName}' already exists. What should Downloads Detective do?";
        FileNameTextBox.Text = candidate.CanonicalName;
        // Preselecting the suggested name lets the user replace it just by typing.
        FileNameTextBox.SelectAll();
        FileNameTextBox.Focus();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!UiAutomationContext.Enabled) return;
        // In automation mode the field is overwritten with a preset name, and Use Name is pressed
        // through the dispatcher after loading, so the same validation runs.
        FileNameTextBox.Text = UiAutomationContext.NamingRequestedFileName;
        Dispatcher.BeginInvoke(new Action(() => UseNameButton.RaiseEvent(
            new RoutedEventArgs(Button.ClickEvent))));
    }

    private void UseName_Click(object sender, RoutedEventArgs e)
    {
        string fileName = FileNameTextBox.Text.Trim();
        // An invalid name shows the validator's message and keeps the dialog open for another try.
        if (!FileNameRules.IsValidFileName(fileName, out string validationMessage))
        {
            MessageBox.Show(this, validationMessage, "Invalid filename",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Choice = NamingPromptChoice.UseEnteredName;
        RequestedFileName = fileName;
        DialogResult = true;
    }

    private void Replace_Click(object sender, RoutedEventArgs e)
    {
        Choice = NamingPromptChoice.ReplaceExisting;
        DialogResult = true;
    }

    private void Keep_Click(object sender, RoutedEventArgs e)
    {
        Choice = NamingPromptChoice.KeepBrowserName;
        DialogResult = true;
    }

    private void Ignore_Click(object sender, RoutedEventArgs e)
    {
        Choice = NamingPromptChoice.IgnoreThisTime;
        DialogResult = true;
    }
}
