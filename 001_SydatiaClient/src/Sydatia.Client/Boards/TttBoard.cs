/*
 * Renders a two-player board from one TttView in one of two modes: a paper grid with crosses and
 * noughts, or a gravity rack where a piece lands in the lowest empty cell of a column. Show stores
 * the newest StateMsg and view, redraws, and picks sounds by comparing against the previous view.
 * Mouse handlers map positions through CellAt using the S, ox and oy computed by the last Draw, so
 * hit testing depends on a prior layout pass. Moves leave through Send as TttMove, from clicks or
 * from AutoStep. Each Draw clears and rebuilds both canvases; hover redraws pass a null previous
 * view so entry animations do not replay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Sydatia.Core;
using Sydatia.Core.Boards;

namespace Sydatia.Client.Boards;

public sealed class TttBoard : Board
{
    static readonly Brush Paper = Hex("#F7F3E8");
    static readonly Brush GridLine = Hex("#9DB8D6");
    static readonly Brush CrossInk = Hex("#C0392B");
    static readonly Brush NoughtInk = Hex("#1F5FA8");
    /// <summary>
    /// The gradient origin sits up and left of centre, giving the pieces a highlight; in rack mode
    /// cells holding 1 use Red and other pieces Yellow.
    /// </summary>
    static readonly Brush Red = new RadialGradientBrush(Color.FromRgb(0xFF, 0x6B, 0x5E), Color.FromRgb(0xC0, 0x22, 0x1A)) { GradientOrigin = new Point(.35, .3) };
    static readonly Brush Yellow = new RadialGradientBrush(Color.FromRgb(0xFF, 0xE8, 0x70), Color.FromRgb(0xE0, 0xA8, 0x10)) { GradientOrigin = new Point(.35, .3) };
    static readonly Brush Rack = new LinearGradientBrush(Color.FromRgb(0x2F, 0x6F, 0xD8), Color.FromRgb(0x1C, 0x46, 0x9A), 90);
    static readonly Brush Hole = Hex("#14432F");

    /// <summary>
    /// layer holds the board graphics and takes all mouse input; ui holds seat boxes and the hint
    /// and is added second, so it renders above layer.
    /// </summary>
    readonly Canvas layer, ui = new();
    StateMsg? st;
    TttView? v;
    /// <summary>
    /// S is the cell size in pixels and ox, oy the grid's top-left corner; Draw sets them and
    /// CellAt, DrawRack, DrawPaper and Mark read them.
    /// </summary>
    double S, ox, oy;
    /// <summary>
    /// A column index in gravity mode and a cell index otherwise; -1 means nothing is hovered.
    /// </summary>
    int hover = -1;

    public TttBoard(MainWindow win) : base(win)
    {
        layer = new Canvas { Background = Brushes.Transparent };
        Children.Add(layer);
        Children.Add(ui);
        layer.SizeChanged += (_, _) => Draw(null);
        layer.MouseLeftButtonDown += (_, e) => Click(e.GetPosition(layer));
        // Redraws only when the hovered cell or column changes, not on every mouse move.
        layer.MouseMove += (_, e) => { var c = CellAt(e.GetPosition(layer)); if (c != hover) { hover = c; Draw(null); } };
        layer.MouseLeave += (_, _) => { hover = -1; Draw(null); };
    }

    /// <summary>
    /// True only while the game is unfinished, a view exists and the view's Turn is this client's
    /// seat.
    /// </summary>
    bool MyTurn => st is { Finished: false } && v is { } t && t.Turn == st.You;

    public override void Show(StateMsg s, StateMsg? prev)
    {
        // pv stays null when there is no previous state, so the first Show neither animates the
        // newest piece nor plays a move sound.
        var pv = prev is null ? null : v;
        st = s; v = ViewOf<TttView>(s);
        Draw(pv);
        // A changed Last index signals a new move since the previous view.
        if (pv is not null && v.Last != pv.Last) Sound.Play(v.Gravity ? Sfx.Land : Sfx.Tick);
        // The turn sound plays only when the turn has just passed to this seat, or on the first
        // Show.
        if (MyTurn && (pv is null || pv.Turn != s.You)) Sound.PlayLater(Sfx.YourTurn, 300);
        // The result sound plays only on the transition from unfinished to finished.
        if (s.Finished && prev is { Finished: false })
            Sound.PlayLater(s.Outcome == Outcome.Win ? Sfx.Win : s.Outcome == Outcome.Lose ? Sfx.Lose : Sfx.Draw, 500);
    }

    public override void AutoStep(Random rng)
    {
        if (MyTurn && v is { } tv)
        {
            // Collects the indices of all empty cells and sends one at random; nothing is sent
            // when none remain.
            var cells = Enumerable.Range(0, tv.Cells.Length).Where(i => tv.Cells[i] == 0).ToList();
            if (cells.Count > 0) Send(new TttMove { Cell = cells[rng.Next(cells.Count)] });
        }
    }

    int CellAt(Point p)
    {
        if (v is not { } tv || S <= 0) return -1;
        // Example: S=80, ox=100, p.X=275 gives c=floor(175/80)=2.
        int c = (int)Math.Floor((p.X - ox) / S), r = (int)Math.Floor((p.Y - oy) / S);
        if (tv.Gravity)
        {
            // In gravity mode only the column matters, and the band from 1.5 cells above the grid
            // (the preview row) down to its bottom counts as a hit.
            return c >= 0 && c < tv.Width && p.Y >= oy - S * 1.5 && p.Y <= oy + S * tv.Height ? c : -1;
        }
        // Row-major index: row 1, column 2 on a 3-wide board gives 5.
        return c >= 0 && r >= 0 && c < tv.Width && r < tv.Height ? r * tv.Width + c : -1;
    }

    static int Drop(TttView tv, int col)
    {
        // Scans from the bottom row upward and returns the first empty cell's index; for a 7×6
        // rack and column 3 it starts at 5*7+3=38. Returns -1 when the column is full.
        for (int r = tv.Height - 1; r >= 0; r--) if (tv.Cells[r * tv.Width + col] == 0) return r * tv.Width + col;
        return -1;
    }

    void Click(Point p)
    {
        if (!MyTurn || v is not { } tv) return;
        int c = CellAt(p);
        if (c < 0) return;
        // A full column or an occupied cell shows a toast instead of sending; in gravity mode the
        // column itself is sent.
        if (tv.Gravity ? Drop(tv, c) < 0 : tv.Cells[c] != 0)
        { Win.ShowToast(tv.Gravity ? "Столбец заполнен" : "Клетка занята"); return; }
        Send(new TttMove { Cell = c });
    }

    void Draw(TttView? pv)
    {
        double W = layer.ActualWidth, H = layer.ActualHeight;
        // Skips drawing while the canvas is under 50 px either way or no state exists, leaving the
        // previous S and offsets in place.
        if (W < 50 || H < 50 || v is not { } tv || st is not { } s) return;
        layer.Children.Clear(); ui.Children.Clear();
        int w = tv.Width;
        Point C(int c) => new Point(ox + (c % w + 0.5) * S, oy + (c / w + 0.5) * S);

        // Reserves vertical room for seat boxes and hint (230 px in gravity mode, 190 otherwise)
        // and 360 px horizontally; gravity mode also reserves one extra row for the preview piece.
        // Example: H=800, W=1200, 7×6 rack gives min(570/7, 840/7) → S=81.
        double available = H - (tv.Gravity ? 230 : 190);
        S = Math.Floor(Math.Min(available / (tv.Height + (tv.Gravity ? 1 : 0)), (W - 360) / tv.Width));
        double bw = S * tv.Width, bh = S * tv.Height;
        ox = Math.Round((W - bw) / 2);
        // In gravity mode the grid moves down half a cell to make room for the preview row above
        // it.
        oy = Math.Round((H - bh) / 2) + (tv.Gravity ? Math.Round(S / 2) : 0);

        if (tv.Gravity) DrawRack(tv, pv, s);
        else DrawPaper(tv, pv, bw);

        // Line holds the cell indices of the winning line; the stroke runs from the first centre
        // to the last, extended 0.35 cell past each end.
        if (tv.Line.Length > 0)
        {
            var ext = (C(tv.Line[0]), C(tv.Line[^1]));
            var dir = ext.Item2 - ext.Item1; dir.Normalize();
            ext = (ext.Item1 - dir * S * 0.35, ext.Item2 + dir * S * 0.35);
            var touch = new System.Windows.Shapes.Line { X1 = ext.Item1.X, Y1 = ext.Item1.Y, X2 = ext.Item2.X, Y2 = ext.Item2.Y, Stroke = tv.Gravity ? Hex("#E0FFFFFF") : Hex("#D0222222"), StrokeThickness = Math.Max(3, S * .1), StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false };
            // WPF dash lengths are in units of stroke thickness, so the pixel length is divided by
            // it; with dash, gap and offset all equal to len the stroke starts hidden and
            // animating the offset to 0 reveals it.
            double len = (ext.Item2 - ext.Item1).Length / touch.StrokeThickness;
            touch.StrokeDashArray = [len, len]; touch.StrokeDashOffset = len;
            // In gravity mode the reveal starts at 650 ms, after the drop animation, which lasts
            // 250+45*row ms.
            touch.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty, new System.Windows.Media.Animation.DoubleAnimation(len, 0, TimeSpan.FromMilliseconds(450)) { BeginTime = TimeSpan.FromMilliseconds(tv.Gravity ? 650 : 250) });
            layer.Children.Add(touch);
        }

        // Seats are numbered 0 and 1, so the opponent is 1 - You.
        int opp = 1 - s.You;
        double oppY = oy - (tv.Gravity ? S * 1.1 : 18);
        Put(ui, SeatBox(s.Players[opp], false, true), ox - 18, oppY - 12, 0, 1);
        Put(ui, SeatBox(s.Players[s.You], true, true), ox - 18, oy + bh + 30, 0, 0);

        // The Cross seat plays red in rack mode and crosses on paper.
        string mine = tv.Gravity ? (s.You == tv.Cross ? "красные" : "жёлтые") : (s.You == tv.Cross ? "крестики" : "нолики");
        string hint = s.Finished ? "" : MyTurn ? (tv.Gravity ? "Твой ход — ты " + mine + ", кликни по столбцу" : "Твой ход — ты " + mine) : "Ходит " + s.Players[tv.Turn].Name;
        if (hint != "") Put(ui, HintPlate(new TextBlock { Text = hint }, MyTurn), ox + bw + 18, oy + bh + 30, 1, 0);
    }

    void DrawRack(TttView tv, TttView? pv, StateMsg s)
    {
        double bw = S * tv.Width, bh = S * tv.Height, cell = S * .8;
        var frame = new Border
        {
            Width = bw + 24, Height = bh + 24, Background = Rack, CornerRadius = new CornerRadius(14),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = .5 },
            IsHitTestVisible = false
        };
        Canvas.SetLeft(frame, ox - 12); Canvas.SetTop(frame, oy - 12);
        layer.Children.Add(frame);

        // A preview piece in the mover's colour floats above the hovered column only when that
        // column still has room.
        if (MyTurn && hover >= 0 && Drop(tv, hover) is var dr && dr >= 0)
        {
            var low = new Ellipse { Width = cell, Height = cell, Fill = tv.Turn == tv.Cross ? Red : Yellow, IsHitTestVisible = false };
            Canvas.SetLeft(low, ox + hover * S + (S - cell) / 2);
            Canvas.SetTop(low, oy - S - 6 + (S - cell) / 2);
            layer.Children.Add(low);
        }
        for (int i = 0; i < tv.Cells.Length; i++)
        {
            double x = ox + i % tv.Width * S + (S - cell) / 2, y = oy + i / tv.Width * S + (S - cell) / 2;
            var hole = new Ellipse
            {
                Width = cell, Height = cell, Fill = Hole, IsHitTestVisible = false,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 4, ShadowDepth = 1.5, Direction = 90, Opacity = .6 }
            };
            Canvas.SetLeft(hole, x); Canvas.SetTop(hole, y);
            layer.Children.Add(hole);
            if (tv.Cells[i] != 0)
            {
                var m = new Ellipse { Width = cell, Height = cell, Fill = tv.Cells[i] == 1 ? Red : Yellow, Stroke = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0)), StrokeThickness = 1.5, IsHitTestVisible = false };
                Canvas.SetLeft(m, x); Canvas.SetTop(m, y);
                layer.Children.Add(m);
                // A thicker outline marks the newest piece while there is no winning line and the
                // game is still running.
                if (i == tv.Last && tv.Line.Length == 0 && !s.Finished) m.StrokeThickness = 3;
                // Only the cell newly filled since pv falls: it starts at the preview row (offset
                // oy - S - y) and lasts 45 ms longer per row, bouncing twice on landing.
                if (pv is not null && i == tv.Last && pv.Cells[i] == 0)
                {
                    var tr = new TranslateTransform();
                    m.RenderTransform = tr;
                    double from = oy - S - y;
                    tr.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(from, 0, TimeSpan.FromMilliseconds(250 + 45 * (i / tv.Width))) { EasingFunction = new System.Windows.Media.Animation.BounceEase { Bounces = 2, Bounciness = 3.5, EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
                }
            }
            else if (MyTurn && hover >= 0 && i == Drop(tv, hover))
            {
                // Tints the hole where the hovered column's piece would land.
                hole.Fill = new SolidColorBrush(Color.FromRgb(138, 106, 42));
            }
        }
    }

    void DrawPaper(TttView tv, TttView? pv, double size)
    {
        // A cell is fresh when it is the last move and was still empty in the previous view.
        bool fresh(int i) => pv is not null && i == tv.Last && pv.Cells[i] == 0;
        int w = tv.Width;
        var sheet = new Border
        {
            Width = size + 36, Height = size + 36, Background = Paper, CornerRadius = new CornerRadius(6),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = .5 }
        };
        Canvas.SetLeft(sheet, ox - 18); Canvas.SetTop(sheet, oy - 18);
        layer.Children.Add(sheet);
        // A 3-wide board draws only its two inner lines, thick; larger boards draw every line from
        // 0 to w, thin. The same size spans both axes, so the lines form a square.
        double thick = w == 3 ? 4 : 1;
        int lines = w == 3 ? 1 : 0, edge = w == 3 ? 2 : w;
        for (int i = lines; i <= edge; i++)
        {
            layer.Children.Add(new System.Windows.Shapes.Line { X1 = ox + i * S, Y1 = oy, X2 = ox + i * S, Y2 = oy + size, Stroke = GridLine, StrokeThickness = thick, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false });
            layer.Children.Add(new System.Windows.Shapes.Line { X1 = ox, Y1 = oy + i * S, X2 = ox + size, Y2 = oy + i * S, Stroke = GridLine, StrokeThickness = thick, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false });
        }
        for (int i = 0; i < tv.Cells.Length; i++)
        {
            // anim 1 draws the stroke in, 0 draws it static, -1 draws a faint preview of the
            // mover's mark under the cursor; the last-move glow appears only on boards wider than
            // 3.
            if (tv.Cells[i] != 0) Mark(i, tv.Cells[i], fresh(i) ? 1 : 0, i == tv.Last && w > 3);
            else if (i == hover && MyTurn) Mark(i, tv.Turn == tv.Cross ? 1 : 2, -1, false);
        }
    }

    void Mark(int cell, int mark, int anim, bool last)
    {
        int w = v!.Width;
        // Example: S=120 on a 3-wide board gives margin 24, mark size 72 and stroke max(2.2,
        // 8.4)=8.4.
        double m = S * (w == 3 ? 0.2 : 0.16);
        double x = ox + cell % w * S + m, y = oy + cell / w * S + m, d = S - 2 * m;
        double t = Math.Max(2.2, S * (w == 3 ? 0.07 : 0.11));
        if (last)
        {
            var glow = new System.Windows.Shapes.Rectangle { Width = S - 2, Height = S - 2, Fill = Hex("#40F2C14E"), IsHitTestVisible = false };
            Canvas.SetLeft(glow, ox + cell % w * S + 1); Canvas.SetTop(glow, oy + cell / w * S + 1);
            layer.Children.Add(glow);
        }
        var shape = new List<System.Windows.Shapes.Shape>();
        if (mark == 1)
        {
            shape.Add(new System.Windows.Shapes.Line { X1 = x, Y1 = y, X2 = x + d, Y2 = y + d });
            shape.Add(new System.Windows.Shapes.Line { X1 = x + d, Y1 = y, X2 = x, Y2 = y + d });
        }
        else
        {
            var ring = new Ellipse { Width = d, Height = d };
            Canvas.SetLeft(ring, x); Canvas.SetTop(ring, y);
            shape.Add(ring);
        }
        for (int i = 0; i < shape.Count; i++)
        {
            var s = shape[i];
            s.Stroke = mark == 1 ? CrossInk : NoughtInk;
            s.StrokeThickness = t;
            s.StrokeStartLineCap = s.StrokeEndLineCap = PenLineCap.Round;
            s.IsHitTestVisible = false;
            if (anim < 0) s.Opacity = .25;
            if (anim > 0)
            {
                // Path length in thickness units: each cross diagonal is d√2 and the ring
                // circumference πd, plus one unit of slack.
                double len = (mark == 1 ? d * Math.Sqrt(2) : Math.PI * d) / t + 1;
                s.StrokeDashArray = [len, len]; s.StrokeDashOffset = len;
                // The second cross stroke starts 150 ms after the first, so the cross is drawn in
                // two strokes.
                s.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty, new System.Windows.Media.Animation.DoubleAnimation(len, 0, TimeSpan.FromMilliseconds(170)) { BeginTime = TimeSpan.FromMilliseconds(i * 150) });
            }
            layer.Children.Add(s);
        }
    }
}
