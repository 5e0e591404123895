/*
 * Builds an isolated demo workspace through DemoScenarioService and hands it to the main window
 * for a manual scan, an automated UI QA pass or tutorial video generation. QA and both video
 * actions reset the workspace first, so every run starts from the same scenario. Scanning and
 * opening the demo folder reuse the current workspace unless its root directory has gone. During
 * QA and video runs SetBusy disables the action buttons, and a finally block turns them back on.
 * Any exception goes to ShowFailure, which logs it and shows a warning.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using DownloadsDetective.Models;
using DownloadsDetective.Services;

namespace DownloadsDetective;

public partial class DemoStudioWindow : Window
{
    /// <summary>
    /// The owning main window; scanning, QA and both video generators all work through it.
    /// </summary>
    private readonly MainWindow _main;
    private readonly DemoScenarioService _scenario = new();
    private readonly TutorialVideoGenerator _videoGenerator = new();
    /// <summary>
    /// Null until the first reset or EnsureWorkspace call. Each reset replaces it.
    /// </summary>
    private DemoWorkspace? _workspace;

    public DemoStudioWindow(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        // The label is fixed text, not the workspace's real RootPath. Every reset path writes the
        // same string again.
        WorkspacePathText.Text = "C:\\Demo\\Downloads  (display-only demo path)";
    }

    /// <summary>
    /// Returns the cached workspace while its root directory still exists. Otherwise it builds a
    /// new one, so a deleted demo folder is recreated rather than scanned as missing.
    /// </summary>
    private DemoWorkspace EnsureWorkspace()
    {
        if (_workspace is not null && Directory.Exists(_workspace.RootPath)) return _workspace;
        _workspace = _scenario.ResetWorkspace();
        WorkspacePathText.Text = "C:\\Demo\\Downloads  (display-only demo path)";
        return _workspace;
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        _workspace = _scenario.ResetWorkspace();
        WorkspacePathText.Text = "C:\\Demo\\Downloads  (display-only demo path)";
        StatusText.Text = "Demo workspace reset. No real Downloads files were touched.";
        LogTextBox.Text = BuildWorkspaceSummary(_workspace);
    }

    private async void LoadScan_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var workspace = EnsureWorkspace();
            StatusText.Text = "Scanning isolated demo workspace…";
            // The await resumes on the UI thread, so the status line below changes only after the
            // main window has finished loading and scanning.
            await _main.LoadFolderAndScanForDemoAsync(workspace.RootPath);
            StatusText.Text = "Demo loaded into the main window. You can now explore findings manually.";
        }
        catch (Exception ex) { ShowFailure(ex); }
    }

    private async void RunUiQa_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            // A fresh reset gives the QA checks the starting scenario rather than files that
            // earlier manual exploration or moves may have changed.
            _workspace = _scenario.ResetWorkspace();
            WorkspacePathText.Text = "C:\\Demo\\Downloads  (display-only demo path)";
            StatusText.Text = "Running UI QA through the real main window, Move dialogs and Naming Assistant…";
            LogTextBox.Clear();
            var checks = await _main.RunDemoUiQaAsync(_workspace);
            foreach (var check in checks) AppendLog(check.Display);
            // Example: 10 checks with one failure gives pass 9 and fail 1, so the status reads "UI
            // QA FAILED — 1 check(s) failed".
            var pass = checks.Count(x => x.Passed);
            var fail = checks.Count - pass;
            StatusText.Text = fail == 0 ? $"UI QA PASSED — {pass:N0}/{checks.Count:N0} checks passed." : $"UI QA FAILED — {fail:N0} check(s) failed. See the log below.";
        }
        catch (Exception ex) { ShowFailure(ex); }
        finally { SetBusy(false); }
    }

    private async void CreateVideo_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            _workspace = _scenario.ResetWorkspace();
            WorkspacePathText.Text = "C:\\Demo\\Downloads  (display-only demo path)";
            LogTextBox.Clear();
            // The Progress<string> is created on the UI thread, so its callback runs there and can
            // update StatusText and the log from the generator's reports.
            var progress = new Progress<string>(message => { StatusText.Text = message; AppendLog(message); });
            var output = await _videoGenerator.GenerateQuickTourAsync(_main, _workspace, progress);
            StatusText.Text = "Tutorial video created successfully.";
            AppendLog("VIDEO: " + output);
            MessageBox.Show(this, "Concise YouTube product demo with original background music and matching stills was created without capturing the desktop or exposing your Windows username.\n\n" + output, "Tutorial created", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowFailure(ex); }
        finally { SetBusy(false); }
    }

    private async void CreateFullVideo_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            // As with the quick tour, the full tutorial is recorded against a freshly reset
            // workspace.
            _workspace = _scenario.ResetWorkspace();
            WorkspacePathText.Text = "C:\\Demo\\Downloads  (display-only demo path)";
            LogTextBox.Clear();
            var progress = new Progress<string>(message => { StatusText.Text = message; AppendLog(message); });
            var output = await _videoGenerator.GenerateFullTutorialAsync(_main, _workspace, progress);
            StatusText.Text = "Full tutorial created successfully.";
            AppendLog("VIDEO: " + output);
            MessageBox.Show(this, "Slower full tutorial created without capturing the desktop or exposing your Windows username.\n\n" + output, "Tutorial created", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowFailure(ex); }
        finally { SetBusy(false); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenDemoFolder_Click(object sender, RoutedEventArgs e) => OpenFolder(EnsureWorkspace().RootPath);

    private void OpenTutorialFolder_Click(object sender, RoutedEventArgs e)
    {
        // CreateDirectory does nothing if the folder exists. It guarantees Explorer is pointed at
        // an existing folder even before any video has been made.
        Directory.CreateDirectory(_videoGenerator.OutputFolder);
        OpenFolder(_videoGenerator.OutputFolder);
    }

    /// <summary>
    /// Callers clear this in finally, so an exception cannot leave the QA, video and reset buttons
    /// disabled.
    /// </summary>
    private void SetBusy(bool busy)
    {
        QaButton.IsEnabled = !busy;
        VideoButton.IsEnabled = !busy;
        FullVideoButton.IsEnabled = !busy;
        ResetButton.IsEnabled = !busy;
    }
    private void AppendLog(string text)
    {
        // ScrollToEnd keeps the newest progress or check line visible as the log grows.
        LogTextBox.AppendText(text + Environment.NewLine);
        LogTextBox.ScrollToEnd();
    }

    private void ShowFailure(Exception ex)
    {
        StatusText.Text = "Operation failed.";
        // The exception type name is logged alongside the message; the message box shows only the
        // message.
        AppendLog("FAIL  " + ex.GetType().Name + ": " + ex.Message);
        MessageBox.Show(this, ex.Message, "Demo / Tutorial Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// The path is quoted so a folder name with spaces reaches Explorer as one argument.
    /// </summary>
    private static void OpenFolder(string path) =>
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });

    /// <summary>
    /// Log text shown after Reset. The two empty strings produce a blank gap before the privacy
    /// note.
    /// </summary>
    private static string BuildWorkspaceSummary(DemoWorkspace workspace) => string.Join(Environment.NewLine, new[]
    {
        "Created isolated tutorial scenarios:",
        "• verified loose-file duplicate pair",
        "• copied/renamed exact duplicate folder pair",
        "• near-duplicate folder pair with a changed + extra file",
        "• one folder fully contained inside a larger folder",
        "• ZIP whose extracted folder is verified byte-for-byte",
        "• installer version family plus stale installer",
        "• old file, incomplete download and empty folder",
        "• Move destination with a collision candidate",
        "• clean-name Monthly Report.pdf ready for a Naming Assistant (1) collision",
        string.Empty,
        string.Empty,
        "Privacy: tutorial screens use C:\\Demo\\Downloads and never display your Windows username or real profile path."
    });
}
