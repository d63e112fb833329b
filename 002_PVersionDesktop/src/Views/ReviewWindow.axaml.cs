using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using PVersion.Desktop.ViewModels;

namespace PVersion.Desktop.Views;

public partial class ReviewWindow : Window
{
    private ReviewViewModel? _vm;
    private Point? _start;
    private List<double[]>? _pen;

    // Red for unresolved, amber for the selected note, grey once resolved,
    // blue for the mark still being drawn.
    private static readonly IBrush Red = new SolidColorBrush(Color.Parse("#EF4444"));
    private static readonly IBrush Amber = new SolidColorBrush(Color.Parse("#F59E0B"));
    private static readonly IBrush Grey = new SolidColorBrush(Color.Parse("#94A3B8"));
    private static readonly IBrush Blue = new SolidColorBrush(Color.Parse("#3B82F6"));

    public ReviewWindow()
    {
        InitializeComponent();
        Ink.PointerPressed += OnPressed;
        Ink.PointerMoved += OnMoved;
        Ink.PointerReleased += OnReleased;

        // Numbers sit next to a point — re-place them once the layout settles
        // after a resize rather than hard-coding where the point is.
        Box.SizeChanged += (_, _) => Dispatcher.UIThread.Post(PlaceNumbers);
        // The view model is closed with the window. Its handlers are removed only when the
        // DataContext changes.
        Closed += (_, _) => _vm?.Close();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unhooks the previous view model first, so a swapped DataContext doesn't keep redrawing
        // this window.
        if (_vm != null)
        {
            _vm.ShapesChanged -= Draw;
            _vm.PropertyChanged -= OnVmChanged;
        }
        _vm = DataContext as ReviewViewModel;
        if (_vm == null) return;

        _vm.ShapesChanged += Draw;
        _vm.PropertyChanged += OnVmChanged;
        SizeStage();
        Draw();
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The screenshot lands after a while, so the stage is sized then.
        if (e.PropertyName == nameof(ReviewViewModel.Picture))
        {
            SizeStage();
            Draw();
        }
    }

    // The stage is the picture's own cells at the picture's own size, so a
    // notation lands where it was drawn. The Viewbox scales the whole thing
    // to the window from here.
    private void SizeStage()
    {
        if (_vm?.Picture is not { } bitmap) return;
        Stage.Width = bitmap.Size.Width;
        Stage.Height = bitmap.Size.Height;
    }

    /// <summary>
    /// Falls back to 1 before the picture arrives, so dividing by W or H never divides by zero.
    /// </summary>
    private double W => Stage.Width > 0 ? Stage.Width : 1;
    private double H => Stage.Height > 0 ? Stage.Height : 1;

    /// <summary>
    /// Marks are stored as fractions of the stage, clamped to 0..1, so a drag that leaves the
    /// picture pins to its edge. On a 1920-wide stage, x = 960 becomes 0.5.
    /// </summary>
    private (double X, double Y) Norm(Point p)
        => (Math.Clamp(p.X / W, 0, 1), Math.Clamp(p.Y / H, 0, 1));

