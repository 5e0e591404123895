/*
 * Modal prompt for a new filename when a browser download's clean name already exists. App opens
 * it for "--browser-prompt" and shuts down when it closes. Use validates the trimmed name and
 * writes accepted=true with that name. Cancel writes accepted=false with the canonical name.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using DownloadsDetective.Services;

namespace DownloadsDetective
{
    public partial class BrowserFilenamePromptWindow : Window
    {
        private readonly string _resultPath;
        private readonly string _domain;
        private readonly string _canonicalName;

        public BrowserFilenamePromptWindow(string domain, string canonicalName, string resultPath)
        {
            InitializeComponent();
            _domain = domain;
            _canonicalName = canonicalName;
            _resultPath = resultPath;
            ContextText.Text = domain + " wants to download ‘" + canonicalName + "’, and a file with that clean name already exists.";
            FileNameTextBox.Text = canonicalName;
            // Selecting and focusing wait for Loaded, when the text box is ready for input.
            Loaded += (_, _) =>
            {
                FileNameTextBox.SelectAll();
                FileNameTextBox.Focus();
            };
        }

        private void Use_Click(object sender, RoutedEventArgs e)
        {
            var fileName = FileNameTextBox.Text.Trim();
            // An invalid name keeps the window open and writes no result.
            if (!FileNameRules.IsValidFileName(fileName, out var error))
            {
                MessageBox.Show(this, error, "Invalid filename", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Write(new { accepted = true, domain = _domain, canonicalName = _canonicalName, fileName });
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Only this button and Use write a result; closing the window any other way leaves no
            // file.
            Write(new { accepted = false, domain = _domain, canonicalName = _canonicalName, fileName = _canonicalName });
            Close();
        }

        /// <summary>
        /// Unlike the result writers in App, this method does not catch write errors.
        /// </summary>
        private void Write(object value)
        {
            var directory = Path.GetDirectoryName(_resultPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(_resultPath, JsonSerializer.Serialize(value));
        }
    }
}
