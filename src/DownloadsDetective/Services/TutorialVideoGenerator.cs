/*
 * Scans a demo workspace through the main window, opens real application windows one by one to
 * capture their bitmaps, and renders them with two title cards into a 1920x1080, 25 fps MJPEG AVI
 * with generated stereo music. GenerateAsync drives the whole run: scan, check for required
 * findings, capture scenes, optionally stretch their timing, then render frames. Capture steps
 * must run in order because the collision file and the history records are written into the
 * workspace just before their windows are built. Each scene also saves one mid-scene PNG still
 * beside the video. A README is written into the stills folder at the end.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

/// <summary>
/// Generates a real-software tutorial video. It opens the actual application windows and
/// records them at 1920x1080 between opening and closing title cards.
/// </summary>
public sealed class TutorialVideoGenerator
{
    /// <summary>
    /// Width and Height set the size of every rendered frame and the canvas that all Draw* layout
    /// coordinates assume; Fps converts scene seconds into frame counts and sets how many audio
    /// samples belong to each frame.
    /// </summary>
    private const int Width = 1920;
    private const int Height = 1080;
    private const int Fps = 25;

    /// <summary>
    /// Recomputed on every access from the user's Videos folder, so GenerateAsync calls
    /// CreateDirectory on it before use.
    /// </summary>
    public string OutputFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        "Downloads Detective Tutorials");

    /// <summary>
    /// Short variant: scenes keep their own hold times, which add up to 75 seconds (1875 frames).
    /// </summary>
    public Task<string> GenerateQuickTourAsync(
        MainWindow mainWindow,
        DemoWorkspace workspace,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
        => GenerateAsync(mainWindow, workspace, fullTutorial: false, progress, cancellationToken);

    /// <summary>
    /// Long variant: the same scenes with stretched hold times, 142 seconds (3550 frames) in total.
    /// </summary>
    public Task<string> GenerateFullTutorialAsync(
        MainWindow mainWindow,
        DemoWorkspace workspace,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
        => GenerateAsync(mainWindow, workspace, fullTutorial: true, progress, cancellationToken);

    /// <summary>
    /// Returns the AVI path. Throws InvalidOperationException if the scan gives no result or lacks
    /// an exact-duplicate group, a near-duplicate folder pair or a verified extracted archive,
    /// because later scenes open detail windows for those exact findings.
    /// </summary>
    private async Task<string> GenerateAsync(
        MainWindow mainWindow,
        DemoWorkspace workspace,
        bool fullTutorial,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(OutputFolder);
        // Local time with second resolution, made culture-invariant so the file name never picks
        // up localized digits or separators; both the video name and its stills folder share this
        // stamp.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var label = fullTutorial ? "Full_Tutorial" : "Product_Demo";
        var videoPath = Path.Combine(OutputFolder, $"Downloads_Detective_{label}_{timestamp}.avi");
        var stillFolder = Path.Combine(OutputFolder, $"Downloads_Detective_{label}_{timestamp}_stills");
        Directory.CreateDirectory(stillFolder);

        progress?.Report("Preparing private demo data and running a real Normal scan…");
        // The scan runs before any capture. Its result is read back from LastRawResultForDemo, not
        // from the return value.
        await mainWindow.LoadFolderAndScanForDemoAsync(workspace.RootPath);
        // Cancellation is checked here and then per scene and per frame during rendering, but not
        // between window captures.
        cancellationToken.ThrowIfCancellationRequested();

        var result = mainWindow.LastRawResultForDemo ?? throw new InvalidOperationException("Tutorial scan did not produce a result.");
        var duplicate = result.Findings.FirstOrDefault(x => x.Kind == FindingKind.ExactDuplicate)
            ?? throw new InvalidOperationException("Tutorial fixture duplicate file group was not detected.");
        var nearFolder = result.Findings.FirstOrDefault(x => x.Kind == FindingKind.NearDuplicateFolder)
            ?? throw new InvalidOperationException("Tutorial fixture near-duplicate folder pair was not detected.");
        var verifiedArchive = result.Findings.FirstOrDefault(x => x.Kind == FindingKind.VerifiedExtractedArchive)
            ?? throw new InvalidOperationException("Tutorial fixture verified extracted ZIP was not detected.");

        // The visible path text is saved so the finally block can put it back after captures have
        // shown the display root instead.
        var realPathText = mainWindow.DemoPathText;
        var scenes = new List<Scene>();
        try
        {
            mainWindow.SetDemoPresentationPath(DemoPresentation.DisplayRoot);
            // Forces a layout pass at Render priority so the main-window capture that follows
            // already shows the substituted path.
            await mainWindow.Dispatcher.InvokeAsync(() => mainWindow.UpdateLayout(), System.Windows.Threading.DispatcherPriority.Render);
            // Title cards carry no screenshot and an empty step; RenderScene draws the large brand
            // and centred text for them instead of a badge and screenshot card.
            scenes.Add(new Scene(null, "", "Your Downloads folder gets messy fast.", "Downloads Detective finds the clutter, explains it, and lets you act without guessing.", HoldSeconds: 4, IsTitleCard: true));

            progress?.Report("Capturing a clean scan-results scene…");
            scenes.Add(new Scene(CaptureWindow(mainWindow), "01  REVIEW", "Start with the strongest opportunities",
                "The main list prioritises verified cleanup and folder relationships. Green means verified cleanup signal; amber means a close or contained relationship that still needs judgement.", 8));

            progress?.Report("Capturing exact duplicate details…");
            // Each details window is owned by the main window and is shown, captured and closed by
            // ShowCaptureCloseAsync before the next one is built, so only one extra window is open
            // at a time.
            var exactWindow = new GroupDetailsWindow(duplicate, workspace.RootPath) { Owner = mainWindow };
            scenes.Add(new Scene(await ShowCaptureCloseAsync(exactWindow), "02  VERIFY", "Exact means byte-for-byte exact",
                "Duplicate groups are quick-filtered and then SHA-256 verified. Hover or scroll to inspect every full path.", 7));

            progress?.Report("Capturing near-duplicate folder comparison…");
            var nearWindow = new GroupDetailsWindow(nearFolder, workspace.RootPath) { Owner = mainWindow };
            scenes.Add(new Scene(await ShowCaptureCloseAsync(nearWindow), "03  COMPARE", "Spot folders that are almost the same",
                "Near-duplicate folders show file and byte similarity, then a comparison tab lists changed files and files that exist only on one side.", 8));

            progress?.Report("Capturing verified extracted ZIP comparison…");
            var archiveWindow = new GroupDetailsWindow(verifiedArchive, workspace.RootPath) { Owner = mainWindow };
            scenes.Add(new Scene(await ShowCaptureCloseAsync(archiveWindow), "04  EXTRACTED", "Know when a ZIP is fully extracted",
                "A green archive row means every meaningful ZIP entry was verified against the extracted folder by relative path, size and SHA-256 content.", 8));

            progress?.Report("Capturing the group-aware Move workflow…");
            // The move dialog is built from the expanded selection of the duplicate group, so the
            // scene shows real file rows rather than the group row.
            var moveItems = MoveSelectionResolver.Resolve(new[] { duplicate });
            var moveWindow = new MoveItemsWindow(moveItems, workspace.RootPath) { Owner = mainWindow };
            scenes.Add(new Scene(await ShowCaptureCloseAsync(moveWindow), "05  ACT", "Choose the actual files you want",
                "Group findings expand into real files. One click toggles a checkbox; multi-select lets you check several rows together.", 7));

            progress?.Report("Capturing Naming Assistant settings…");
            var namingWindow = new NamingAssistantSettingsWindow(true, NamingAssistantMode.Ask, DemoPresentation.DisplayRoot, 1)
            { Owner = mainWindow };
            scenes.Add(new Scene(await ShowCaptureCloseAsync(namingWindow), "06  PREVENT", "Stop collecting file (1), file (2), file (3)…",
                "Ask Once learns the filename you choose the first time. Later copies replace that remembered target automatically and safely.", 7));

            progress?.Report("Capturing browser-side filename coordination…");
            // The settings object exists only for this capture. It turns on every option the
            // companion window shows and adds one domain rule keyed as site|filename, so the rule
            // list is not empty.
            var browserWindow = new BrowserCompanionWindow(new AppSettings
            {
                BrowserCompanionEnabled = true,
                BackgroundModeEnabled = true,
                StartWithWindows = true,
                NamingAssistantEnabled = true,
                NamingAssistantMode = NamingAssistantMode.Ask,
                NamingAssistantFolderPath = workspace.RootPath,
                BrowserDomainNamingRules = new Dictionary<string, string>
                {
                    ["example.com|monthly report.pdf"] = "Monthly Report.pdf"
                }
            }) { Owner = mainWindow };
            scenes.Add(new Scene(await ShowCaptureCloseAsync(browserWindow), "07  BROWSER", "Clean names before the browser saves",
                "The Browser Companion fixes names before Chrome or Edge commits them, keeps rules website-aware, and provides a Move original action when you want to file the completed download elsewhere.", 8));

            // Writes a numbered copy into the workspace so TryCreateCollisionCandidate has a real
            // collision to work on. The rename dialog depends on this file, so the step must stay
            // ahead of that scene.
            var repeatedPath = Path.Combine(workspace.RootPath, "Monthly Report (1).pdf");
            File.WriteAllText(repeatedPath, "NEW MONTHLY REPORT — tutorial collision");
            // Both a false return and a null candidate stop the run, because the dialog needs a
            // candidate.
            if (!DownloadNamingAssistant.TryCreateCollisionCandidate(repeatedPath, workspace.RootPath, out var namingCandidate) || namingCandidate is null)
                throw new InvalidOperationException("Tutorial Naming Assistant collision could not be created.");

            progress?.Report("Capturing the first-time filename decision…");
            var renameWindow = new RenameDownloadWindow(namingCandidate) { Owner = mainWindow };
            scenes.Add(new Scene(await ShowCaptureCloseAsync(renameWindow), "08  LEARN", "Tell it the clean name once",
                "Use & remember sets the target for this filename family. Future browser downloads use that rule without interrupting you.", 7));

            progress?.Report("Capturing Activity History…");
            // History for the demo goes into a file inside the workspace, kept apart from the real
            // activity log. The two records are stamped two and one minutes back so they list in a
            // fixed order.
            var historyPath = Path.Combine(workspace.RootPath, ".demo-activity-history.jsonl");
            var tutorialHistory = new ActivityHistoryStore(historyPath);
            tutorialHistory.Append(new ActivityRecord
            {
                TimestampUtc = DateTime.UtcNow.AddMinutes(-2), Action = "Move",
                SourcePath = workspace.MoveSourcePath, DestinationPath = workspace.MoveDestinationPath,
                Status = "Succeeded", Details = "Moved a selected item without silently overwriting another file."
            });
            tutorialHistory.Append(new ActivityRecord
            {
                TimestampUtc = DateTime.UtcNow.AddMinutes(-1), Action = "Naming assistant replace",
                SourcePath = repeatedPath, DestinationPath = workspace.NamingCanonicalPath,
                Status = "Succeeded", Details = "Previous file protected by rollback staging and Recycle Bin before replacement completed."
            });
            var historyWindow = new ActivityHistoryWindow(tutorialHistory, workspace.RootPath) { Owner = mainWindow };
            scenes.Add(new Scene(await ShowCaptureCloseAsync(historyWindow), "09  TRACE", "Every change leaves a trail",
                "Moves, replacements and cleanup actions are recorded in Activity History. Safe moves and renames can be undone when the original path is still free.", 7));

            scenes.Add(new Scene(null, "", "Detect → Explain → Fix safely", "Downloads Detective  •  IxvoTro", HoldSeconds: 4, IsTitleCard: true));
        }
        finally
        {
            // Runs even if a capture or check throws, so the main window never keeps showing the
            // demo display path.
            mainWindow.SetDemoPresentationPath(realPathText);
        }

        // Stretches timing for the full tutorial. Title cards become 6 s; other scenes get 7 s
        // more, with a 14 s floor. An 8 s scene becomes 15 s and a 7 s scene becomes 14 s (max(14,
        // 14)). The record is copied with `with`, so screenshots stay the same.
        if (fullTutorial)
            scenes = scenes.Select(scene => scene with { HoldSeconds = scene.IsTitleCard ? 6 : Math.Max(14, scene.HoldSeconds + 7) }).ToList();

        // Frame total drives the music length: quick tour 75 s × 25 = 1875 frames, full tutorial
        // 142 s × 25 = 3550 frames.
        var totalFrames = scenes.Sum(x => x.HoldSeconds * Fps);
        progress?.Report($"Rendering a paced {totalFrames / (double)Fps:0}-second 1080p {(fullTutorial ? "full tutorial" : "product demo")} with original background music…");
        var audio = TutorialBackgroundMusic.GenerateStereo(totalFrames, Fps);
        // Integer division, so any remainder of SampleRate / Fps is dropped per frame. With a
        // 44100 rate each frame would take 1764 sample positions.
        var samplesPerFrame = TutorialBackgroundMusic.SampleRate / Fps;
        // The using block disposes the writer before the README is written, and also when
        // cancellation or an error ends the loop early.
        using (var writer = new MjpegAviWriter(videoPath, Width, Height, Fps, true, TutorialBackgroundMusic.SampleRate))
        {
            var audioOffset = 0;
            var stillIndex = 1;
            foreach (var scene in scenes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var frameCount = scene.HoldSeconds * Fps;
                for (var frame = 0; frame < frameCount; frame++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Normalised position within the scene, from 0 on the first frame to 1 on the
                    // last. The guard avoids dividing by zero for a one-frame scene. In a
                    // 200-frame scene, frame 100 gives 100/199 ≈ 0.503.
                    var progress01 = frameCount <= 1 ? 1 : frame / (double)(frameCount - 1);
                    var bitmap = RenderScene(scene, progress01);
                    // One still per scene, title cards included, taken from the middle frame where
                    // the fade overlay is absent. stillIndex numbers them 01, 02… in scene order.
                    if (frame == frameCount / 2)
                        SavePng(bitmap, Path.Combine(stillFolder, $"{stillIndex++:00}_{SafeStillName(scene.Title)}.png"));
                    var jpeg = EncodeJpeg(bitmap, 90);
                    // Audio offsets and lengths are doubled because the array holds two entries
                    // per sample position. Each video frame is written with exactly its own slice
                    // of audio.
                    writer.AddFrame(jpeg, audio.AsSpan(audioOffset * 2, samplesPerFrame * 2));
                    audioOffset += samplesPerFrame;
                }
            }
        }

        File.WriteAllText(Path.Combine(stillFolder, "README.txt"),
            "Downloads Detective tutorial stills\r\n" +
            "Privacy: rendered app windows use C:\\Demo\\Downloads. The Windows username and real profile path are not shown.\r\n" +
            "Music: original instrumental generated locally by Downloads Detective; no third-party music credit is required.\r\n");
        progress?.Report((fullTutorial ? "Full YouTube tutorial" : "YouTube product demo") + " created: " + videoPath);
        return videoPath;
    }

    /// <summary>
    /// Shows the window, waits for a Render-priority layout pass and a further 300 ms, captures it,
    /// then closes it. The caller passes a freshly built window, which is not reusable after Close.
    /// </summary>
    private static async Task<BitmapSource> ShowCaptureCloseAsync(Window window)
    {
        window.Show();
        await window.Dispatcher.InvokeAsync(() => window.UpdateLayout(), System.Windows.Threading.DispatcherPriority.Render);
        await Task.Delay(300);
        var image = CaptureWindow(window);
        window.Close();
        return image;
    }

    private static BitmapSource CaptureWindow(Window window)
    {
        window.UpdateLayout();
        // Bitmap size follows the window's layout size at 96 DPI, rounded up and never below 1. An
        // ActualWidth of 1000.4 gives 1001 pixels, and a zero-size window still gives a valid 1×1
        // bitmap.
        var width = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
        var height = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        // Freezing makes the capture immutable so it can be kept in a Scene and drawn again for
        // every frame of that scene.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Builds one full frame from scratch. Every call redraws the background, brand, content and
    /// fade, so the frame depends only on the scene and progress01.
    /// </summary>
    private static BitmapSource RenderScene(Scene scene, double progress01)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var background = new LinearGradientBrush(Color.FromRgb(10, 29, 38), Color.FromRgb(24, 55, 67), new Point(0, 0), new Point(1, 1));
            dc.DrawRectangle(background, null, new Rect(0, 0, Width, Height));
            DrawBackgroundAccents(dc);
            if (scene.IsTitleCard)
            {
                DrawBrand(dc, compact: false);
                DrawTitleCard(dc, scene.Title, scene.Caption);
            }
            else
            {
                DrawBrand(dc, compact: true);
                DrawStepBadge(dc, scene.Step);
                if (scene.Screenshot is not null)
                    DrawScreenshotCard(dc, scene.Screenshot, progress01);
                DrawCaptionPanel(dc, scene.Title, scene.Caption);
            }
            // Fades over the first and last 8% of each scene. At progress 0 the overlay alpha is
            // 135; at 0.04, fade is 0.5 and alpha is 67; from 0.08 to 0.92 no overlay is drawn.
            var fade = Math.Clamp(Math.Min(progress01 / .08, (1 - progress01) / .08), 0, 1);
            if (fade < 1)
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)((1 - fade) * 135), 8, 20, 26)), null, new Rect(0, 0, Width, Height));
        }
        var bitmap = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static void DrawBackgroundAccents(DrawingContext dc)
    {
        var dot = new SolidColorBrush(Color.FromArgb(22, 255, 255, 255));
        // Dot grid every 120 px from (80, 90): 16 columns by 9 rows, drawn in the same place on
        // every frame.
        for (var x = 80; x < Width; x += 120)
            for (var y = 90; y < Height; y += 120)
                dc.DrawEllipse(dot, null, new Point(x, y), 2.2, 2.2);
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 92, 187, 212)), null, new Rect(0, 0, 8, Height));
    }

    private static void DrawBrand(DrawingContext dc, bool compact)
    {
        // Title cards get the short brand at 25 pt; step scenes get the longer brand line at 22
        // pt, both at the same top-left point.
        var brand = new FormattedText(compact ? "IXVOTRO  /  DOWNLOADS DETECTIVE" : "IXVOTRO", CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), compact ? 22 : 25,
            new SolidColorBrush(Color.FromRgb(187, 221, 231)), 1.0);
        dc.DrawText(brand, new Point(66, 44));
    }

    private static void DrawStepBadge(DrawingContext dc, string step)
    {
        var badgeRect = new Rect(1500, 35, 350, 52);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(210, 17, 43, 53)), new Pen(new SolidColorBrush(Color.FromRgb(78, 147, 169)), 1), badgeRect, 12, 12);
        var text = new FormattedText(step, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), 20, Brushes.White, 1.0);
        // Centres the step text horizontally inside the 350-px badge: x = 1500 + (350 − text
        // width) / 2.
        dc.DrawText(text, new Point(badgeRect.X + (badgeRect.Width - text.Width) / 2, badgeRect.Y + 13));
    }

    private static void DrawScreenshotCard(DrawingContext dc, BitmapSource screenshot, double progress01)
    {
        var outer = new Rect(85, 118, 1750, 670);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)), null, new Rect(outer.X + 12, outer.Y + 16, outer.Width, outer.Height), 18, 18);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(242, 246, 248)), new Pen(new SolidColorBrush(Color.FromRgb(132, 164, 176)), 1), outer, 16, 16);
        var inner = new Rect(outer.X + 12, outer.Y + 12, outer.Width - 24, outer.Height - 24);
        // Fits the screenshot inside the 1726×646 inner area with no upscaling limit. For a
        // 1200×800 capture, scale is min(1.438, 0.8075) = 0.8075. At full zoom that gives about
        // 986×658, which the rounded clip trims by roughly 6 px at the top and bottom.
        var scale = Math.Min(inner.Width / screenshot.PixelWidth, inner.Height / screenshot.PixelHeight);
        // A small 2% push-in avoids static slides without cropping away real UI controls.
        var zoom = 1 + .018 * EaseInOut(progress01);
        var displayScale = scale * zoom;
        var displayWidth = screenshot.PixelWidth * displayScale;
        var displayHeight = screenshot.PixelHeight * displayScale;
        var imageRect = new Rect(inner.X + (inner.Width - displayWidth) / 2, inner.Y + (inner.Height - displayHeight) / 2, displayWidth, displayHeight);
        // The clip keeps the zoomed image inside the card's rounded inner rectangle, whatever the
        // screenshot's aspect ratio.
        dc.PushClip(new RectangleGeometry(inner, 10, 10));
        dc.DrawImage(screenshot, imageRect);
        dc.Pop();
    }

    private static void DrawCaptionPanel(DrawingContext dc, string title, string caption)
    {
        var panel = new Rect(85, 820, 1750, 200);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(225, 11, 31, 40)), new Pen(new SolidColorBrush(Color.FromRgb(55, 102, 119)), 1), panel, 18, 18);
        var titleText = new FormattedText(title, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), 34, Brushes.White, 1.0) { MaxTextWidth = panel.Width - 70 };
        dc.DrawText(titleText, new Point(panel.X + 34, panel.Y + 26));
        var body = new FormattedText(caption, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 24,
            new SolidColorBrush(Color.FromRgb(213, 229, 235)), 1.0)
        { MaxTextWidth = panel.Width - 70, MaxTextHeight = 92, Trimming = TextTrimming.WordEllipsis };
        dc.DrawText(body, new Point(panel.X + 34, panel.Y + 88));
    }

    private static void DrawTitleCard(DrawingContext dc, string title, string subtitle)
    {
        var main = new FormattedText(title, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), 66, Brushes.White, 1.0)
        { MaxTextWidth = 1550, TextAlignment = TextAlignment.Center };
        var sub = new FormattedText(subtitle, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 30,
            new SolidColorBrush(Color.FromRgb(205, 226, 233)), 1.0) { MaxTextWidth = 1400, TextAlignment = TextAlignment.Center };
        // Each text block is centred in its own wrap width; the x offset centres that block on the
        // frame, (1920 − 1550) / 2 = 185 for the title.
        dc.DrawText(main, new Point((Width - main.MaxTextWidth) / 2, 360));
        dc.DrawText(sub, new Point((Width - sub.MaxTextWidth) / 2, 475));
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(64, 151, 177)), null, new Rect(800, 610, 320, 8), 4, 4);
    }

    /// <summary>
    /// Quadratic ease-in-out mapping 0→0 and 1→1: 0.25 gives 0.125, 0.5 gives 0.5 and 0.75 gives
    /// 0.875, so the push-in starts and ends slowly.
    /// </summary>
    private static double EaseInOut(double value) => value < .5 ? 2 * value * value : 1 - Math.Pow(-2 * value + 2, 2) / 2;

    private static string SafeStillName(string value)
    {
        // Keeps only letters, digits, '-' and '_', with at most 42 characters, so spaces and
        // arrows vanish. "Exact means byte-for-byte exact" becomes "Exactmeansbyte-for-byteexact".
        // A title with none of these characters falls back to "scene".
        var chars = value.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').Take(42).ToArray();
        return chars.Length == 0 ? "scene" : new string(chars);
    }

    private static byte[] EncodeJpeg(BitmapSource bitmap, int quality)
    {
        // Quality is clamped to the encoder's 1–100 range; the generator always passes 90.
        var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private static void SavePng(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// One segment of the video. Screenshot is null and Step is empty for title cards. HoldSeconds
    /// × Fps gives the segment's frame count and its share of the audio.
    /// </summary>
    private sealed record Scene(
        BitmapSource? Screenshot,
        string Step,
        string Title,
        string Caption,
        int HoldSeconds,
        bool IsTitleCard = false);
}
