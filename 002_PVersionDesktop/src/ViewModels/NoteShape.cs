using System.Text.Json;
using System.Text.Json.Serialization;

namespace PVersion.Desktop.ViewModels;

/// <summary>
/// The mark a review note draws on a picture: a box ("rect"), an arrow or a freehand line ("pen"). Coordinates are
/// fractions of the picture's width and height (0..1), so a mark fits the picture at any size. Stored with the note as JSON.
/// </summary>
public sealed class NoteShape
{
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault };

    [JsonPropertyName("type")] public string Type { get; set; } = "rect";
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("w")] public double W { get; set; }
    [JsonPropertyName("h")] public double H { get; set; }
    [JsonPropertyName("x1")] public double X1 { get; set; }
    [JsonPropertyName("y1")] public double Y1 { get; set; }
    [JsonPropertyName("x2")] public double X2 { get; set; }
    [JsonPropertyName("y2")] public double Y2 { get; set; }
    [JsonPropertyName("points")] public List<double[]>? Points { get; set; }

    /// <summary>The point the note's number sits on: a box's corner, an arrow's tip, a line's start.</summary>
    [JsonIgnore]
    public (double X, double Y) Anchor => Type switch
    {
        "arrow" => (X2, Y2),
        "pen" when Points is { Count: > 0 } => (Points[0][0], Points[0][1]),
        _ => (X, Y),
    };

    /// <summary>The box between two corners dragged in any direction.</summary>
    public static NoteShape Box(double x1, double y1, double x2, double y2) => new()
    {
        Type = "rect", X = Math.Min(x1, x2), Y = Math.Min(y1, y2), W = Math.Abs(x2 - x1), H = Math.Abs(y2 - y1),
    };

    /// <summary>The shape stored with a note; null for a note without one or a shape this version doesn't know.</summary>
    public static NoteShape? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var s = JsonSerializer.Deserialize<NoteShape>(json);
            return s?.Type is "rect" or "arrow" or "pen" ? s : null;
        }
        catch (JsonException) { return null; }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}
