/*
 * Runs the built host DLL under dotnet as a child process with XDG_DATA_HOME pointed at a per-test
 * folder, so its app folder, Trash and downloads all live in that folder. The constructor writes
 * an existing Report.pdf containing "old" and ReplaceExisting settings, and tests rewrite
 * settings.json before sending when they need another mode. Send frames one message, reads one
 * framed reply, and returns its JSON, after which tests check the reply and the files.
 * Replace-mode tests follow one transaction: a determineFilename that stages the old file, then a
 * completion, interruption or stale-start recovery that settles it.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DownloadsDetective.Models;

namespace DownloadsDetective.Tests;

/// <summary>The native-messaging host run as Chrome runs it: one framed JSON message on stdin, one framed reply on stdout.</summary>
public sealed class BrowserHostTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own data folder.
    /// </summary>
    private readonly string _dataHome = TestEnvironment.NewFolder("host");
    private readonly string _downloads;
    /// <summary>
    /// The folder the host is expected to use under XDG_DATA_HOME; status, rules, settings and
    /// transactions are read from here.
    /// </summary>
    private string AppFolder => Path.Combine(_dataHome, "IxvoTro", "DownloadsDetective");

    public BrowserHostTests()
    {
        // Report.pdf with content "old" is the existing file that every default Determine message
        // clashes with.
        _downloads = Directory.CreateDirectory(Path.Combine(_dataHome, "Downloads")).FullName;
        File.WriteAllText(Path.Combine(_downloads, "Report.pdf"), "old");
        Settings(NamingAssistantMode.ReplaceExisting);
    }

    /// <summary>
    /// Each call overwrites settings.json. By default the companion is enabled and the watched
    /// folder is _downloads.
    /// </summary>
    private void Settings(NamingAssistantMode mode, bool enabled = true, string? folder = null)
    {
        Directory.CreateDirectory(AppFolder);
        File.WriteAllText(Path.Combine(AppFolder, "settings.json"), JsonSerializer.Serialize(new AppSettings
        {
            BrowserCompanionEnabled = enabled, NamingAssistantMode = mode, NamingAssistantFolderPath = folder ?? _downloads
        }));
    }

    /// <summary>
    /// Sends one message as a 4-byte length in BitConverter byte order followed by the UTF-8 JSON.
    /// It closes stdin so the host reads exactly one message, reads stdout to the end, and then
    /// waits for exit.
    /// </summary>
    private JsonNode Send(object message, params (string Name, string Value)[] environment)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DownloadsDetective.BrowserHost.dll"));
        start.Environment["XDG_DATA_HOME"] = _dataHome;
        start.Environment["LD_LIBRARY_PATH"] = AppContext.BaseDirectory;
        // Blank by default so no inherited value is used; tests that need an app pass it through
        // environment, which is applied afterwards and wins.
        start.Environment["DOWNLOADS_DETECTIVE_APP_EXE"] = "";
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var host = Process.Start(start)!;
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        var stdin = host.StandardInput.BaseStream;
        stdin.Write(BitConverter.GetBytes(body.Length));
        stdin.Write(body);
        stdin.Close();
        using var reply = new MemoryStream();
        host.StandardOutput.BaseStream.CopyTo(reply);
        Assert.True(host.WaitForExit(60_000));
        var bytes = reply.ToArray();
        // The header must equal the remaining byte count, which proves the host wrote exactly one
        // framed reply.
        Assert.Equal(bytes.Length - 4, BitConverter.ToInt32(bytes, 0));
        return JsonNode.Parse(Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4))!;
    }

    /// <summary>
    /// The default name "Report (1).pdf" is the browser's suffixed form of Report.pdf. currentPath
    /// sits inside the configured folder unless a test builds its own message.
    /// </summary>
    private object Determine(string filename = "Report (1).pdf") =>
        new { type = "determineFilename", url = "https://www.example.com/r/1", filename, currentPath = Path.Combine(_downloads, filename) };

    private string FakeAppPath()
    {
        var script = Path.Combine(AppContext.BaseDirectory, "fake-app.sh");
        // Adds the user-execute bit so the host can start the script as the app.
        File.SetUnixFileMode(script, File.GetUnixFileMode(script) | UnixFileMode.UserExecute);
        return script;
    }

    [Fact]
    public void SelfTestPasses()
    {
        // Self-test is a plain command-line run with no framing; the whole trimmed output is
        // compared.
        using var host = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "DownloadsDetective.BrowserHost.dll"), "--self-test"])
        {
            RedirectStandardOutput = true
        })!;
        Assert.Equal("PASS|1.0.0|BrowserHost", host.StandardOutput.ReadToEnd().Trim());
        Assert.True(host.WaitForExit(60_000));
        Assert.Equal(0, host.ExitCode);
    }

    [Fact]
    public void HelloWritesTheHeartbeat()
    {
        // The browser is sent as "Chrome", but the heartbeat is stored under the lower-case key
        // "chrome", which GetConnectionStatus also reads.
        var reply = Send(new { type = "hello", browser = "Chrome", extensionVersion = "1.0.0" });

        Assert.True((bool)reply["ok"]!);
        Assert.Equal("1.0.0", (string)reply["version"]!);
        var status = JsonNode.Parse(File.ReadAllText(Path.Combine(AppFolder, "browser-companion-status.json")))!;
        Assert.Equal("1.0.0", (string)status["chrome"]!["ExtensionVersion"]!);
    }

    [Fact]
    public void ReplaceModeStagesTheOldFileAndCompletionSendsItToTheTrash()
    {
        // In replace mode the host answers with the canonical name and "overwrite", and it moves
        // the old Report.pdf out of the way at once, tracked by transactionId.
        var reply = Send(Determine());
        Assert.True((bool)reply["ok"]!);
        Assert.Equal("Report.pdf", (string)reply["filename"]!);
        Assert.Equal("overwrite", (string)reply["conflictAction"]!);
        var id = (string)reply["transactionId"]!;
        Assert.False(File.Exists(Path.Combine(_downloads, "Report.pdf")));

        Assert.True((bool)Send(new { type = "downloadComplete", transactionId = id })["ok"]!);

        // On completion the staged file lands in Trash/files named "<transactionId>_Report.pdf".
        // The stage folder and the transaction record are both removed.
        Assert.Equal("old", File.ReadAllText(Path.Combine(_dataHome, "Trash", "files", id + "_Report.pdf")));
        Assert.False(Directory.Exists(Path.Combine(_downloads, ".DownloadsDetectiveBrowserStage")));
        Assert.Empty(Directory.GetFiles(Path.Combine(AppFolder, "BrowserTransactions")));
    }

    [Fact]
    public void InterruptionPutsTheStagedFileBack()
    {
        var id = (string)Send(Determine())["transactionId"]!;

        // An interrupted download restores the staged file to its old name, and no Trash folder is
        // created at all.
        Assert.True((bool)Send(new { type = "downloadInterrupted", transactionId = id })["ok"]!);

        Assert.Equal("old", File.ReadAllText(Path.Combine(_downloads, "Report.pdf")));
        Assert.False(Directory.Exists(Path.Combine(_dataHome, "Trash")));
    }

    [Fact]
    public void AStaleTransactionIsRecoveredAtTheNextStart()
    {
        var id = (string)Send(Determine())["transactionId"]!;
        var transactionPath = Path.Combine(AppFolder, "BrowserTransactions", id + ".json");
        var transaction = JsonNode.Parse(File.ReadAllText(transactionPath))!;
        // Backdating by an hour makes the record stale, so the next host start puts the file back
        // and deletes the record whatever message it then handles.
        transaction["CreatedUtc"] = DateTime.UtcNow.AddHours(-1);
        File.WriteAllText(transactionPath, transaction.ToJsonString());

        Send(new { type = "hello" });

        Assert.Equal("old", File.ReadAllText(Path.Combine(_downloads, "Report.pdf")));
        Assert.False(File.Exists(transactionPath));
    }

    [Fact]
    public void AskModeUsesTheRememberedRuleWithoutPrompting()
    {
        Settings(NamingAssistantMode.Ask);
        // Rule keys take the form "<url host without www>|<lower-cased canonical name>", so
        // "Report (1).pdf" from the test URL looks up "report.pdf".
        File.WriteAllText(Path.Combine(AppFolder, "browser-domain-rules.json"), """{"example.com|report.pdf":"Report Final.pdf"}""");

        var reply = Send(Determine());

        Assert.Equal("Report Final.pdf", (string)reply["filename"]!);
        // No transactionId is returned because nothing is staged when a remembered name is used.
        Assert.Null(reply["transactionId"]);
    }

    [Fact]
    public void AskModePromptsThroughTheAppOnAClashAndRemembersTheAcceptedName()
    {
        Settings(NamingAssistantMode.Ask);

        // The fake app answers the prompt with FAKE_PROMPT_NAME, and the host saves the accepted
        // name as a rule under the same key format.
        var reply = Send(Determine(), ("DOWNLOADS_DETECTIVE_APP_EXE", FakeAppPath()), ("FAKE_PROMPT_NAME", "Chosen.pdf"));

        Assert.True((bool)reply["ok"]!);
        Assert.Equal("Chosen.pdf", (string)reply["filename"]!);
        var rules = JsonNode.Parse(File.ReadAllText(Path.Combine(AppFolder, "browser-domain-rules.json")))!;
        Assert.Equal("Chosen.pdf", (string)rules["example.com|report.pdf"]!);

        // No Invoice.pdf exists, so there is no clash and no prompt: the host only drops the "
        // (1)" suffix.
        var noClash = Send(Determine("Invoice (1).pdf"), ("DOWNLOADS_DETECTIVE_APP_EXE", FakeAppPath()), ("FAKE_PROMPT_NAME", "Chosen.pdf"));
        Assert.Equal("Invoice.pdf", (string)noClash["filename"]!);
    }

    [Fact]
    public void RequestMoveHandsThePathToTheApp()
    {
        var destination = Directory.CreateDirectory(Path.Combine(_dataHome, "Filed")).FullName;

        // The host hands the path to the fake app, which moves the file into
        // FAKE_MOVE_DESTINATION.
        var reply = Send(new { type = "requestMove", path = Path.Combine(_downloads, "Report.pdf") },
            ("DOWNLOADS_DETECTIVE_APP_EXE", FakeAppPath()), ("FAKE_MOVE_DESTINATION", destination));

        Assert.True((bool)reply["ok"]!);
        Assert.True(File.Exists(Path.Combine(destination, "Report.pdf")));
    }

    [Fact]
    public void ErrorPathsAnswerWithAReason()
    {
        string Error(object message) => (string)Send(message)["error"]!;

        // Cases in order: a transaction id with path segments, an unknown type, a missing file, an
        // empty filename, a currentPath outside the configured folder, and a disabled companion.
        // The disabling settings are written last because they would make every earlier case fail
        // differently.
        Assert.Contains("not valid", Error(new { type = "downloadComplete", transactionId = "../../settings" }));
        Assert.Contains("Unknown", Error(new { type = "sing" }));
        Assert.Contains("no longer exists", Error(new { type = "requestMove", path = Path.Combine(_downloads, "gone.pdf") }));
        Assert.Contains("did not provide a filename", Error(Determine("")));
        var elsewhere = Directory.CreateDirectory(Path.Combine(_dataHome, "Elsewhere")).FullName;
        Assert.Contains("outside", Error(new { type = "determineFilename", url = "https://example.com", filename = "a.pdf", currentPath = Path.Combine(elsewhere, "a.pdf") }));
        Settings(NamingAssistantMode.ReplaceExisting, enabled: false);
        Assert.Contains("disabled", Error(Determine()));
    }
}
