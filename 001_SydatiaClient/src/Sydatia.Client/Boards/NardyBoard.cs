/*
 * Draws and drives a WPF nardy board, with 24 points, a middle bar, a bear-off tray, animated dice
 * and seat panels, from the NardyView inside each StateMsg. Show stores the new state, throws the
 * dice when the roll changes, plays sounds and calls Draw, which rebuilds every element on two
 * canvases: layer for the board and hit-testing, ui for labels, buttons and the drag ghost.
 * Pointer input runs Down → DragMove → Up, or falls through to Click, and each path ends in Go,
 * which sends a NardyMove for one of the view's precomputed Paths. The fields sel and press use -9
 * for "nothing", and the layout fields (x0, y0, cw, ih, bar, ch, trayX) are set by Draw and then
 * read by Column, CheckerPos, BarPos and HitTest.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Sydatia.Core;
using Sydatia.Core.Nardy;

namespace Sydatia.Client.Boards;

/// <summary>Nardy: a full backgammon-style board with rolling dice.</summary>
public sealed class NardyBoard : Board
{
    public override void Show(StateMsg s, StateMsg? prev)
    {
        // The previous view is captured before v is overwritten, so later steps can compare old
        // and new; with no prev there is nothing to animate or compare.
        var pv = prev == null ? null : v;
        st = s; v = ViewOf<NardyView>(s);
        // A selection survives only if it is still a legal origin in the new view; otherwise it
        // resets to the -9 "none" value.
        if (!v.Legal.Any(x => x.From == sel)) sel = -9;
        // Dice are created once and reused; before any roll exists they show placeholder faces.
        dice[0] ??= new(v.Roll.Length == 2 ? v.Roll[0] : 5, DieSize);
        dice[1] ??= new(v.Roll.Length == 2 ? v.Roll[1] : 2, DieSize);
        // A throw happens only when RollId changes between two known views, so a first Show or a
        // redraw with the same roll does not re-roll the dice.
        if (pv != null && v.RollId != pv.RollId && v.Roll.Length == 2)
        {
            // The throw vector's vertical sign depends on whether the new turn is yours; the
            // random offsets add variety to each throw.
            double dy = v.Turn == s.You ? 1 : -1;
            dice[0].ThrowTo(v.Roll[0], new Vector(-120 + Random.Shared.Next(60), dy * (220 + Random.Shared.Next(60))));
            dice[1].ThrowTo(v.Roll[1], new Vector(-60 + Random.Shared.Next(60), dy * (220 + Random.Shared.Next(60))), 80);
            Sound.Play(Sfx.DiceRoll);
        }
        // A state update during a press cancels the drag without a redraw, because Draw runs on
        // the next line anyway.
        if (press != -9) CancelDrag(false);
        // After a drop the checker already sits where the user let go, so the fly-in animation is
        // skipped by passing no previous view.
        Draw(dropped ? null : pv);
        dropped = false;
        if (pv != null && v.Steps != pv.Steps) Sound.Play(Sfx.CheckerWood);
        // The your-turn cue plays only on the transition into your turn, not on every update while
        // it stays yours.
        if (!s.Finished && v.Turn == s.You && (pv == null || pv.Turn != s.You)) Sound.PlayLater(Sfx.YourTurn, 300);
        if (s.Finished && prev is { Finished: false })
            Sound.PlayLater(s.Outcome == Outcome.Win ? Sfx.Win : Sfx.Lose, 500);
    }

    public override void OnError() { sel = -9; Draw(null); }

    public override bool ShowHistory => false;

    /// <summary>
    /// Automatic player: it rolls if no roll is made yet, otherwise it sends one random legal
    /// single-die move, and it does nothing when it is not your turn or there are no legal moves.
    /// </summary>
    public override void AutoStep(Random rng)
    {
        if (st == null || st.Finished || v is not { } nv || nv.Turn != st.You) return;
        if (!nv.Rolled) { Send(new NardyMove { Kind = NKind.Roll }); return; }
        if (nv.Legal.Count == 0) return;
        var m = nv.Legal[rng.Next(nv.Legal.Count)];
        Send(new NardyMove { Kind = NKind.Move, From = m.From, Die = m.Die });
    }

    /// <summary>
    /// Bar and OffZone are pseudo point indices shared with Legal/Paths entries and HitTest
    /// results; -9 means no point.
    /// </summary>
    const int MoveMs = 300, Bar = -1, OffZone = -2;
    const double DieSize = 38;
    readonly Canvas layer;
    readonly Canvas ui;
    readonly DiceView[] dice = new DiceView[2];
    StateMsg? st;
    NardyView? v;
    int sel = -9;
    int press = -9;
    Point pressAt;
    bool dragging, dropped;
    FrameworkElement? ghost, lifted;
    double x0, y0, cw, ih, bar, ch, trayX;

    public NardyBoard(MainWindow win) : base(win)
    {
        layer = new Canvas { Background = Brushes.Transparent };
        ui = new Canvas();
        Background = WoodArt.Tabletop;
        Children.Add(layer);
        Children.Add(ui);
        // Every size change relayouts from scratch because all geometry is derived in Draw.
        layer.SizeChanged += (_, _) => Draw(null);
        layer.MouseLeftButtonDown += (_, e) => Down(e.GetPosition(layer));
        layer.MouseMove += (_, e) => DragMove(e.GetPosition(layer));
        layer.MouseLeftButtonUp += (_, e) => Up(e.GetPosition(layer));
        // If capture is lost mid-press (for example, the window loses focus), the drag is dropped
        // and the board is redrawn.
        layer.LostMouseCapture += (_, _) => { if (press != -9) CancelDrag(); };
    }

    /// <summary>Displayed point → game column (view is mirrored for the guest).</summary>
    int Disp(int a) => st?.You == 1 ? (a + 12) % 24 : a;

    (double x, bool top) Column(int a)
    {
        // Displayed 0–11 run along the top from right to left, and 12–23 along the bottom from
        // left to right; for example, d = 0 gives col 11 (top right) and d = 12 gives col 0
        // (bottom left).
        int d = Disp(a);
        bool top = d < 12;
        int col = top ? 11 - d : d - 12;
        // Columns 6–11 sit to the right of the bar, so they are shifted by its width.
        return (x0 + col * cw + cw / 2 + (col >= 6 ? bar : 0), top);
    }

    /// <summary>Checker centre; stacks grow from the edge but stay clear of the board's middle.</summary>
    Point CheckerPos(int a, int i, int n)
    {
        var (x, top) = Column(a);
        // Stacks are compressed to fit 47% of the inner height; for example, with ih = 490, ch =
        // 45 and n = 10 the step is min(45, (230.3 − 45) / 9) ≈ 20.6, so checkers overlap instead
        // of crossing the middle.
        double step = n <= 1 ? ch : Math.Min(ch, (ih * 0.47 - ch) / (n - 1));
        return top ? new(x, y0 + ch / 2 + i * step)
                   : new(x, y0 + ih - ch / 2 - i * step);
    }

    /// <summary>Bar checkers: stacked in the middle rail, own below the middle, the opponent's above.</summary>
    Point BarPos(int side, int i)
    {
        // Bar checkers belong to a side index, not a point, so "mine" is decided against the
        // viewer's seat.
        bool mine = side == st!.You;
        double mx = x0 + 6 * cw + bar / 2;
        return mine ? new(mx, y0 + ih / 2 + ch * 0.8 + i * ch * 0.55)
                    : new(mx, y0 + ih / 2 - ch * 0.8 - i * ch * 0.55);
    }

    int HitTest(Point p)
    {
        // Checks run in order tray, bar, board, so the tray and bar win over the column arithmetic
        // below.
        if (p.X > trayX - 4 && p.Y > y0 && p.Y < y0 + ih) return OffZone;
        if (p.X > x0 + 6 * cw && p.X < x0 + 6 * cw + bar) return Bar;
        if (p.Y < y0 || p.Y > y0 + ih) return -9;
        double col = p.X - x0;
        // Removes the bar's width so the right half maps onto columns 6–11.
        if (col > 6 * cw + bar) col -= bar;
        int c = (int)Math.Floor(col / cw);
        if (c is < 0 or > 11) return -9;
        // The reverse of Column: the top half counts down from 11 and the bottom half counts up
        // from 12, then the guest's mirroring is undone.
        int disp = p.Y < y0 + ih / 2 ? 11 - c : c + 12;
        return st?.You == 1 ? (disp + 12) % 24 : disp;
    }

    bool CanMove => st is { Finished: false } && v is { Turn: var t } nv && t == st.You && nv.Rolled;

    /// <summary>
    /// A press on a highlighted destination of the current selection, or on a non-origin, is
    /// handled as a click; only a press on a legal origin starts a possible drag.
    /// </summary>
    void Down(Point p)
    {
        if (!CanMove) return;
        var nv = v!;
        int hit = HitTest(p);
        if (sel != -9 && PathTo(nv, sel, hit) != null) { Click(p); return; }
        if (!nv.Legal.Any(x => x.From == hit)) { Click(p); return; }
        press = hit; pressAt = p; sel = hit;
        Draw(null);
        // Capture keeps MouseMove and MouseLeftButtonUp coming to the layer even when the pointer
        // leaves it.
        layer.CaptureMouse();
    }

    void DragMove(Point p)
    {
        if (press == -9) return;
        // A 5 px dead zone keeps a plain click from turning into a drag.
        if (!dragging && (p - pressAt).Length < 5) return;
        if (!dragging)
        {
            dragging = true;
            // The checker being lifted is dimmed to show that it has been picked up, while the
            // ghost follows the pointer.
            if (lifted != null) lifted.Opacity = 0.25;
            ghost = Checker(st!.You == 0, true);
            ghost.Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 14, ShadowDepth = 8, Opacity = 0.55 };
            ghost.RenderTransform = new ScaleTransform(1.12, 1.12, ch / 2, ch / 2);
            ui.Children.Add(ghost);
        }
        Canvas.SetLeft(ghost, p.X - ch / 2);
        Canvas.SetTop(ghost, p.Y - ch / 2);
    }

    void Up(Point p)
    {
        if (press == -9) return;
        int from = press;
        bool dragged = dragging;
        // The press is cleared before capture is released, so the LostMouseCapture handler sees
        // press == -9 and does not cancel a second time.
        CancelDrag(false);
        // A press without movement just keeps the selection made in Down, so the next click can
        // choose a destination.
        if (!dragged) { Draw(null); return; }
        int hit = HitTest(p);
        var path = PathTo(v!, from, hit);
        if (path != null) { dropped = true; Go(path); }
        else if (hit != from && hit != -9) Win.ShowToast("Туда нельзя");
        Draw(null);
    }

    /// <summary>
    /// Paths hold every reachable (From, To) pair, including multi-die routes, so a destination is
    /// valid exactly when a matching path exists.
    /// </summary>
    static NardyPath? PathTo(NardyView nv, int from, int to) =>
        nv.Paths.FirstOrDefault(x => x.From == from && x.To == to);

    /// <summary>
    /// Die is the first die of the path; the full dice list is sent only for routes that use more
    /// than one die.
    /// </summary>
    void Go(NardyPath p) => Send(new NardyMove
    { Kind = NKind.Move, From = p.From, Die = p.Dice[0], Path = p.Dice.Count > 1 ? p.Dice : null });

    void CancelDrag(bool redraw = true)
    {
        press = -9;
        dragging = false;
        if (ghost != null) ui.Children.Remove(ghost);
        ghost = null;
        if (layer.IsMouseCaptured) layer.ReleaseMouseCapture();
        if (redraw) Draw(null);
    }

    void Click(Point p)
    {
        // The same guard as CanMove, written inline.
        if (st is not { Finished: false } || v is not { Turn: var t } nv || t != st.You || !nv.Rolled) return;
        int hit = HitTest(p);
        if (sel != -9)
        {
            // Inside this block, sel is a local holding the found path; this.sel is the selected
            // point.
            var sel = PathTo(nv, this.sel, hit);
            if (sel != null) { Go(sel); return; }
        }
        // Clicking another legal origin moves the selection there, even when something was already
        // selected.
        if (nv.Legal.Any(x => x.From == hit)) { this.sel = hit; }
        else
        {
            // The error toast appears only for a click on a real point or the bar while nothing is
            // selected; it tells the player to enter from the bar first when that is the only kind
            // of legal move.
            if (hit is >= 0 or Bar && sel == -9)
                Win.ShowToast(nv.Legal.Any(x => x.From == Bar) ? "Сначала введи шашку с бара" : "Отсюда ходить нельзя");
            this.sel = -9;
        }
        Draw(null);
    }

    void Draw(NardyView? pv)
    {
        double w = layer.ActualWidth, h = layer.ActualHeight;
        // Layout is skipped until the canvas is at least 50×50 and a state has arrived.
        if (w < 50 || h < 50 || v is not { } nv || st is not { } game) return;

        layer.Children.Clear();
        ui.Children.Clear();
        // The ghost is re-added after the clear so that an active drag survives a redraw.
        if (ghost != null) ui.Children.Add(ghost);
        lifted = null;

        double m = 20, tray = 56, ratio = 1.5;
        // The board keeps a 1.5 ratio within the margins; for example, for 1000×700 BW = min(880,
        // 795) = 795 and BH = 530.
        double BW = Math.Min(w - 120, (h - 170) * ratio), BH = BW / ratio;
        double ox = (w - BW) / 2, oy = (h - BH) / 2;
        bar = 44;
        x0 = ox + m;
        y0 = oy + m;
        ih = BH - 2 * m;
        // Twelve columns share the width left after the margins, the bar, the tray and a 10 px
        // gap; with BW = 795 this gives cw = 645 / 12 ≈ 53.75.
        cw = (BW - 2 * m - bar - tray - 10) / 12.0;
        trayX = x0 + 12 * cw + bar + 10;
        // The checker size is limited by the column width and by five checkers fitting in 46% of
        // the inner height.
        ch = Math.Min(cw * 0.9, ih * 0.46 / 5.0);

        DrawWood(ox, oy, BW, BH, tray);

        // The destinations of the selected point are gold-highlighted, and OffZone among them
        // lights up the tray.
        var sources = sel != -9 ? nv.Paths.Where(x => x.From == sel).Select(x => x.To).ToHashSet() : [];
        // Legal origins are collected only when it is your turn after the roll; they get
        // hand-cursor overlays below.
        var froms = nv.Rolled && nv.Turn == game.You
            ? nv.Legal.Select(x => x.From).ToHashSet() : [];

        for (int a = 0; a < 24; a++)
        {
            var (cx, top) = Column(a);
            double tip = ih * 0.42;
            var col = sources.Contains(a) ? Color.FromRgb(240, 176, 60)
                : Disp(a) % 2 == 0 ? Color.FromRgb(156, 59, 46) : Color.FromRgb(47, 79, 69);
            var tri = new Polygon
            {
                Points = top
                    ? [new Point(cx - cw / 2 + 2, y0), new Point(cx + cw / 2 - 2, y0), new Point(cx, y0 + tip)]
                    : [new Point(cx - cw / 2 + 2, y0 + ih), new Point(cx + cw / 2 - 2, y0 + ih), new Point(cx, y0 + ih - tip)],
                Fill = new LinearGradientBrush(Shade(col, 1.18), Shade(col, 0.78), new Point(.5, top ? 0 : 1), new Point(.5, top ? 1 : 0)),
                Stroke = new SolidColorBrush(Shade(col, .6)), StrokeThickness = .8,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 3, ShadowDepth = 1.2, Opacity = .35, Direction = 300 },
                IsHitTestVisible = false,
            };
            layer.Children.Add(tri);
            // A small dot marks both ends of the last move.
            if (a == nv.LastFrom || a == nv.LastTo)
                layer.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Hex("#F6E05A"), IsHitTestVisible = false }
                    .Also(e => { Canvas.SetLeft(e, cx - 4); Canvas.SetTop(e, top ? y0 + tip + 4 : y0 + ih - tip - 12); }));
        }
        // Point numbers, counted from the player's own side.
        for (int a = 0; a < 24; a++)
        {
            var (x, top) = Column(a);
            Put(ui, new TextBlock { Text = (MyRel(nv, a) + 1).ToString(), FontSize = 10, Foreground = Hex("#E2C8A0") },
                x, top ? y0 - 16 : y0 + ih + 2, .5, 0);
        }
        // The sign of Points gives ownership: positive counts are drawn as "mine", and the
        // absolute value is the stack height.
        for (int a = 0; a < 24; a++)
        {
            int n = Math.Abs(nv.Points[a]);
            if (n == 0) continue;
            bool mine = nv.Points[a] > 0;
            for (int i = 0; i < n; i++)
            {
                var p = CheckerPos(a, i, n);
                // Only the outermost checker of a stack can be selected, dimmed while dragged, or
                // animated.
                bool top = i == n - 1;
                var check = Checker(mine, top && a == sel);
                Put(layer, check, p.X, p.Y - ch / 2, .5, 0);
                if (top && a == sel) lifted = check;
                if (top && a == nv.LastTo && pv != null && pv.Steps != nv.Steps) Animate(check, pv, nv);
            }
            if (froms.Contains(a)) StackCursor(a, n);
        }
        for (int s = 0; s < 2; s++)
            for (int i = 0; i < nv.Bar[s]; i++)
            {
                var p = BarPos(s, i);
                // With the bar selected, the last own bar checker is shown lifted.
                bool pick = sel == -1 && s == game.You && i == nv.Bar[s] - 1;
                var check = Checker(s == 0, pick);
                Put(layer, check, p.X, p.Y - ch / 2, .5, 0);
                if (pick) lifted = check;
            }
        // Reapplies the dim, because Draw recreated the lifted checker during a drag.
        if (dragging && lifted != null) lifted.Opacity = .25;
        for (int s = 0; s < 2; s++)
        {
            bool mine = s == game.You;
            for (int i = 0; i < nv.Off[s]; i++)
            {
                var b = new Border
                {
                    Width = tray - 16, Height = 8, CornerRadius = new(3),
                    BorderBrush = Hex("#55000000"), BorderThickness = new(.5),
                    Background = s == 0
                        ? new LinearGradientBrush(Color.FromRgb(255, 248, 232), Color.FromRgb(207, 194, 164), 90)
                        : new LinearGradientBrush(Color.FromRgb(90, 42, 42), Color.FromRgb(36, 12, 12), 90),
                };
                // Own borne-off checkers fill the tray from the bottom up, and the opponent's fill
                // it from the top down, 9.5 px apart.
                double ty = mine ? y0 + ih - 8 - (i + 1) * 9.5 : y0 + 8 + i * 9.5;
                Put(layer, b, trayX + (tray - 6) / 2, ty, .5, 0);
            }
        }
        if (sources.Contains(OffZone)) AddRect(trayX, y0, tray - 6, ih, Target, 6);

        // Dice sit in the middle of the right half.
        double cxBoard = x0 + 6 * cw + bar + 3 * cw, cy = y0 + ih / 2;
        bool shown = nv.Roll.Length == 2;
        for (int di = 0; di < 2 && shown; di++)
        {
            var d = dice[di];
            // && binds tighter than ||, so a die is dimmed when it is already used after the roll,
            // or when it is your turn and you have not rolled yet.
            d.Opacity = nv.Rolled && !nv.Dice.Contains(nv.Roll[di]) || !nv.Rolled && nv.Turn == game.You ? .45 : 1;
            // Doubles give four moves; the first die stays bright while more than two remain and
            // the second while any remain, so with three left the first is dimmed.
            if (nv.Rolled && nv.Roll[0] == nv.Roll[1]) d.Opacity = nv.Dice.Count > (di == 0 ? 2 : 0) ? 1 : .45;
            Put(layer, d, cxBoard + (di == 0 ? -35 : 35), cy, .5, .5);
        }
        if (!game.Finished && nv.Turn == game.You && !nv.Rolled)
        {
            var rb = MakeButton("", (_, _) => Send(new NardyMove { Kind = NKind.Roll }));
            rb.Content = Theme.IconText("nardy", "Бросить кубики", 18);
            // The roll button moves below the dice when they are shown, and above centre
            // otherwise.
            Put(ui, rb, cxBoard, cy + (shown ? 40 : -20), .5, 0);
        }

        // The opponent's seat is drawn above the board and yours below it.
        Put(ui, SeatBox(game.Players[1 - game.You], false, true), ox, oy - 12, 0, 1);
        Put(ui, SeatBox(game.Players[game.You], true, true), ox, oy + BH + 12);

        string hint = game.Finished ? ""
            : nv.Turn != game.You ? nv.Rolled ? $"Ходит {game.Players[nv.Turn].Name}" : $"Бросает {game.Players[nv.Turn].Name}"
            : !nv.Rolled ? "Твой ход — бросай кубики"
            : sel != -9 ? "Куда? Подсвечено — можно, тащи или кликни" + (sources.Contains(OffZone) ? ". Лоток справа — выбросить" : "")
            : nv.Legal.Any(x => x.From == Bar) ? "Введи шашку с бара" : $"Ходи: {string.Join(" и ", nv.Dice)}. Тащи шашку мышкой или кликни";
        if (hint != "")
            Put(ui, HintPlate(new TextBlock { Text = hint }, nv.Turn == game.You), ox + BW, oy + BH + 12, 1, 0);
    }

    /// <summary>
    /// Each channel is scaled and clamped, so k &gt; 1 lightens without overflowing a byte.
    /// </summary>
    static Color Shade(Color c, double k) =>
        Color.FromRgb((byte)Math.Clamp(c.R * k, 0, 255), (byte)Math.Clamp(c.G * k, 0, 255), (byte)Math.Clamp(c.B * k, 0, 255));

    void StackCursor(int a, int n)
    {
        var (x, top) = Column(a);
        // The overlay spans from the first to the last checker plus one checker height, anchored
        // at the board edge the stack grows from.
        double h = Math.Abs(CheckerPos(a, n - 1, n).Y - CheckerPos(a, 0, n).Y) + ch;
        // The transparent fill makes the rectangle hit-testable, so it shows the hand cursor; its
        // clicks still bubble up to the layer handlers.
        var r = new Rectangle { Width = cw, Height = h, Fill = Brushes.Transparent, Cursor = Cursors.Hand };
        Canvas.SetLeft(r, x - cw / 2); Canvas.SetTop(r, top ? y0 : y0 + ih - h);
        layer.Children.Add(r);
    }

    static readonly Brush Wood = new LinearGradientBrush(Color.FromRgb(107, 62, 34), Color.FromRgb(69, 38, 20), 90);
    static readonly Brush PlayingField = WoodArt.Grain("#E9D5AE", "#D9BF8E", 41, 96);
    static readonly Brush TriA = new SolidColorBrush(Color.FromRgb(156, 59, 46));
    static readonly Brush TriB = new SolidColorBrush(Color.FromRgb(47, 79, 69));
    static readonly Brush Target = new SolidColorBrush(Color.FromArgb(176, 240, 176, 60));

    void DrawWood(double ox, double oy, double BW, double BH, double tray)
    {
        var g = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, .25) };
        foreach (var (c, o) in new[]
        { ("#7A4826", 0.0), ("#6A3C1F", .18), ("#7E4B28", .33), ("#5E351B", .52), ("#74442A", .7), ("#5A321A", .86), ("#6E4022", 1.0) })
            g.GradientStops.Add(new((Color)ColorConverter.ConvertFromString(c), o));
        var shadow = new Border
        {
            Width = BW, Height = BH, CornerRadius = new(14), Background = g,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 36, ShadowDepth = 12, Opacity = .6, Direction = 290 },
        };
        Put(layer, shadow, ox, oy);
        var frame = new Border
        {
            Width = BW, Height = BH, CornerRadius = new(14), BorderThickness = new(3), IsHitTestVisible = false,
            BorderBrush = new LinearGradientBrush(Color.FromArgb(144, 255, 217, 168), Color.FromArgb(160, 26, 10, 2), 60),
        };
        Put(layer, frame, ox, oy);

        // The two playing-field insets sit on either side of the bar.
        foreach (double px in new[] { x0, x0 + 6 * cw + bar })
            Inset(px, y0, 6 * cw, ih, PlayingField);
        Inset(trayX, y0, tray - 6, ih, new SolidColorBrush(Color.FromRgb(58, 32, 16)), 6);

        // The middle rail reads as a cut-down slot between the halves.
        var rail = new Border
        {
            Width = bar - 8, Height = ih, CornerRadius = new(5), IsHitTestVisible = false,
            Background = new LinearGradientBrush { StartPoint = new(0, .5), EndPoint = new(1, .5),
                GradientStops = { new(Color.FromRgb(78, 43, 21), 0), new(Color.FromRgb(138, 85, 48), .45), new(Color.FromRgb(74, 40, 18), 1) } },
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 8, ShadowDepth = 2, Opacity = .5 },
        };
        // The rail is inset 4 px on each side of the bar gap.
        Put(layer, rail, x0 + 6 * cw + 4, y0);
        // Two brass pips on the rail.
        foreach (double pip in new[] { y0 + ih * 0.2, y0 + ih * 0.8 })
            Put(layer, new Border
            {
                Width = bar * .55, Height = 14, CornerRadius = new(3), IsHitTestVisible = false,
                Background = new LinearGradientBrush(Color.FromRgb(232, 200, 122), Color.FromRgb(138, 106, 42), 90),
                BorderBrush = Hex("#5A4210"), BorderThickness = new(.8),
            }, x0 + 6 * cw + bar / 2, pip - 7, .5, 0);
    }

    void Inset(double x, double y, double w, double h, Brush fill, double r = 4)
    {
        AddRect(x, y, w, h, fill, r);
        // The second layer darkens the top edge and lightens the bottom edge.
        AddRect(x, y, w, h, new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1),
            GradientStops = { new(Color.FromArgb(112, 0, 0, 0), 0), new(Color.FromArgb(0, 0, 0, 0), .06),
                new(Color.FromArgb(0, 0, 0, 0), .95), new(Color.FromArgb(48, 255, 255, 255), 1) } }, r);
        // Shadow along the left edge, so the inlay looks carved, not printed.
        AddRect(x, y, w, h, new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 0),
            GradientStops = { new(Color.FromArgb(80, 0, 0, 0), 0), new(Color.FromArgb(0, 0, 0, 0), .05) } }, r);
    }

    /// <summary>
    /// Labels count from your side: in the non-Long variant the guest counts in reverse (23 − a),
    /// and in Long they are rotated by 12 seats, so for the guest a = 5 reads as (5 − 12 + 24) % 24
    /// + 1 = 18.
    /// </summary>
    int MyRel(NardyView nv, int a) => !nv.Long
        ? st!.You == 0 ? a : 23 - a
        : (a - 12 * st!.You + 24) % 24;

    /// <summary>Plays a move: the checker comes in from the spot it left.</summary>
    void Animate(FrameworkElement c, NardyView pv, NardyView nv)
    {
        // The start point is the previous top of the source stack, or the first bar slot of the
        // side that moved when the move came from the bar.
        Point from = nv.LastFrom == Bar
            ? BarPos(pv.Turn, 0)
            : nv.LastFrom < 0 ? default : CheckerPos(nv.LastFrom, Math.Max(0, Math.Abs(pv.Points[nv.LastFrom]) - 1), Math.Abs(pv.Points[nv.LastFrom]));
        // Other negative sources, such as OffZone, have no start position, so the checker just
        // appears in place.
        if (nv.LastFrom < -1) return;
        // The checker is offset back to its start and then eased to a zero offset, so it slides
        // from the old spot to its final place.
        double dx = from.X - (Canvas.GetLeft(c) + ch / 2), dy = from.Y - ch / 2 - Canvas.GetTop(c);
        var t = new TranslateTransform(dx, dy);
        c.RenderTransform = t;
        // Raised above the other checkers so it passes over them during the slide.
        Panel.SetZIndex(c, 50);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        t.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(t.X, 0, TimeSpan.FromMilliseconds(MoveMs)) { EasingFunction = ease });
        t.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(t.Y, 0, TimeSpan.FromMilliseconds(MoveMs)) { EasingFunction = ease });
    }

    FrameworkElement Checker(bool white, bool selected)
    {
        // Domed radial face, a recessed inner ring and a highlight offset up-left.
        var g = new Grid { Width = ch, Height = ch, IsHitTestVisible = false };
        var face = white ? Color.FromRgb(255, 251, 240) : Color.FromRgb(122, 52, 48);
        var edge = white ? Color.FromRgb(201, 186, 152) : Color.FromRgb(30, 8, 8);
        g.Children.Add(new Ellipse
        {
            Fill = new RadialGradientBrush(face, edge)
            { GradientOrigin = new(.3, .25), Center = new(.45, .4), RadiusX = .7, RadiusY = .7 },
            Stroke = selected ? Theme.Accent : white ? Hex("#8C7A56") : Hex("#0A0202"),
            StrokeThickness = selected ? 3 : 1.2,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 3, Opacity = .55, Direction = 300 },
        });
        g.Children.Add(new Ellipse
        {
            Width = ch * .68, Height = ch * .68, StrokeThickness = Math.Max(1.2, ch * .05),
            Stroke = new LinearGradientBrush(Shade(edge, .85), Shade(face, 1.05), 60),
            Fill = new RadialGradientBrush(Shade(edge, 1.08), Shade(face, .92)) { GradientOrigin = new(.7, .75) },
        });
        g.Children.Add(new Ellipse
        {
            Width = ch * .34, Height = ch * .18, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new(ch * .2, ch * .14, 0, 0),
            Fill = new RadialGradientBrush(Color.FromArgb(144, 255, 255, 255), Color.FromArgb(0, 255, 255, 255)),
            RenderTransform = new RotateTransform(-30, ch * .17, ch * .09),
        });
        return g;
    }

    void AddRect(double x, double y, double w, double h, Brush b, double r)
    {
        // Non-hit-testable, so decorative layers never block clicks meant for the layer canvas.
        var rect = new Border { Width = w, Height = h, Background = b, CornerRadius = new(r), IsHitTestVisible = false };
        Canvas.SetLeft(rect, x); Canvas.SetTop(rect, y);
        layer.Children.Add(rect);
    }
}
