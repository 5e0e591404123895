using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

/// <summary>
/// Static state shared between the UI QA run and the real dialogs. While Enabled, the dialogs read
/// MoveDestination and NamingRequestedFileName and report back through the completions instead of
/// waiting for a user.
/// </summary>
internal static class UiAutomationContext
{
    public static bool Enabled { get; private set; }
    public static string? MoveDestination { get; private set; }
    public static TaskCompletionSource<IReadOnlyList<FileActionResult>>? MoveCompletion { get; private set; }
    public static TaskCompletionSource<FileActionResult>? NamingCompletion { get; private set; }
    public static string NamingRequestedFileName { get; private set; } = "Tutorial Renamed Report.pdf";
    public static bool MoveSingleClickCheckboxPassed { get; private set; }
    public static bool MoveMultiSelectCheckboxPassed { get; private set; }

    public static Task<IReadOnlyList<FileActionResult>> BeginMove(string destination)
    {
        // Each move starts with a fresh completion and cleared checkbox results, so nothing from
        // an earlier run can satisfy this one.
        Enabled = true; MoveDestination = destination; MoveCompletion = NewCompletion<IReadOnlyList<FileActionResult>>();
        MoveSingleClickCheckboxPassed = false;
        MoveMultiSelectCheckboxPassed = false;
        return MoveCompletion.Task;
    }
    public static Task<FileActionResult> BeginNaming(string requestedFileName)
    {
        Enabled = true; NamingRequestedFileName = requestedFileName; NamingCompletion = NewCompletion<FileActionResult>();
        return NamingCompletion.Task;
    }
    /// <summary>
    /// TrySetResult ignores a second result. After Disable the completion is null, so this does
    /// nothing.
    /// </summary>
    public static void CompleteMove(IReadOnlyList<FileActionResult> results) => MoveCompletion?.TrySetResult(results);
    public static void RecordMoveCheckboxQa(bool singleClickPassed, bool multiSelectPassed)
    {
        MoveSingleClickCheckboxPassed = singleClickPassed;
        MoveMultiSelectCheckboxPassed = multiSelectPassed;
    }
    public static void CompleteNaming(FileActionResult result) => NamingCompletion?.TrySetResult(result);
    public static void Disable()
    {
        // Restores every field to its starting value, including the default requested file name
        // used by BeginNaming callers.
        Enabled = false; MoveDestination = null; MoveCompletion = null; NamingCompletion = null; NamingRequestedFileName = "Tutorial Renamed Report.pdf"; MoveSingleClickCheckboxPassed = false; MoveMultiSelectCheckboxPassed = false;
    }
    /// <summary>
    /// RunContinuationsAsynchronously stops the awaiting QA code from resuming inline inside a
    /// dialog's TrySetResult call.
    /// </summary>
    private static TaskCompletionSource<T> NewCompletion<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
