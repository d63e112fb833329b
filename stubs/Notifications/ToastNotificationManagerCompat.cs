// Stand-in for the Windows toast host. The net10.0 build of Microsoft.Toolkit.Uwp.Notifications has the toast
// builder but not the members that hand a toast to Windows; these are those members only, compiled into the app
// (everything else comes from the real package). A toast is "shown" by writing its text lines to standard output.
namespace Microsoft.Toolkit.Uwp.Notifications;

public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

public sealed class ToastNotificationActivatedEventArgsCompat
{
    public string Argument { get; init; } = "";
}

public static class ToastNotificationManagerCompat
{
    /// <summary>Raised when a toast or one of its buttons is clicked; here only <see cref="Activate"/> raises it.</summary>
    public static event OnActivated? OnActivated;

    public static ToastNotificationHistoryCompat History { get; } = new();

    /// <summary>A click on a toast whose arguments are <paramref name="argument"/> (a test's own call).</summary>
    public static void Activate(string argument) =>
        OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat { Argument = argument });
}

public sealed class ToastNotificationHistoryCompat
{
    private readonly List<IReadOnlyList<string>> _shown = new();

    /// <summary>The text lines of each toast shown and not cleared, oldest first.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Shown { get { lock (_shown) return _shown.ToList(); } }

    internal void Add(IReadOnlyList<string> lines) { lock (_shown) _shown.Add(lines); }

    public void Clear() { lock (_shown) _shown.Clear(); }
}

public static class ToastContentBuilderExtensions
{
    public static void Show(this ToastContentBuilder builder)
    {
        var lines = builder.GetToastContent().Visual.BindingGeneric.Children
            .OfType<AdaptiveText>().Select(t => (string)t.Text ?? "").ToList();
        ToastNotificationManagerCompat.History.Add(lines);
        Console.WriteLine("[toast] " + string.Join(" | ", lines));
    }
}
