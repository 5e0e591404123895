/*
 * Picks one run mode from the command-line arguments: a browser filename prompt, a
 * browser-initiated move of a downloaded item, a hidden smoke scan, a hidden UI check pass, or the
 * normal main window. Each helper mode does its work, writes a result file for the process that
 * launched it, and ends with exit code 0 or 1. Flag lookup ignores case and looks only at the
 * first matching flag. Result writers swallow I/O errors, so a write that fails never stops the
 * shutdown that follows.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DownloadsDetective.Models;
using DownloadsDetective.Services;
using Microsoft.Win32;

namespace DownloadsDetective
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The prompt needs "--browser-prompt" followed by three values: domain, canonical name
            // and result path. For example, ["--browser-prompt","site","a.pdf","r.json"] gives
            // domain "site", name "a.pdf" and path "r.json". If any value is missing or blank,
            // startup falls through to the other modes.
            if (TryGetArgument(e.Args, "--browser-prompt", out var domain)
                && TryGetFollowingValue(e.Args, "--browser-prompt", 2, out var canonicalName)
                && TryGetFollowingValue(e.Args, "--browser-prompt", 3, out var promptResultPath))
            {
                var prompt = new BrowserFilenamePromptWindow(domain, canonicalName, promptResultPath);
                // The app shuts down with 0 once the dialog closes, whichever button was used,
                // because the prompt window writes its own result file.
                MainWindow = prompt;
                prompt.ShowDialog();
                Shutdown(0);
                return;
            }

            // The prompt check comes first, so it wins if several mode flags are given.
            // "--move-result" is optional, and without it no result file is written.
            if (TryGetArgument(e.Args, "--move-download", out var moveSource))
            {
                TryGetArgument(e.Args, "--move-result", out var moveResultPath);
                // RunBrowserMoveRequest calls Shutdown itself on every path, so startup just
                // returns.
                RunBrowserMoveRequest(moveSource, moveResultPath);
                return;
            }

            // The smoke and UI check modes shut down later from work queued on the dispatcher, so
            // startup returns right after starting them.
            if (TryGetArgument(e.Args, "--smoke-test", out var smokeRoot))
            {
                TryGetArgument(e.Args, "--smoke-result", out var smokeResultPath);
                RunPublishedSmokeTest(smokeRoot, smokeResultPath);
                return;
            }

            if (HasArgument(e.Args, "--ui-qa"))
            {
                TryGetArgument(e.Args, "--ui-qa-result", out var uiQaResultPath);
                RunPublishedUiQa(uiQaResultPath);
                return;
            }

            string startFolder = null;
            // Only the first argument can be a start folder, and only if that directory exists.
            // Otherwise the main window gets null.
            if (e.Args.Length != 0 && Directory.Exists(e.Args[0]))
            {
                startFolder = e.Args[0];
            }

            // While the companion is enabled, registration is tried again on every normal start.
            // Its errors are ignored so that they cannot block the main window.
            if (new SettingsStore().Load().BrowserCompanionEnabled)
            {
                try
                {
                    new BrowserCompanionInstaller().Register();
                }
                catch
                {
                }
            }

            var window = new MainWindow(startFolder, false);
            MainWindow = window;
            window.Show();

            // Background start needs both the flag and the saved setting. The window is shown
            // first and then hidden, not left unshown.
            if (HasArgument(e.Args, "--background") && new SettingsStore().Load().BackgroundModeEnabled)
            {
                window.Hide();
            }
        }

        private void RunPublishedSmokeTest(string smokeRoot, string smokeResultPath)
        {
            // The window is placed far off-screen and kept off the taskbar, so the app has a main
            // window and a running dispatcher without anything visible.
            var window = new MainWindow(smokeRoot, true)
            {
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -32000,
                Top = -32000
            };
            MainWindow = window;
            window.Show();

            // InvokeAsync queues the check to run after OnStartup returns. Every path inside ends
            // in Shutdown.
            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    if (!Directory.Exists(smokeRoot))
                    {
                        throw new DirectoryNotFoundException("Smoke-test fixture not found: " + smokeRoot);
                    }

                    var scanner = new DownloadFolderScanner(null);
                    var result = await scanner.ScanAsync(
                        smokeRoot,
                        new ScanSettings { Mode = ScanMode.Normal, OldFileDays = 99999 },
                        false,
                        null,
                        null,
                        CancellationToken.None);

                    // Passing needs at least two inventoried files and at least one
                    // exact-duplicate finding. The result then reads
                    // "PASS|<version>|files=N|duplicateGroups=M".
                    if (result.TotalFiles < 2)
                    {
                        throw new InvalidOperationException("Published smoke scan did not inventory the fixture files.");
                    }

                    if (!result.Findings.Any(x => x.Kind == FindingKind.ExactDuplicate))
                    {
                        throw new InvalidOperationException("Published smoke scan did not detect the fixture duplicate pair.");
                    }

                    WriteSmokeResult(smokeResultPath, $"PASS|{AppVersion.Display}|files={result.TotalFiles}|duplicateGroups={result.DuplicateFileGroupCount}");
                    window.Close();
                    Shutdown(0);
                }
                catch (Exception ex)
                {
                    // Newlines in the message are replaced with spaces so the pipe-separated
                    // result stays on one line.
                    WriteSmokeResult(smokeResultPath, "FAIL|" + ex.GetType().Name + "|" + ex.Message.Replace(Environment.NewLine, " "));
                    try
                    {
                        window.Close();
                    }
                    catch
                    {
                    }
                    Shutdown(1);
                }
            });
        }

        private void RunPublishedUiQa(string resultPath)
        {
            var demoService = new DemoScenarioService();
            // The demo workspace is deleted at the end of both the success path and the failure
            // path.
            var workspace = demoService.ResetWorkspace();
            var window = new MainWindow(workspace.RootPath, true)
            {
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -30000,
                Top = -30000
            };
            MainWindow = window;
            window.Show();

            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    var toolsMenu = window.FindName("ToolsMenuItem") as MenuItem;
                    // A missing menu item counts as a failure, just like a visible one.
                    if (toolsMenu == null || toolsMenu.Visibility != Visibility.Collapsed)
                    {
                        throw new InvalidOperationException("Customer release exposes the internal Tools / Demo menu.");
                    }

                    // The settings window is built but never shown; FindName only inspects its
                    // tree. The finally block closes it even when the check throws.
                    var namingSettings = new NamingAssistantSettingsWindow(false, NamingAssistantMode.Ask, workspace.RootPath, 0)
                    {
                        Owner = window
                    };
                    try
                    {
                        var demoButton = namingSettings.FindName("OpenDemoButton") as Button;
                        if (demoButton == null || demoButton.Visibility != Visibility.Collapsed)
                        {
                            throw new InvalidOperationException("Customer release exposes the internal Naming Assistant demo button.");
                        }
                    }
                    finally
                    {
                        namingSettings.Close();
                    }

                    var results = await window.RunDemoUiQaAsync(workspace);
                    // Every failing check goes into one exception message, joined with " | ".
                    var failures = results.Where(x => !x.Passed).ToList();
                    if (failures.Count > 0)
                    {
                        throw new InvalidOperationException(string.Join(" | ", failures.Select(x => x.Display)));
                    }

                    WriteSmokeResult(resultPath, $"PASS|{AppVersion.Display}|uiChecks={results.Count}");
                    window.Close();
                    TryDeleteDemoWorkspace(workspace.RootPath);
                    Shutdown(0);
                }
                catch (Exception ex)
                {
                    WriteSmokeResult(resultPath, "FAIL|" + ex.GetType().Name + "|" + ex.Message.Replace(Environment.NewLine, " "));
                    try
                    {
                        window.Close();
                    }
                    catch
                    {
                    }
                    TryDeleteDemoWorkspace(workspace.RootPath);
                    Shutdown(1);
                }
            });
        }

        private void RunBrowserMoveRequest(string sourcePath, string resultPath)
        {
            try
            {
                var settings = new SettingsStore().Load();
                var defaultDownloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                // The root is the configured Naming Assistant folder when it is set and exists.
                // Otherwise it is the Downloads folder under the user profile.
                var root = !string.IsNullOrWhiteSpace(settings.NamingAssistantFolderPath) && Directory.Exists(settings.NamingAssistantFolderPath)
                    ? Path.GetFullPath(settings.NamingAssistantFolderPath)
                    : defaultDownloads;
                var source = Path.GetFullPath(sourcePath);

                // The source may be a file or a folder, but it must exist and lie inside the root.
                // Anything else throws, and the catch block reports moved=false and exits with 1.
                if ((!File.Exists(source) && !Directory.Exists(source)) || !PathSafety.IsWithinRoot(root, source))
                {
                    throw new InvalidOperationException("The requested browser download is not an existing item inside the configured Downloads folder.");
                }

                var dialog = new OpenFolderDialog
                {
                    Title = "Move downloaded item to…",
                    Multiselect = false
                };
                // ShowDialog returns a nullable bool, so closing the dialog counts as cancelling.
                // Cancelling is not an error and exits with 0.
                if (dialog.ShowDialog() != true)
                {
                    WriteMoveResult(resultPath, false, "Move cancelled.");
                    Shutdown(0);
                    return;
                }

                var destinationFolder = dialog.FolderName;
                var destination = Path.Combine(destinationFolder, Path.GetFileName(source));
                var policy = MoveCollisionPolicy.KeepBoth;

                // Only an item with the same name in the chosen folder counts as a conflict. With
                // no conflict, the policy stays KeepBoth.
                if (File.Exists(destination) || Directory.Exists(destination))
                {
                    var answer = MessageBox.Show(
                        "'" + Path.GetFileName(source) + "' already exists in the destination.\n\nYes = replace safely\nNo = keep both\nCancel = cancel move",
                        "Destination already exists",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Cancel)
                    {
                        WriteMoveResult(resultPath, false, "Move cancelled.");
                        Shutdown(0);
                        return;
                    }
                    // Yes maps to Replace and No maps to KeepBoth.
                    policy = answer == MessageBoxResult.Yes ? MoveCollisionPolicy.Replace : MoveCollisionPolicy.KeepBoth;
                }

                // The async move is waited on synchronously because this runs inside the
                // synchronous OnStartup. The root is passed along with the source.
                var result = new SafeFileActionService()
                    .MoveAsync(source, destinationFolder, root, policy, CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
                // On success the file reads {"moved":true,"error":null}. On failure it carries the
                // service's message.
                WriteMoveResult(resultPath, result.Succeeded, result.Succeeded ? null : result.Message);
                Shutdown(result.Succeeded ? 0 : 1);
            }
            catch (Exception ex)
            {
                WriteMoveResult(resultPath, false, ex.Message);
                Shutdown(1);
            }
        }

        /// <summary>
        /// Writes {"moved":…,"error":…}, creating the parent folder first. A blank path writes
        /// nothing, and write errors are swallowed.
        /// </summary>
        private static void WriteMoveResult(string path, bool moved, string error)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(path, JsonSerializer.Serialize(new { moved, error }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the first occurrence of the flag and reads the argument offset positions after it.
        /// If that position is out of range the search stops and returns false, and later
        /// occurrences are never tried. A blank value returns false but is still assigned.
        /// </summary>
        private static bool TryGetFollowingValue(string[] args, string name, int offset, out string value)
        {
            for (var i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    var index = i + offset;
                    if (index < 0 || index >= args.Length)
                    {
                        break;
                    }
                    value = args[index];
                    return !string.IsNullOrWhiteSpace(value);
                }
            }

            value = null;
            return false;
        }

        private static bool HasArgument(string[] args, string name)
        {
            return args.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Deletes recursively, but only when the folder lies inside the app data folder. Failures
        /// are ignored.
        /// </summary>
        private static void TryDeleteDemoWorkspace(string root)
        {
            try
            {
                if (Directory.Exists(root) && PathSafety.IsWithinRoot(AppDataPaths.AppFolder, root))
                {
                    Directory.Delete(root, true);
                }
            }
            catch
            {
            }
        }

        private static bool TryGetArgument(string[] args, string name, out string value)
        {
            // The loop stops one short of the end, so a flag in the last position has no value and
            // returns false. For example, ["--smoke-test"] alone gives false.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    value = args[i + 1];
                    return !string.IsNullOrWhiteSpace(value);
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Writes the text exactly as given, creating the parent folder first. A blank path is
        /// skipped, and write errors are swallowed.
        /// </summary>
        private static void WriteSmokeResult(string path, string value)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(path, value);
            }
            catch
            {
            }
        }
    }
}
