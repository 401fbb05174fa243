/*
 * Draws a minesweeper board from the latest MinesView and turns mouse clicks into MinesMove
 * messages. ShowGame stores each new view, redraws it, and compares it with the previous view to
 * choose a sound. Draw recomputes the cell size and grid origin, and CellAt uses those values to
 * map pointer positions back to cell indices, so hit-testing follows the most recent Draw. Click
 * and AutoStep read the same stored view to decide which moves to send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Sydatia.Core;
using Sydatia.Core.Solo;

namespace Sydatia.Client.Boards;

/// <summary>Minesweeper: open cells on left-click, flags on right-click.</summary>
public sealed class MinesBoard : SoloBoard
{
    /// <summary>
    /// Cell codes that sit beside the neighbour counts 0–8 in MinesView.Cells. Draw shows CellWrong
    /// as a crossed-out flag and CellBoom with a red mine background.
    /// </summary>
    private const int CellFlag = -2, CellClosed = -1, CellMine = 9, CellBoom = 10, CellWrong = 11;

    private MinesView v = null!;
    /// <summary>
    /// S is the cell side in pixels, and ox/oy are the grid's top-left corner; Draw writes them and
    /// CellAt reads them.
    /// </summary>
    private double S, ox, oy;
    /// <summary>
    /// Index of the cell under the pointer, or -1 for none; only the hover background uses it.
    /// </summary>
    private int hover = -1;

    public MinesBoard(MainWindow win) : base(win)
    {
        Layer.MouseLeftButtonUp += (_, e) => Click(e.GetPosition(Layer), false);
        // Marking the right-click handled stops the routed event from travelling further up the
        // element tree.
        Layer.MouseRightButtonUp += (_, e) => { Click(e.GetPosition(Layer), true); e.Handled = true; };
        Layer.MouseMove += (_, e) =>
        {
            int h = CellAt(e.GetPosition(Layer));
            // Redraws only when the hovered cell changes, not on every pointer movement.
            if (h != hover) { hover = h; Draw(); }
        };
        Layer.MouseLeave += (_, _) => { hover = -1; Draw(); };
    }

    protected override void ShowGame(StateMsg s, StateMsg? prev)
    {
        // On the first state prev is null, so before is null and no sound plays for the initial
        // board.
        var before = prev == null ? null : v;
        v = Board.ViewOf<MinesView>(s);
        Draw();
        if (before == null) return;
        if (v.Cells.Contains(CellBoom)) { Sound.Play(Sfx.ShotHit); return; }
        // Counts open cells (values 0–8) in both views. For example, 12 before and 20 now gives 8,
        // which is over 3 and plays Reel; a single newly opened cell plays Place. A visible
        // CellBoom has already taken precedence above.
        int opened = v.Cells.Count(c => c >= 0 && c <= 8) - before.Cells.Count(c => c >= 0 && c <= 8);
        if (opened > 0) Sound.Play(opened > 3 ? Sfx.Reel : Sfx.Place);
        else if (v.Flags != before.Flags) Sound.Play(Sfx.PenMark);
    }

    protected override string Status() => v == null ? ""
        : !St!.Finished ? $"Осталось мин: {v.Mines - v.Flags}"
        : St.Outcome == Outcome.Win ? "Чисто!" : "Мина…";

    protected override IEnumerable<Button> Buttons() => GiveUp(new MinesMove { Give = true });

    private static readonly Brush Closed = new LinearGradientBrush(
        Color.FromRgb(0x6B, 0x8F, 0x7C), Color.FromRgb(0x4C, 0x6E, 0x5D), 90);
    private static readonly Brush ClosedHover = new LinearGradientBrush(
        Color.FromRgb(0x80, 0xA6, 0x91), Color.FromRgb(0x5C, 0x80, 0x6D), 90);
    private static readonly Brush Opened = Hex("#E9E3D3");
    private static readonly Brush Edge = Hex("#30000000");
    private static readonly Brush Frame = new LinearGradientBrush(
        Color.FromRgb(0x7A, 0x52, 0x33), Color.FromRgb(0x3A, 0x22, 0x12), 90);
    private static readonly Brush Boom = Hex("#E5534B"), Wrong = Hex("#F2C4C1");
    /// <summary>
    /// Indexed by the neighbour count; Draw only adds text for counts 1–8, so the transparent entry
    /// at 0 is never drawn.
    /// </summary>
    private static readonly Brush[] Ink = { Brushes.Transparent, Hex("#1F5FA8"), Hex("#2E7D32"), Hex("#C62828"),
        Hex("#283593"), Hex("#6D1B1B"), Hex("#00796B"), Hex("#212121"), Hex("#616161") };

    private int CellAt(Point p)
    {
        if (v == null || S <= 0) return -1;
        // Floor rather than truncation keeps points just left of or above the grid negative. With
        // S=40, a point 3px left of ox gives -0.075, which floors to -1 and is rejected;
        // truncation would give 0.
        int cx = (int)Math.Floor((p.X - ox) / S), cy = (int)Math.Floor((p.Y - oy) / S);
        return cx >= 0 && cy >= 0 && cx < v.W && cy < v.H ? cy * v.W + cx : -1;
    }

    private void Click(Point p, bool flag)
    {
        if (St is not { Finished: false } || v == null) return;
        int i = CellAt(p);
        if (i < 0) return;
        int c = v.Cells[i];
        if (flag)
        {
            // Right-clicks are sent for closed and flagged cells, whose codes are negative; opened
            // cells are ignored.
            if (c >= 0) return;
            Send(new MinesMove { Cell = i, Flag = true });
        }
        else
        {
            // Left-clicks on flags and on open zero cells are dropped. Any other value, including
            // a numbered cell, is sent.
            if (c != CellFlag && c != 0) Send(new MinesMove { Cell = i });
        }
    }

    public override void AutoStep(Random rng)
    {
        if (St is not { Finished: false } || v == null) return;
        // Picks a uniformly random closed cell and skips flagged ones; sends nothing once no
        // closed cells remain.
        var closed = Enumerable.Range(0, v.Cells.Length).Where(i => v.Cells[i] == CellClosed).ToList();
        if (closed.Count > 0) Send(new MinesMove { Cell = closed[rng.Next(closed.Count)] });
    }

    protected override void Draw()
    {
        double w = Layer.ActualWidth, h = Layer.ActualHeight;
        // Below 50px in either dimension nothing is redrawn, and S, ox and oy keep their previous
        // values.
        if (w < 50 || h < 50 || v == null) return;
        Layer.Children.Clear();
        // Reserves 80px across and 190px down, caps the cell at 44px and floors it to whole
        // pixels. With a 800×700 layer and a 16×16 grid, 720/16=45 and 510/16=31.875, giving S=31.
        S = Math.Floor(Math.Min(Math.Min((w - 80) / v.W, (h - 70 - 90 - 30) / v.H), 44));
        ox = Math.Round((w - S * v.W) / 2);
        // Centres the grid vertically between a 70px top band and a 90px bottom band. With h=700
        // and a 496px grid, oy = 70 + (540−496)/2 = 92.
        oy = Math.Round(70 + (h - 70 - 90 - S * v.H) / 2);

        // The frame extends 14px beyond the grid on every side.
        var frame = new Border { Width = S * v.W + 28, Height = S * v.H + 28, Background = Frame,
            CornerRadius = new CornerRadius(10), IsHitTestVisible = false,
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = 0.5 } };
        Canvas.SetLeft(frame, ox - 14); Canvas.SetTop(frame, oy - 14); Layer.Children.Add(frame);

        bool active = St is { Finished: false };
        for (int i = 0; i < v.Cells.Length; i++)
        {
            int c = v.Cells[i];
            double cx = ox + i % v.W * S, cy = oy + (i / v.W) * S;
            // CellBoom and CellWrong also count as open here, but the switch below tests them
            // first and gives them their own backgrounds.
            bool isOpen = c != CellFlag && c != CellClosed && c != CellMine;
            // Each cell is S−1 wide and offset by 0.5, which leaves a 1px gap between neighbours.
            var cell = new Border { Width = S - 1, Height = S - 1, IsHitTestVisible = false,
                CornerRadius = new CornerRadius(Math.Max(2, S * 0.12)),
                Background = c switch
                {
                    CellBoom => Boom,
                    CellWrong => Wrong,
                    _ when isOpen => Opened,
                    _ when active && i == hover => ClosedHover,
                    _ => Closed,
                },
                BorderBrush = Edge, BorderThickness = new Thickness(isOpen ? 0.5 : 0) };
            Canvas.SetLeft(cell, cx + 0.5); Canvas.SetTop(cell, cy + 0.5); Layer.Children.Add(cell);
            if (c >= 1 && c <= 8)
                cell.Child = new TextBlock { Text = c.ToString(), FontSize = S * 0.58, FontWeight = FontWeights.Bold,
                    Foreground = Ink[c], HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center };
            else if (c == CellMine || c == CellBoom)
                cell.Child = MineMark(S);
            else if (c == CellFlag || c == CellWrong)
                cell.Child = FlagMark(S, c == CellWrong);
        }
    }

    private static FrameworkElement MineMark(double s)
    {
        var c = new Canvas { Width = s, Height = s };
        // The ball's diameter is 0.48 s; four spokes at 0°, 45°, 90° and 135° each span 0.68 s
        // across the centre.
        double r = s * 0.48;
        for (int k = 0; k < 4; k++)
        {
            double a = k * Math.PI / 4;
            c.Children.Add(new Line { X1 = s / 2 - Math.Cos(a) * s * 0.34, Y1 = s / 2 - Math.Sin(a) * s * 0.34,
                X2 = s / 2 + Math.Cos(a) * s * 0.34, Y2 = s / 2 + Math.Sin(a) * s * 0.34,
                Stroke = Brushes.Black, StrokeThickness = Math.Max(1.5, s * 0.06) });
        }
        var b = new System.Windows.Shapes.Ellipse { Width = r, Height = r,
            Fill = new RadialGradientBrush(Color.FromRgb(0x77, 0x77, 0x77), Colors.Black) { GradientOrigin = new(0.35, 0.3) } };
        Canvas.SetLeft(b, (s - r) / 2); Canvas.SetTop(b, (s - r) / 2); c.Children.Add(b);
        return c;
    }

    private static FrameworkElement FlagMark(double s, bool wrong)
    {
        var c = new Canvas { Width = s, Height = s };
        double x = s * 0.38;
        c.Children.Add(new Line { X1 = x, Y1 = s * 0.2, X2 = x, Y2 = s * 0.8,
            Stroke = Hex("#2A2A2A"), StrokeThickness = Math.Max(1.5, s * 0.07) });
        c.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(string.Create(CultureInfo.InvariantCulture,
                $"M{x},{s * .2} L{s * .78},{s * .35} L{x},{s * .5} Z")),
            Fill = Hex("#E5534B"),
        });
        c.Children.Add(new Line { X1 = s * .26, Y1 = s * .8, X2 = s * .56, Y2 = s * .8,
            Stroke = Hex("#2A2A2A"), StrokeThickness = Math.Max(1.5, s * 0.07) });
        // A wrong flag is overlaid with an X running from 20% to 80% of the cell.
        if (wrong)
            c.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(string.Create(CultureInfo.InvariantCulture,
                    $"M{s * .2},{s * .2} L{s * .8},{s * .8} M{s * .8},{s * .2} L{s * .2},{s * .8}")),
                Stroke = Hex("#2A2A2A"), StrokeThickness = Math.Max(1.5, s * 0.06),
            });
        return c;
    }
}
