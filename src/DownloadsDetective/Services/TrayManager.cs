/*
 * Puts an icon in the Windows notification area with an open and an exit entry. The menu items and
 * a double-click run the given callbacks synchronously on the WPF application's dispatcher.
 * ShowBalloon shows short notices, and Dispose hides and releases the icon.
 */
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace DownloadsDetective.Services;

public sealed class TrayManager : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly Action _open;
    private readonly Action _exit;

    public TrayManager(Action open, Action exit)
    {
        _open = open;
        _exit = exit;
        // Looks first for the icon next to the executable, then in an Assets subfolder, and
        // otherwise extracts the process's own icon.
        string? iconPath = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "DownloadsDetective.ico"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "DownloadsDetective.ico")
        }.FirstOrDefault(File.Exists);

        Icon? icon = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(iconPath)) icon = new Icon(iconPath);
            else if (!string.IsNullOrWhiteSpace(Environment.ProcessPath)) icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath);
        }
        catch { /* Icon loading is cosmetic; the fallback below guarantees the tray loads. */ }

        // SystemIcons.Application is used when every load attempt failed, so the tray entry always
        // has an icon.
        _icon = new NotifyIcon
        {
            Text = "Downloads Detective",
            Visible = true,
            Icon = icon ?? SystemIcons.Application
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Downloads Detective", null, (_, _) => System.Windows.Application.Current.Dispatcher.Invoke(_open));
        menu.Items.Add("Exit", null, (_, _) => System.Windows.Application.Current.Dispatcher.Invoke(_exit));
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => System.Windows.Application.Current.Dispatcher.Invoke(_open);
    }

    public void ShowBalloon(string title, string text)
    {
        // The argument asks for a 3000 ms display, and any failure to show the balloon is ignored.
        try { _icon.BalloonTipTitle = title; _icon.BalloonTipText = text; _icon.ShowBalloonTip(3000); }
        catch { /* Tray notifications are cosmetic. */ }
    }

    /// <summary>
    /// The icon is hidden before disposal so it is removed from the notification area.
    /// </summary>
    public void Dispose() { _icon.Visible = false; _icon.Dispose(); }
}
