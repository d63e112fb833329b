using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PVersion.Desktop.Services;

/// <summary>
/// The console's help guide: entries that describe a problem, its steps and the action that fixes it.
/// The last guide fetched is kept in <see cref="AppSettings.Dir"/>, so it also answers when the console can't.
/// </summary>
public sealed class Guide
{
    public sealed class Entry
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("explanation")] public string Explanation { get; set; } = "";
        [JsonPropertyName("steps")] public string Steps { get; set; } = "";
        /// <summary>Words and error texts the entry answers to, beside its title.</summary>
        [JsonPropertyName("keywords")] public List<string> Keywords { get; set; } = new();
        [JsonPropertyName("action")] public string? Action { get; set; }
        [JsonPropertyName("action_label")] public string? ActionLabel { get; set; }

        [JsonIgnore] public bool HasAction => !string.IsNullOrEmpty(Action);

        /// <summary>Steps one per line, numbered.</summary>
        [JsonIgnore] public string StepsPretty => string.Join("\n", Steps
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select((s, i) => $"{i + 1}. {s}"));
    }

    public sealed record Hit(Entry Entry, double Score);

    private readonly ConsoleClient _console;

    private static string CacheFile => Path.Combine(AppSettings.Dir, "guide.json");

    public List<Entry> Entries { get; private set; } = new();
    public Dictionary<string, string> Actions { get; private set; } = new();

    public Guide(ConsoleClient console)
    {
        _console = console;
        try
        {
            if (File.Exists(CacheFile))
                Use(JsonSerializer.Deserialize<ConsoleClient.GuidePayload>(File.ReadAllText(CacheFile)));
        }
        catch (Exception e) { AppLog.Write("Rehber okunamadı: " + e.Message); }
    }

    public async Task Refresh(CancellationToken ct)
    {
        var g = await _console.GetGuide(ct);
        Use(g);
        Directory.CreateDirectory(AppSettings.Dir);
        await File.WriteAllTextAsync(CacheFile, JsonSerializer.Serialize(g), ct);
    }

    private void Use(ConsoleClient.GuidePayload? g)
    {
        if (g is null) return;
        Entries = g.Entries;
        Actions = g.Actions;
    }

    public string LabelFor(Entry e) =>
        e.ActionLabel is { Length: > 0 } l ? l
        : e.Action != null && Actions.TryGetValue(e.Action, out var a) ? a
        : L.T("Uygula");

    /// <summary>
    /// The entries whose words the question shares, best first. A score is the share of the question's
    /// words found in the entry; a word found in the title or keywords counts double.
    /// </summary>
    public List<Hit> Match(string question, int max = 6)
    {
        var words = Words(question).Distinct().ToList();
        if (words.Count == 0) return new();
        var hits = new List<Hit>();
        foreach (var e in Entries)
        {
            var head = Words(e.Title + " " + string.Join(" ", e.Keywords)).ToHashSet();
            var body = Words(e.Explanation + " " + e.Steps).ToHashSet();
            var score = words.Sum(w => head.Any(h => Like(h, w)) ? 2.0 : body.Any(b => Like(b, w)) ? 1.0 : 0.0) / (2.0 * words.Count);
            if (score > 0) hits.Add(new Hit(e, score));
        }
        return hits.OrderByDescending(h => h.Score).Take(max).ToList();
    }

    /// <summary>Same word, or one is the other with a suffix (Turkish adds endings: "parola" / "parolam").</summary>
    private static bool Like(string a, string b) =>
        a == b || a.Length >= 4 && b.Length >= 4 && (a.StartsWith(b, StringComparison.Ordinal) || b.StartsWith(a, StringComparison.Ordinal));

    private static IEnumerable<string> Words(string text)
    {
        var folded = Fold(text);
        var sb = new StringBuilder();
        foreach (var c in folded + " ")
        {
            if (char.IsLetterOrDigit(c)) { sb.Append(c); continue; }
            if (sb.Length >= 3) yield return sb.ToString();
            sb.Clear();
        }
    }

    /// <summary>Lower case without accents, so "Şifre", "sifre" and "ŞİFRE" are one word.</summary>
    private static string Fold(string text)
    {
        var lower = text.Replace('İ', 'i').Replace('I', 'ı').ToLower(CultureInfo.GetCultureInfo("tr-TR")).Replace('ı', 'i');
        var sb = new StringBuilder();
        foreach (var c in lower.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }
}
