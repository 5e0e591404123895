/*
 * Settings dialog for the browser companion, background mode and start-with-Windows, with
 * per-browser native host and extension status read from BrowserCompanionInstaller. Status is
 * refreshed when the dialog opens, after setup or repair, and on Refresh. Save copies the
 * checkboxes into the caller's settings object, saves it, and registers the native host if the
 * companion is enabled. DialogResult is set to true only when that all succeeds, and the three
 * public properties give the caller the chosen values.
 */
using System;
using System.Windows;
using DownloadsDetective.Models;
using DownloadsDetective.Services;

namespace DownloadsDetective
{
    public partial class BrowserCompanionWindow : Window
    {
        /// <summary>
        /// This is the caller's own settings instance, and Save changes it in place.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly BrowserCompanionInstaller _installer = new BrowserCompanionInstaller();

        /// <summary>
        /// These three values are set only in Save_Click and stay false until then.
        /// </summary>
        public bool BrowserEnabled { get; private set; }

        public bool BackgroundEnabled { get; private set; }

        public bool StartWithWindows { get; private set; }

        public BrowserCompanionWindow(AppSettings settings)
        {
            InitializeComponent();
            _settings = settings;
            BrowserEnabledCheckBox.IsChecked = settings.BrowserCompanionEnabled;
            BackgroundCheckBox.IsChecked = settings.BackgroundModeEnabled;
            StartupCheckBox.IsChecked = settings.StartWithWindows;
            // The rule count is read once, when the dialog is built.
            RulesText.Text = $"Remembered website-aware filename rules: {new BrowserRuleStore().Count:N0}. Each website keeps its own rules.";
            ApprovalHeadlineText.Text = BrowserSetupGuidance.ApprovalHeadline;
            ApprovalExplanationText.Text = BrowserSetupGuidance.ApprovalExplanation;
            ChromeApprovalStepsText.Text = BrowserSetupGuidance.GetApprovalSteps(BrowserKind.Chrome);
            EdgeApprovalStepsText.Text = BrowserSetupGuidance.GetApprovalSteps(BrowserKind.Edge);
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            // Registration is checked for each browser, but one host health result is shared by
            // both.
            var (chromeRegistered, edgeRegistered) = _installer.GetRegistrationStatus();
            var (chromeConnection, edgeConnection) = _installer.GetConnectionStatus();
            var health = _installer.GetStableHostHealth();
            ChromeExtensionStatusText.Text = "Extension: " + DescribeConnection(chromeConnection);
            EdgeExtensionStatusText.Text = "Extension: " + DescribeConnection(edgeConnection);
            ChromeHostStatusText.Text = "Native host: " + DescribeHost(chromeRegistered, health);
            EdgeHostStatusText.Text = "Native host: " + DescribeHost(edgeRegistered, health);
        }

        private static string DescribeHost(bool registered, BrowserHostHealth health)
        {
            // An unregistered host is reported as such, whatever its health says.
            if (!registered)
            {
                return "Not registered";
            }

            return health.Healthy ? "Registered • Ready ✓" : "Registered • " + health.Description;
        }

        private static string DescribeConnection(BrowserConnectionInfo connection)
        {
            var text = connection.Describe();
            // The update hint appears only when the extension is detected and reports a non-blank
            // version that differs from the app version, ignoring case.
            if (connection.Detected
                && !string.IsNullOrWhiteSpace(connection.ExtensionVersion)
                && !string.Equals(connection.ExtensionVersion, AppVersion.Display, StringComparison.OrdinalIgnoreCase))
            {
                text += " • bundled version is v" + AppVersion.Display + "; reload/restart the browser extension to update";
            }
            return text;
        }

        private void SetupChrome_Click(object sender, RoutedEventArgs e)
        {
            SetupBrowser(BrowserKind.Chrome);
        }

        private void SetupEdge_Click(object sender, RoutedEventArgs e)
        {
            SetupBrowser(BrowserKind.Edge);
        }

        private void SetupBrowser(BrowserKind browser)
        {
            try
            {
                var setupInfo = _installer.PrepareBrowserSetup(browser);
                // Status is refreshed before the blocking message box, so the window shows the new
                // state behind it.
                RefreshStatus();
                var browserName = browser == BrowserKind.Chrome ? "Chrome" : "Microsoft Edge";
                MessageBox.Show(this, BrowserSetupGuidance.GetSetupDialogText(browser, setupInfo), "Set up " + browserName, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Browser Companion setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshStatus();
        }

        private void Register_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _installer.Register();
                RefreshStatus();
                MessageBox.Show(this, "Native host registration repaired for Chrome and Edge.", "Browser Companion", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Browser Companion", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OpenExtension_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _installer.OpenExtensionFolder();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Browser Companion", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            BrowserEnabled = BrowserEnabledCheckBox.IsChecked == true;
            BackgroundEnabled = BackgroundCheckBox.IsChecked == true;
            StartWithWindows = StartupCheckBox.IsChecked == true;
            _settings.BrowserCompanionEnabled = BrowserEnabled;
            _settings.BackgroundModeEnabled = BackgroundEnabled;
            _settings.StartWithWindows = StartWithWindows;
            // Settings are saved before registration. If registration then fails, they stay saved
            // as enabled and the dialog stays open without a result.
            new SettingsStore().Save(_settings);

            if (BrowserEnabled)
            {
                try
                {
                    _installer.Register();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Browser Companion was enabled, but its native host could not be registered automatically.\n\n" + ex.Message, "Browser Companion", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Setting DialogResult closes the modal dialog and returns true to ShowDialog.
            DialogResult = true;
        }
    }
}
