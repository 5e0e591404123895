namespace DownloadsDetective.Services;

internal static class UiAutomationContext
{
    public static bool Enabled { get; private set; }
    public static string? MoveDestination { get; private set; }
    public static TaskCompletionSource<IReadOnlyList<DownloadsDetective.Models.FileActionResult>>? MoveCompletion { get; private set; }
    public static TaskCompletionSource<DownloadsDetective.Models.FileActionResult>? NamingCompletion { get; private set; }
    public static string NamingRequestedFileName { get; private set; } = "Tutorial Renamed Report.pdf";
    public static bool MoveSingleClickCheckboxPassed { get; private set; }
    public static bool MoveMultiSelectCheckboxPassed { get; private set; }

    public static Task<IReadOnlyList<DownloadsDetective.Models.FileActionResult>> BeginMove(string destination)
    {
        Enabled = true; MoveDestination = destination; MoveCompletion = NewCompletion<IReadOnlyList<DownloadsDetective.Models.FileActionResult>>();
        MoveSingleClickCheckboxPassed = false;
        MoveMultiSelectCheckboxPassed = false;
        return MoveCompletion.Task;
    }
    public static Task<DownloadsDetective.Models.FileActionResult> BeginNaming(string requestedFileName)
    {
        Enabled = true; NamingRequestedFileName = requestedFileName; NamingCompletion = NewCompletion<DownloadsDetective.Models.FileActionResult>();
        return NamingCompletion.Task;
    }
    public static void CompleteMove(IReadOnlyList<DownloadsDetective.Models.FileActionResult> results) => MoveCompletion?.TrySetResult(results);
    public static void RecordMoveCheckboxQa(bool singleClickPassed, bool multiSelectPassed)
    {
        MoveSingleClickCheckboxPassed = singleClickPassed;
        MoveMultiSelectCheckboxPassed = multiSelectPassed;
    }
    public static void CompleteNaming(DownloadsDetective.Models.FileActionResult result) => NamingCompletion?.TrySetResult(result);
    public static void Disable()
    {
        Enabled = false; MoveDestination = null; MoveCompletion = null; NamingCompletion = null; NamingRequestedFileName = "Tutorial Renamed Report.pdf"; MoveSingleClickCheckboxPassed = false; MoveMultiSelectCheckboxPassed = false;
    }
    private static TaskCompletionSource<T> NewCompletion<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
