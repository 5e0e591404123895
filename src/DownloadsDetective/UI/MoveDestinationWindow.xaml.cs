/*
 * Collects a move destination folder and a collision choice in a modal dialog, and returns them
 * through properties once the dialog closes with a true result. Browse and the text box share one
 * field. Move checks that the folder exists, maps the combo box tag to a policy and sets
 * DialogResult, which closes the window. In UI automation mode, loading fills in the destination
 * and presses Move itself.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DownloadsDetective.Models;
using DownloadsDetective.Services;
using Microsoft.Win32;

namespace DownloadsDetective;

public partial class MoveDestinationWindow : System.Windows.Window
{
    /// <summary>
    /// All three are set only in Move_Click, so callers should read them only after ShowDialog
    /// returns true; until then AskOnCollision is true and CollisionPolicy holds its default value.
    /// </summary>
    public MoveCollisionPolicy CollisionPolicy { get; private set; } public string DestinationFolder { get; private set; } = ""; public bool AskOnCollision { get; private set; } = true;

    public MoveDestinationWindow(string initialFolder = "")
    {
        InitializeComponent();
        DestinationTextBox.Text = initialFolder;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Move selected Downloads items to",
            Multiselect = false
        };
        // Only an existing folder seeds the dialog's start location; typed or stale text is
        // ignored.
        if (Directory.Exists(DestinationTextBox.Text))
        {
            dialog.InitialDirectory = DestinationTextBox.Text;
        }
        if (dialog.ShowDialog(this) == true)
        {
            DestinationTextBox.Text = dialog.FolderName;
        }
    }

    private void Move_Click(object sender, RoutedEventArgs e)
    {
        string destination = DestinationTextBox.Text.Trim();
        if (!Directory.Exists(destination))
        {
            MessageBox.Show(this, "Choose an existing destination folder.", "Destination not found", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // With no selected item or no tag, the choice falls back to "Ask".
        string choice = (CollisionComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Ask";
        AskOnCollision = string.Equals(choice, "Ask", StringComparison.Ordinal);
        // "Ask" has no case of its own, so it yields KeepBoth alongside AskOnCollision true; for
        // example, tag "Skip" gives Skip with AskOnCollision false.
        CollisionPolicy = choice switch
        {
            "ReplaceExisting" => MoveCollisionPolicy.ReplaceExisting,
            "Skip" => MoveCollisionPolicy.Skip,
            _ => MoveCollisionPolicy.KeepBoth
        };
        DestinationFolder = destination;
        DialogResult = true;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!UiAutomationContext.Enabled || string.IsNullOrWhiteSpace(UiAutomationContext.MoveDestination))
        {
            return;
        }

        DestinationTextBox.Text = UiAutomationContext.MoveDestination;
        // Index 1 is the second combo box entry; which policy that is depends on the item order in
        // the XAML.
        CollisionComboBox.SelectedIndex = 1;
        // Queued on the dispatcher so the click runs after loading completes and goes through the
        // same validation as a user click.
        Dispatcher.BeginInvoke(new Action(() => MoveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))));
    }
}