    // ───────────────────────────────────────────────────────────── drawing in

    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm == null || !_vm.CanDraw || !e.GetCurrentPoint(Ink).Properties.IsLeftButtonPressed) return;
        var p = e.GetPosition(Ink);
        _start = p;
        // A pen stroke starts with the press point itself, so even a short drag has two points
        // once it moves 4 pixels.
        _pen = _vm.Tool == "pen" ? new List<double[]> { Pair(Norm(p)) } : null;
        // Capture keeps moves and the release coming to Ink when the pointer leaves the canvas
        // mid-drag.
        e.Pointer.Capture(Ink);
        e.Handled = true;
    }

    private void OnMoved(object? sender, PointerEventArgs e)
    {
        if (_vm == null || _start is not { } from) return;
        var p = e.GetPosition(Ink);
        var (x1, y1) = Norm(from);
        var (x2, y2) = Norm(p);

        if (_vm.Tool == "arrow")
        {
            _vm.Draft = new NoteShape { Type = "arrow", X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
        }
        else if (_vm.Tool == "pen")
        {
            // A stroke is capped at 600 points. Moves past that are dropped, but the stroke keeps
            // what it already has.
            if (_pen is { } pen && pen.Count < 600)
            {
                // A new point only when the pointer has moved a few pixels —
                // a freehand drag otherwise reports a flood of tiny movements.
                var last = pen[^1];
                // Distance is measured in stage pixels (Manhattan), not in fractions, so the
                // 4-pixel step means the same on any picture size.
                if (Math.Abs(last[0] - x2) * W + Math.Abs(last[1] - y2) * H >= 4)
                {
                    pen.Add(Pair((x2, y2)));
                    // The draft gets a copy of the list, so later additions to _pen don't change a
                    // shape the view model already holds.
                    _vm.Draft = new NoteShape { Type = "pen", Points = pen.ToList() };
                }
            }
        }
        else
        {
            _vm.Draft = NoteShape.Box(x1, y1, x2, y2);
        }
    }

    private void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release with no matching press (right button, drawing disabled) is ignored, so the
        // existing draft survives.
        if (_vm == null || _start == null) return;
        _start = null;
        e.Pointer.Capture(null);

        var shape = _vm.Draft;
        // A draft too small to see is dropped on release. Larger drafts stay for the note that
        // will be attached.
        if (shape != null && TooSmall(shape)) _vm.Draft = null;
    }

    // A click isn't a mark — and a one-pixel rectangle is an invisible note.
    private bool TooSmall(NoteShape d) => d.Type switch
    {
        "rect" => d.W * W < 6 || d.H * H < 6,
        "arrow" => Math.Abs(d.X2 - d.X1) * W + Math.Abs(d.Y2 - d.Y1) * H < 10,
        "pen" => d.Points is not { Count: >= 2 },
        _ => true,
    };

    /// <summary>
    /// Rounding to 4 places keeps stored coordinates short; on a 10,000-pixel picture that is still
    /// one-pixel precision.
    /// </summary>
    private static double[] Pair((double X, double Y) p) => [Math.Round(p.X, 4), Math.Round(p.Y, 4)];

    // ─────────────────────────────────────────────────────────────── drawing

    private void Draw()
    {
        // Every redraw rebuilds the whole layer from the notes and draft, so nothing stale from a
        // removed note remains.
        Ink.Children.Clear();
        if (_vm is not { Picture: not null }) return;

        // Stroke width relative to the picture, so a mark drawn on a large
        // screenshot doesn't read as a hairline once it is scaled down.
        double thick = Math.Max(2, Math.Max(W, H) / 320.0);

        foreach (var row in _vm.Notes)
        {
            // Notes without a shape, or not on this picture, are skipped here and in PlaceNumbers
            // alike, so each number has a mark.
            if (!_vm.OnPicture(row) || row.Shape is not { } sh) continue;
            Add(sh, BrushOf(row), thick, false);
        }
        if (_vm.Draft is { } draft) Add(draft, Blue, thick, true);

        // Re-place the numbers once the layout has settled.
        Dispatcher.UIThread.Post(PlaceNumbers);
    }

    private IBrush BrushOf(ReviewViewModel.NoteRow row)
    {
        // Selection wins over the resolved state, so a resolved note still turns amber when
        // selected.
        if (ReferenceEquals(row, _vm?.SelectedNote)) return Amber;
        return row.Resolved ? Grey : Red;
    }

    private void Add(NoteShape sh, IBrush brush, double thick, bool dashed)
    {
        var dash = dashed ? new Avalonia.Collections.AvaloniaList<double> { 3, 2 } : null;

        switch (sh.Type)
        {
            case "rect":
            {
                var r = new Rectangle
                {
                    Width = Math.Max(1, sh.W * W),
                    Height = Math.Max(1, sh.H * H),
                    Stroke = brush,
                    StrokeThickness = thick,
                    StrokeDashArray = dash,
                };
                Canvas.SetLeft(r, sh.X * W);
                Canvas.SetTop(r, sh.Y * H);
                Ink.Children.Add(r);
                break;
            }
            case "arrow":
            {
                double x1 = sh.X1 * W, y1 = sh.Y1 * H, x2 = sh.X2 * W, y2 = sh.Y2 * H;
                Ink.Children.Add(new Line
                {
                    StartPoint = new Point(x1, y1), EndPoint = new Point(x2, y2),
                    Stroke = brush, StrokeThickness = thick,
                    StrokeDashArray = dash, StrokeLineCap = PenLineCap.Round,
                });
                // The head is a filled triangle at the tip, turned to the
                // shaft's angle.
                double angle = Math.Atan2(y2 - y1, x2 - x1);
                // Each side of the head is five stroke widths long, opened ±0.45 rad (about 26°)
                // from the shaft.
                double head = thick * 5;
                Ink.Children.Add(new Polygon
                {
                    Fill = brush,
                    Points = new[]
                    {
                        new Point(x2, y2),
                        new Point(x2 - head * Math.Cos(angle - 0.45), y2 - head * Math.Sin(angle - 0.45)),
                        new Point(x2 - head * Math.Cos(angle + 0.45), y2 - head * Math.Sin(angle + 0.45)),
                    },
                });
                break;
            }
            case "pen" when sh.Points is { Count: >= 2 }:
                Ink.Children.Add(new Polyline
                {
                    Points = sh.Points.Select(p => new Point(p[0] * W, p[1] * H)).ToList(),
                    Stroke = brush, StrokeThickness = thick,
                    StrokeDashArray = dash,
                    StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
                });
                break;
        }
    }

    // The number sits on the point the note points at, on a layer outside the
    // Viewbox, so it keeps its size however the picture is scaled.
    private void PlaceNumbers()
    {
        Numbers.Children.Clear();
        if (_vm?.Picture == null) return;
        foreach (var row in _vm.Notes)
        {
            if (!_vm.OnPicture(row) || row.Shape is not { } sh) continue;
            var (ax, ay) = sh.Anchor;
            // Stage coordinates are translated through the Viewbox's scaling into the Numbers
            // layer. A null result means the two aren't connected yet, and that note is skipped.
            var stage = Stage.TranslatePoint(new Point(ax * W, ay * H), Numbers);
            if (stage is not { } at) continue;
            var bubble = new Grid { Width = 22, Height = 22 };
            bubble.Children.Add(new Ellipse
            {
                Fill = BrushOf(row),
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
            });
            bubble.Children.Add(new TextBlock
            {
                Text = row.Number.ToString(),
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize = 11,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            });
            // Centers the 22-pixel bubble on the point, but keeps it inside the layer so numbers
            // near an edge stay whole.
            Canvas.SetLeft(bubble, Math.Clamp(at.X - 11, 0, Math.Max(0, Numbers.Bounds.Width - 22)));
            Canvas.SetTop(bubble, Math.Clamp(at.Y - 11, 0, Math.Max(0, Numbers.Bounds.Height - 22)));
            Numbers.Children.Add(bubble);
        }
    }
}
