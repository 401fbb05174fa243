/*
 * Renders a Go game on two WPF canvases and turns mouse input into GoMove messages. Show takes
 * each new state, keeps the previous view only long enough to animate placed and captured stones,
 * and picks sounds. Draw rebuilds everything from scratch and stores the grid spacing and origin
 * that PointAt, Stone, Fading, Square and Dot read afterwards. During scoring, clicks mark stones
 * instead of playing, and the buttons change to agree and resume.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Sydatia.Core;
using Sydatia.Core.Boards;

namespace Sydatia.Client.Boards;

public sealed class GoBoard : Board
{
    public GoBoard(MainWindow win) : base(win)
    {
        // The transparent background lets the layer receive mouse events on empty areas, not just
        // on the shapes it holds.
        layer = new Canvas { Background = Brushes.Transparent };
        ui = new Canvas();
        Background = WoodArt.Tabletop;
        Children.Add(layer);
        Children.Add(ui);
        layer.SizeChanged += (_, _) => Draw();
        layer.MouseLeftButtonDown += (_, e) => Click(e.GetPosition(layer));
        layer.MouseMove += (_, e) =>
        {
            int p = PointAt(e.GetPosition(layer));
            // Redraws only when the pointer moves onto a different point, so the hover preview is
            // not rebuilt on every pixel of movement.
            if (p != hover) { hover = p; Draw(); }
        };
        layer.MouseLeave += (_, _) => { hover = -1; Draw(); };
    }

    private const int BlackColor = 1;
    private const int WhiteColor = 2;

    private readonly Canvas layer;
    private readonly Canvas ui;
    private StateMsg st = null!;
    private GoView v = null!;
    /// <summary>
    /// S is the spacing between grid lines, and ox, oy is the pixel position of the top-left
    /// intersection. Draw sets them, and every hit test and placement reads them.
    /// </summary>
    private double S, ox, oy;
    /// <summary>
    /// -1 means the pointer is over no point.
    /// </summary>
    private int hover = -1;
    /// <summary>
    /// The first click on the resign button sets this, and only a second click sends Resign. Show
    /// clears it on every new state.
    /// </summary>
    private bool resignAsk;

    private static readonly Brush Wood = WoodArt.Grain("#E3BC6E", "#C99A4E", 37, 120);
    private static readonly Brush Ink = Hex("#3A2A14");
    private static readonly Brush Shade = Hex("#55000000");
    private static readonly Brush BlackStone = new RadialGradientBrush(Color.FromRgb(90, 90, 90),
        Color.FromRgb(14, 14, 14)) { GradientOrigin = new Point(0.35, 0.3), Center = new Point(0.4, 0.35) };
    private static readonly Brush WhiteStone = new RadialGradientBrush(Color.FromRgb(255, 255, 255),
        Color.FromRgb(196, 194, 186)) { GradientOrigin = new Point(0.35, 0.3), Center = new Point(0.4, 0.35) };

    private int Me => st.You;
    private int MyColor => v.Black == Me ? BlackColor : WhiteColor;
    /// <summary>
    /// False while the game is finished or in scoring, even if Turn still names this player.
    /// </summary>
    private bool MyTurn => st is { Finished: false } && v is { Scoring: false } && v.Turn == Me;

    public override void Show(StateMsg s, StateMsg? prev)
    {
        // Keeps the old view only when there is a previous state, so the first Show draws without
        // animations or sounds.
        GoView? pv = prev is null ? null : v;
        st = s;
        v = ViewOf<GoView>(s);
        resignAsk = false;
        Draw(pv);
        if (pv is not null && v.Last >= 0 && v.Last != pv.Last)
            Sound.Play(v.Cells.Count(c => c != 0) < pv.Cells.Count(c => c != 0) + 1 ? Sfx.Capture : Sfx.Place);
        bool yourTurn = MyTurn || (v.Scoring && !v.Agreed[Me] && !s.Finished);
        bool wasYourTurn = pv is not null && !prev!.Finished && (pv.Scoring ? !pv.Agreed[Me] : pv.Turn == Me);
        // Plays only when the turn passes to this player, not on every state in which it is
        // already theirs.
        if (yourTurn && !wasYourTurn) Sound.PlayLater(Sfx.YourTurn, 300);
        if (s.Finished && prev is { Finished: false })
            Sound.PlayLater(s.Outcome == Outcome.Win ? Sfx.Win : s.Outcome == Outcome.Lose ? Sfx.Lose : Sfx.Draw, 500);
    }

    /// <summary>
    /// Redraws without a previous view, so no place or capture animations run again.
    /// </summary>
    public override void OnError() => Draw(null);

    public override void AutoStep(Random rng)
    {
        if (st is { Finished: false } && v is { } gv)
        {
            if (gv.Scoring)
            {
                if (!gv.Agreed[Me]) Send(new GoMove { Kind = GKind.Agree });
                return;
            }
            if (gv.Turn != Me) return;
            var free = Enumerable.Range(0, gv.Cells.Length).Where(i => gv.Cells[i] == 0).ToList();
            // Plays a random empty point while at least two thirds of the board is free, then
            // passes. On 9×9, 81*2/3 = 54, so it plays while 54 or more points are empty.
            Send(free.Count >= gv.Cells.Length * 2 / 3
                ? new GoMove { Kind = GKind.Play, Cell = free[rng.Next(free.Count)] }
                : new GoMove { Kind = GKind.Pass });
        }
    }

    private int PointAt(Point p)
    {
        int n;
        if (v is null || S <= 0 || (n = v.Size) == 0) return -1;
        // Rounds to the nearest intersection. With S=30 and ox=100, x=129 gives c=1 and an offset
        // of 1 px, which is within the 0.48*S = 14.4 px tolerance.
        int c = (int)Math.Round((p.X - ox) / S), r = (int)Math.Round((p.Y - oy) / S);
        if (c < 0 || r < 0 || c >= n || r >= n) return -1;
        // Points are indexed row-major as r*n+c. A click in the narrow band midway between lines
        // hits nothing.
        return Math.Abs(p.X - ox - c * S) < S * 0.48 && Math.Abs(p.Y - oy - r * S) < S * 0.48 ? r * n + c : -1;
    }

    private void Click(Point p)
    {
        if (st is null or { Finished: true } || v is not { } gv) return;
        int i = PointAt(p);
        if (i < 0) return;
        if (gv.Scoring)
        {
            // During scoring, only occupied points respond, and each click sends Dead for that
            // cell to the server.
            if (gv.Cells[i] != 0) Send(new GoMove { Kind = GKind.Dead, Cell = i });
        }
        else if (MyTurn)
        {
            if (gv.Cells[i] != 0) { Win.ShowToast("Пункт занят"); return; }
            Send(new GoMove { Kind = GKind.Play, Cell = i });
        }
    }

    private static IEnumerable<(int, int)> Hoshi(int n)
    {
        // Star points lie 2 lines in from the edge on 9×9 and 3 lines in otherwise, plus the
        // centre. Only 19×19 adds the four side points.
        int e = n == 9 ? 2 : 3, f = n - 1 - e, m = n / 2;
        var hs = new List<(int, int)> { (e, e), (e, f), (f, e), (f, f), (m, m) };
        if (n == 19) hs.AddRange(new[] { (e, m), (m, e), (m, f), (f, m) });
        return hs;
    }

    private void Draw(GoView? pv = null)
    {
        double w = layer.ActualWidth, h = layer.ActualHeight;
        // Returns before clearing on tiny layouts, so the last drawing stays visible.
        if (w < 50 || h < 50 || v is not { } gv || st is not { } stv) return;
        layer.Children.Clear();
        ui.Children.Clear();
        int n = gv.Size;
        // Reserves 200 px of height and 360 px of width for the seats and controls. With h=900,
        // w=1200 and n=19, min(700/19.2, 840/19.2) floors to S=36.
        S = Math.Floor(Math.Min((h - 200) / (n + 0.2), (w - 360) / (n + 0.2)));
        double fieldPx = S * (n - 1), boardPx = S * 0.8;
        ox = Math.Round((w - fieldPx) / 2);
        // In the same example fieldPx=648, so ox=276 and oy=126-6=120.
        oy = Math.Round((h - fieldPx) / 2) - 6;

        // board
        var wood = new Border
        {
            Width = fieldPx + 2 * boardPx, Height = fieldPx + 2 * boardPx,
            Background = Wood, CornerRadius = new CornerRadius(6),
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = 0.5 },
            IsHitTestVisible = false
        };
        Canvas.SetLeft(wood, ox - boardPx);
        Canvas.SetTop(wood, oy - boardPx);
        layer.Children.Add(wood);

        double lt = n == 19 ? 1 : 1.3;
        for (int i = 0; i < n; i++)
        {
            // The outer lines are drawn 1.8 times thicker than the inner ones.
            double t = i == 0 || i == n - 1 ? lt * 1.8 : lt;
            layer.Children.Add(new Line { X1 = ox + i * S, Y1 = oy, X2 = ox + i * S, Y2 = oy + fieldPx, Stroke = Ink, StrokeThickness = t, IsHitTestVisible = false });
            layer.Children.Add(new Line { X1 = ox, Y1 = oy + i * S, X2 = ox + fieldPx, Y2 = oy + i * S, Stroke = Ink, StrokeThickness = t, IsHitTestVisible = false });
        }
        foreach (var (r, c) in Hoshi(n)) Dot(c, r, Math.Max(5, S * 0.18), Ink, layer);

        // stones
        var dead = gv.Dead.ToHashSet();
        bool scoring = gv.Area.Length > 0;
        double stoneSize = S * 0.94;
        for (int i = 0; i < gv.Cells.Length; i++)
        {
            int c = gv.Cells[i];
            // A stone is marked fresh only when it sits on the last move's point and that point
            // was empty in the previous view. Draw calls from mouse events pass no previous view,
            // so they drop these animations.
            if (c != 0) Stone(i, c, dead.Contains(i) ? 0.45 : 1, pv is not null && i == gv.Last && pv.Cells[i] == 0);
            else if (pv is not null && pv.Cells.Length == gv.Cells.Length && pv.Cells[i] != 0) Fading(i, pv.Cells[i]);
            else if (i == hover && MyTurn) Stone(i, MyColor, 0.4, false);
            // A territory square is shown where the owner differs from what occupies the point.
            // Dead stones count as empty, so a dead stone inside the opponent's area gets a
            // square.
            if (scoring && gv.Area[i] != 0 && gv.Area[i] != (dead.Contains(i) ? 0 : c))
                Square(i, gv.Area[i] == BlackColor ? BlackStone : WhiteStone);
        }
        // The last-move ring is hidden during scoring, and its stroke contrasts with the stone's
        // colour.
        if (gv.Last >= 0 && !gv.Scoring && gv.Cells[gv.Last] != 0)
        {
            var mark = new Ellipse { Width = stoneSize * 0.42, Height = stoneSize * 0.42,
                Stroke = gv.Cells[gv.Last] == BlackColor ? Brushes.White : Brushes.Black, StrokeThickness = Math.Max(1.5, S * 0.07), IsHitTestVisible = false };
            Canvas.SetLeft(mark, ox + gv.Last % n * S - stoneSize * 0.21);
            Canvas.SetTop(mark, oy + gv.Last / n * S - stoneSize * 0.21);
            layer.Children.Add(mark);
        }

        // seats
        int yo = 1 - Me;
        double left = ox - boardPx, right = ox + fieldPx + boardPx, topY = oy + fieldPx + boardPx;
        Put(ui, SeatBox(stv.Players[yo], false, true, double.PositiveInfinity), left, oy - boardPx - 12, 0, 1);
        Put(ui, SeatBox(stv.Players[Me], true, true, double.PositiveInfinity), left, topY + 18, 0, 0);
        // A finished game shows only the seats, with no hint or buttons.
        if (stv.Finished) return;

        var acts = new StackPanel { Orientation = Orientation.Horizontal };
        string hint;
        if (gv.Scoring)
        {
            // Score is indexed by player, and Black holds the index of the player with black
            // stones.
            string line = $"чёрные {gv.Score[gv.Black]:0.#} · белые {gv.Score[1 - gv.Black]:0.#}";
            hint = gv.Agreed[Me] ? "Ждём соперника: " + line : "Отметь мёртвые: " + line;
            if (!gv.Agreed[Me])
                acts.Children.Add(MakeButton("Согласен", (_, _) => Send(new GoMove { Kind = GKind.Agree })));
            acts.Children.Add(MakeButton("Доиграть", (_, _) => Send(new GoMove { Kind = GKind.Resume }), "Secondary"));
        }
        else
        {
            hint = MyTurn ? "Твой ход — ты " + (MyColor == BlackColor ? "чёрные" : "белые") : "Ходит " + stv.Players[gv.Turn].Name;
            var pass = MakeButton("Пас", (_, _) => Send(new GoMove { Kind = GKind.Pass }), "Secondary");
            pass.IsEnabled = MyTurn;
            acts.Children.Add(pass);
        }
        acts.Children.Add(MakeButton(resignAsk ? "Точно сдаться?" : "Сдаться", (_, _) =>
        {
            if (resignAsk) Send(new GoMove { Kind = GKind.Resign });
            else { resignAsk = true; Draw(); }
        }, "Danger"));
        foreach (UIElement b in acts.Children) ((FrameworkElement)b).Margin = new Thickness(8, 0, 0, 0);
        // Matches the turn test in Show, minus the finished check, because Draw has already
        // returned by this point for finished games.
        bool yourTurn = MyTurn || (gv.Scoring && !gv.Agreed[Me]);
        Put(ui, HintPlate(new TextBlock { Text = hint }, yourTurn), right, oy - boardPx - 12, 1, 1);
        Put(ui, acts, right, topY + 18, 1, 0);
    }

    private void Dot(int c, int r, double size, Brush fill, Canvas to)
    {
        var d = new Ellipse { Width = size, Height = size, Fill = fill, IsHitTestVisible = false };
        Canvas.SetLeft(d, ox + c * S - size / 2);
        Canvas.SetTop(d, oy + r * S - size / 2);
        to.Children.Add(d);
    }

    private void Stone(int i, int color, double opacity, bool fresh)
    {
        int n = v.Size;
        double d = S * 0.94;
        double cx = ox + i % n * S - d / 2, cy = oy + i / n * S - d / 2;
        var shadow = new Ellipse { Width = d, Height = d, Fill = Shade, Opacity = opacity, IsHitTestVisible = false };
        Canvas.SetLeft(shadow, cx + S * 0.05);
        Canvas.SetTop(shadow, cy + S * 0.07);
        var stone = new Ellipse
        {
            Width = d, Height = d, Fill = color == BlackColor ? BlackStone : WhiteStone, Opacity = opacity,
            IsHitTestVisible = false, Stroke = color == BlackColor ? null : Hex("#40000000"), StrokeThickness = 0.8
        };
        Canvas.SetLeft(stone, cx);
        Canvas.SetTop(stone, cy);
        // The shadow is drawn only for full-opacity stones, so hover previews and dead stones have
        // none.
        if (opacity >= 1) layer.Children.Add(shadow);
        layer.Children.Add(stone);
        if (fresh)
        {
            var scale = new ScaleTransform(1, 1, d / 2, d / 2);
            stone.RenderTransform = scale;
            // A fresh stone shrinks from 118% to its normal size over 160 ms, scaling around its
            // centre, while its shadow fades in.
            var ease = new DoubleAnimation(1.18, 1, TimeSpan.FromMilliseconds(160)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, ease);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, ease);
            shadow.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        }
    }

    private void Fading(int i, int color)
    {
        int n = v.Size;
        double d = S * 0.94;
        var stone = new Ellipse { Width = d, Height = d, Fill = color == BlackColor ? BlackStone : WhiteStone, Opacity = 1, IsHitTestVisible = false };
        Canvas.SetLeft(stone, ox + i % n * S - d / 2);
        Canvas.SetTop(stone, oy + i / n * S - d / 2);
        // Waits 120 ms, then fades out over 350 ms.
        stone.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(350)) { BeginTime = TimeSpan.FromMilliseconds(120) });
        layer.Children.Add(stone);
    }

    private void Square(int i, Brush fill)
    {
        int n = v.Size;
        // Squares are about a third of the grid spacing, so they fit inside a stone.
        double d = S * 0.34;
        var s = new Rectangle { Width = d, Height = d, Fill = fill, Stroke = Hex("#60000000"), StrokeThickness = 0.8, IsHitTestVisible = false };
        Canvas.SetLeft(s, ox + i % n * S - d / 2);
        Canvas.SetTop(s, oy + i / n * S - d / 2);
        layer.Children.Add(s);
    }
}
