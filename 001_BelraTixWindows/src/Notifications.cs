using System.Collections.Concurrent;
using Microsoft.Toolkit.Uwp.Notifications;

namespace BelraTix.Windows;

// Windows toast notifications, through the toolkit's compat layer for desktop apps. Each toast
// carries its own id, so a click finds the callback it was shown with; a button passes its
// argument back, a click on the body passes null.
internal static class Notifications
{
    public sealed record Button(string Content, string Argument);

    private static string? _logo;
    private static int _last;
    private static readonly ConcurrentDictionary<string, Action<string?>> Pending = new();

    private static bool _listening;

    // Clicks arrive on a pool thread; the callbacks marshal for themselves.
    private static void Listen()
    {
        if (_listening) return;
        ToastNotificationManagerCompat.OnActivated += e =>
        {
            var arguments = ToastArguments.Parse(e.Argument);
            if (!arguments.TryGetValue("id", out var id) || !Pending.TryRemove(id, out var activated)) return;
            activated(arguments.TryGetValue("action", out var action) ? action : null);
        };
        _listening = true;
    }

    /// The logo every toast shows; a real file, since the OS reads it by path. Without it
    /// toasts show without a logo.
    public static void Register(string logoPngPath) => _logo = logoPngPath;

    /// False when the OS notification couldn't be shown, so the caller can fall back.
    /// A tag replaces the earlier toast with the same tag and group; the toast goes from
    /// the Action Center once expiresAfter has passed.
    public static bool Show(string title, string body, string? imagePath, Action<string?> activated,
        List<Button>? buttons, TimeSpan? expiresAfter, string? tag, string? group)
    {
        // A toast that replaces one by tag takes over its id, and so its place in Pending.
        var id = tag != null ? $"{group}/{tag}" : Interlocked.Increment(ref _last).ToString();
        try
        {
            Listen();
            var toast = new ToastContentBuilder().AddArgument("id", id).AddText(title);
            if (body.Length > 0) toast.AddText(body);
            if (_logo != null) toast.AddAppLogoOverride(new Uri(_logo));
            if (imagePath != null) toast.AddInlineImage(new Uri(imagePath));
            foreach (var button in buttons ?? [])
                toast.AddButton(new ToastButton().SetContent(button.Content)
                    .AddArgument("id", id).AddArgument("action", button.Argument));
            Pending[id] = activated;
            toast.Show(shown =>
            {
                if (tag != null) shown.Tag = tag;
                if (group != null) shown.Group = group;
                if (expiresAfter is { } expiry) shown.ExpirationTime = DateTimeOffset.Now + expiry;
            });
            return true;
        }
        catch
        {
            Pending.TryRemove(id, out _);
            return false;
        }
    }
}
