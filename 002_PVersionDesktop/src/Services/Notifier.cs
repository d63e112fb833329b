using System;
using Microsoft.Toolkit.Uwp.Notifications;

namespace PVersion.Desktop.Services;

/// <summary>
/// Toast notifications. They exist for conditions that need attention:
///
///   - An update is ready
///   - Work has been produced that has not left this computer
///   - A possible conflict
///   - A new project
///   - Someone is waiting for a file that is held here
/// </summary>
public static class Notifier
{
    /// <summary>
    /// Checked at each call, so turning it off suppresses new toasts but leaves ones already shown
    /// in place.
    /// </summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Subscribes to toast activation. The handler receives the "action" argument of the
    /// clicked toast or button, or "open" when there is none.
    /// </summary>
    public static void Listen(Action<string> onAction) =>
        ToastNotificationManagerCompat.OnActivated += (e) =>
        {
            var args = ToastArguments.Parse(e.Argument);
            // Clicking the toast body carries the ActionOpen argument added to each builder, so
            // the fallback is reached only when no action argument arrives at all.
            onAction(args.TryGetValue("action", out var a) ? a : ActionOpen);
        };

    public const string ActionUpdate = "update";
    public const string ActionOpen = "open";
    public const string ActionSend = "send";

    /// <summary>
    /// Announces an available update.
    /// </summary>
    /// <param name="changelogUrl">
    /// Present only when the release note has a dedicated page.
    /// Omitted entirely when absent rather than put up a dead button.
    /// </param>
    public static void UpdateReady(string title, string detail, string? changelogUrl = null)
    {
        if (!Enabled)
        {
            return;
        }

        try
        {
            var t = new ToastContentBuilder()
                .AddArgument("action", ActionOpen)
                .AddText(title)
                .AddText(detail)
                .AddButton(new ToastButton().SetContent(L.T("Şimdi güncelle")).AddArgument("action", ActionUpdate));

            if (changelogUrl != null)
            {
                // new Uri throws on a malformed link; the catch below then drops the whole toast,
                // not just this button.
                t.AddButton(new ToastButton().SetContent(L.T("Neler değişti?")).SetProtocolActivation(new Uri(changelogUrl)));
            }

            // Dismiss activation closes the toast without raising OnActivated, so "Sonra" never
            // reaches the Listen handler.
            t.AddButton(new ToastButton().SetContent(L.T("Sonra")).SetDismissActivation())
                .Show();
        }
        catch
        {
            // Notification support varies; never let this take the app down.
        }
    }

    public static void UnsentWork(int count)
    {
        if (!Enabled)
        {
            return;
        }

        try
        {
            new ToastContentBuilder()
                .AddArgument("action", ActionOpen)
                .AddText(L.T("Gönderilmemiş {0} dosya var", count))
                .AddText(L.T("Sunucuya gitmeyen iş yalnızca bu bilgisayarda. Tepsideki simgeden Sunucuya gönder'e basabilirsin."))
                .AddButton(new ToastButton().SetContent(L.T("Şimdi gönder")).AddArgument("action", ActionSend))
                .AddButton(new ToastButton().SetContent(L.T("Sonra")).SetDismissActivation())
                .Show();
        }
        catch { }
    }

    public static void Conflict(string text)
    {
        if (!Enabled)
        {
            return;
        }

        try
        {
            new ToastContentBuilder()
                .AddArgument("action", ActionOpen)
                .AddText(L.T("Çakışma olabilir"))
                .AddText(text)
                .Show();
        }
        catch { }
    }

    /// <summary>
    /// Announces a new project.
    /// </summary>
    public static void NewProject(string text)
    {
        if (!Enabled)
        {
            return;
        }

        try
        {
            new ToastContentBuilder()
                .AddArgument("action", ActionOpen)
                .AddText(L.T("Yeni proje"))
                .AddText(text)
                .Show();
        }
        catch { }
    }

    public static void Waiting(string who, string file)
    {
        if (!Enabled)
        {
            return;
        }

        try
        {
            new ToastContentBuilder()
                .AddArgument("action", ActionOpen)
                .AddText(L.T("{0} bekliyor: {1}", who, file))
                .AddText(L.T("Dosya sende. Bitince Sunucuya gönder; gönderince ona geçer."))
                .AddButton(new ToastButton().SetContent(L.T("Şimdi gönder")).AddArgument("action", ActionSend))
                .AddButton(new ToastButton().SetContent(L.T("Tamam")).SetDismissActivation())
                .Show();
        }
        catch { }
    }

    public static void Clear()
    {
        // Removes this app's toasts from the notification history; failures are ignored like every
        // other toast call here.
        try { ToastNotificationManagerCompat.History.Clear(); } catch { }
    }
}
