/*
 * Supplies the fixed text shown while a browser extension still needs manual approval. Chrome gets
 * its own wording, and every other BrowserKind gets the Microsoft Edge wording. The dialog text
 * wraps the numbered approval steps and the extension folder path.
 */
using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

public static class BrowserSetupGuidance
{
    public const string ApprovalHeadline = "One browser approval is still required";
    public const string ApprovalExplanation =
        "Downloads Detective installs the native host automatically, but browsers cannot silently approve an unpacked extension. Approve it once in Chrome or Edge; use the steps below if needed.";

    public static string GetApprovalSteps(BrowserKind browser)
    {
        var browserName = browser == BrowserKind.Chrome ? "Chrome" : "Microsoft Edge";
        var extensionsPage = BrowserCompanionInstaller.GetExtensionsPageAddress(browser);
        // Only the Chrome steps add TOP-RIGHT and TOP-LEFT hints for the Developer mode switch and
        // the Load unpacked button.
        return browser == BrowserKind.Chrome
            ? $"1. Open {browserName}'s address bar.\n" +
              $"2. Enter {extensionsPage}.\n" +
              "3. Turn on Developer mode (TOP-RIGHT).\n4. Click Load unpacked (TOP-LEFT).\n5. Select the folder Downloads Detective opened."
            : $"1. Open {browserName}'s address bar.\n" +
              $"2. Enter {extensionsPage}.\n" +
              "3. Turn on Developer mode.\n4. Click Load unpacked.\n5. Select the folder Downloads Detective opened.";
    }

    public static string GetSetupDialogText(BrowserKind browser, string extensionFolder)
    {
        var browserName = browser == BrowserKind.Chrome ? "Chrome" : "Microsoft Edge";
        var extensionsPage = BrowserCompanionInstaller.GetExtensionsPageAddress(browser);
        // The approval steps end at 5, so the trailing line is numbered 6, and changing the step
        // count in GetApprovalSteps means renumbering it here.
        return $"Downloads Detective prepared the Browser Companion for {browserName}, opened the extension folder, and asked {browserName} to open {extensionsPage}.\n\n" +
               $"If you only see a normal {browserName} tab, the browser blocked external navigation to its internal Extensions page. Do this instead:\n\n" +
               GetApprovalSteps(browser) +
               "\n\nThe extension folder path is already on your clipboard:\n" + extensionFolder +
               "\n\n6. Return here and click Re-check connection. The extension should then show as Detected.";
    }
}
