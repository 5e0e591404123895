/*
 * Warns before leaving Downloads and shows the destination. OK records whether to skip the warning
 * for the rest of the session; otherwise the flag stays false.
 */
using System.Windows;

namespace DownloadsDetective;

public partial class LeaveDownloadsWarningWindow : Window
{
    public bool DontAskAgainThisSession { get; private set; }

    public LeaveDownloadsWarningWindow(string destination)
    {
        InitializeComponent();
        DestinationText.Text = "Destination: " + destination;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DontAskAgainThisSession = DontAskAgainCheckBox.IsChecked == true;
        DialogResult = true;
    }
}
