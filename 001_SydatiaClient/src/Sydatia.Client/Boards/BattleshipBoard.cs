/*
 * Renders and drives one player's side of a battleship match on a WPF canvas, with the local field
 * on the left and the opponent's on the right. Each new state arrives through Show, which stores
 * the state and its BsView, plays sounds for the newest shot and redraws. Every redraw clears both
 * canvases and rebuilds all shapes from st, v and the local layout draft. During layout, clicks on
 * the own field add or remove ships in the draft until SendFleet posts it as one Place move and
 * sets sent; OnError clears sent after a refused move. In battle, clicks on the enemy field, or
 * AutoStep, send Shoot moves for cells not yet fired on.
 */
namespace Sydatia.Client.Boards;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Sydatia.Core;
using Sydatia.Core.Boards;

/// <summary>
/// Each player lays out a fleet, then they trade shots at each other's field.
/// </summary>
public sealed class BattleshipBoard : Board
{
    private static readonly Brush Water = Hex("#DCEBF5");
    private static readonly Brush WaterLine = Hex("#8FB3CF");
    private static readonly Brush ShipFill = Hex("#5D6B78");
    private static readonly Brush ShipStroke = Hex("#2E3A44");
    private static readonly Brush HitInk = Hex("#D0342C");
    private static readonly Brush SunkFill = Hex("#3A2A2A");
    private static readonly Brush MissInk = Hex("#4A6A86");

    /// <summary>
    /// Column labels drawn above each field, indexed by column number from 0 to Size - 1.
    /// </summary>
    private const string Letters = "АБВГДЕЖЗИК";
    private const int Size = BattleshipGame.Size;

    /// <summary>
    /// layer holds the fields, ships and marks and receives the mouse input; ui sits above it and
    /// holds the text, seat boxes and buttons.
    /// </summary>
    private readonly Canvas layer;
    private readonly Canvas ui;

    private StateMsg? st;
    private BsView? v;
    /// <summary>
    /// Layout computed by Draw and reused by hit-testing: S is the cell size in pixels, mx and ex
    /// are the left edges of the own and enemy fields, and gy is the top edge shared by both.
    /// </summary>
    private double S, mx, ex, gy;

    /// <summary>This player's fleet while laying out, before "в бой".</summary>
    private readonly List<BsShip> draft = [];
    private bool vertical;
    /// <summary>
    /// True once the fleet has been posted, which locks the layout UI until the state leaves setup
    /// or OnError unlocks it.
    /// </summary>
    private bool sent;
    /// <summary>
    /// Cell indexes under the cursor on each field, or -1 when the cursor is outside that field.
    /// </summary>
    private int hoverMine = -1, hoverEnemy = -1;

    public BattleshipBoard(MainWindow win) : base(win)
    {
        layer = new Canvas { Background = Brushes.Transparent };
        ui = new Canvas();
        Children.Add(layer);
        Children.Add(ui);

        layer.SizeChanged += (_, _) => Draw();
        layer.MouseLeftButtonDown += (_, e) => Click(e.GetPosition(layer));
        // A right click anywhere flips the orientation used for the next ship placed during
        // layout.
        layer.MouseRightButtonDown += (_, _) => { vertical = !vertical; Draw(); };
        layer.MouseMove += (_, e) =>
        {
            var p = e.GetPosition(layer);
            // The same point is tested against both fields, so at most one of m and en can be a
            // real cell.
            int m = CellAt(p, mx), en = CellAt(p, ex);
            // Redraws only when the hovered cell actually changes, not on every pixel of movement.
            if (m != hoverMine || en != hoverEnemy) { hoverMine = m; hoverEnemy = en; Draw(); }
        };
        layer.MouseLeave += (_, _) => { hoverMine = hoverEnemy = -1; Draw(); };
    }

    /// <summary>Lengths of the ships the local player hasn't laid out yet.</summary>
    private List<int> Remaining()
    {
        // Copies the full fleet and removes one entry per drafted ship, so repeated lengths are
        // consumed one at a time; left[0] is always the next ship to place.
        var left = BattleshipGame.Fleet.ToList();
        foreach (var d in draft) left.Remove(d.Len);
        return left;
    }

    public override bool ShowHistory => false;

    /// <summary>
    /// True only in an unfinished game, after both fleets are placed, when the turn index equals
    /// this player's seat.
    /// </summary>
    private bool MyTurn => st is { Finished: false } && v is { Battle: true }
        && v.Turn == st.You;

    /// <summary>Layout is still in progress for the local player.</summary>
    private bool Setup => v is { Battle: false } && st is not null && !v.Ready[st.You];

    public override void Show(StateMsg s, StateMsg? prev)
    {
        // old is the previous view only when a previous state exists; a null prev counts as a
        // fresh start and drops any local draft.
        var old = prev is null ? null : v;
        st = s;
        v = ViewOf<BsView>(s);
        if (old is null)
        {
            draft.Clear();
            sent = false;
        }
        // Leaving setup clears sent, so the flag never carries over past the layout phase.
        if (!Setup) sent = false;
        // Passing the previous view lets Marks animate only the cells that changed since then.
        Draw(old);

        // A change in the shot count means a new shot landed. The shooter fired at the opponent's
        // field, so when LastBy is this player the sound is chosen from Enemy, otherwise from
        // Mine: 1 plays a miss, 2 a hit and any other value a sunk ship.
        if (old is not null && v.Shots != old.Shots && v.LastShot >= 0)
        {
            var field = v.LastBy == s.You ? v.Enemy : v.Mine;
            int cell = v.LastShot;
            Sound.Play(field[cell] == 1 ? Sfx.ShotMiss : field[cell] == 2 ? Sfx.ShotHit : Sfx.ShipSunk);
        }

        // The turn sound fires once when the turn becomes this player's or the battle has just
        // begun, not on every redraw.
        if (MyTurn && (old is null || old.Turn != s.You || !old.Battle)) Sound.PlayLater(Sfx.YourTurn, 400);
        // The outcome sound plays only on the change from unfinished to finished.
        if (s.Finished && prev is { Finished: false })
            Sound.PlayLater(s.Outcome == Outcome.Win ? Sfx.Win : Sfx.Lose, 700);
    }

    /// <summary>Unlocks the layout again after a refused move.</summary>
    public override void OnError()
    {
        sent = false;
        Draw();
    }

    public override void AutoStep(Random rng)
    {
        if (st is not { Finished: false } || v is null) return;

        // During layout the helper replaces any draft with a random fleet and posts it at once.
        if (Setup && !sent)
        {
            draft.Clear();
            draft.AddRange(BattleshipGame.RandomFleet(rng));
            SendFleet();
            return;
        }
        if (!MyTurn) return;
        // Candidate targets are the enemy cells still at 0, meaning never fired on; when none
        // remain nothing is sent.
        var fresh = Enumerable.Range(0, 100).Where(c => v.Enemy[c] == 0).ToList();
        if (fresh.Count > 0) Send(new BsMove { Kind = BsKind.Shoot, Cell = fresh[rng.Next(fresh.Count)] });
    }

    private void SendFleet()
    {
        // sent is set before the move goes out, so further clicks on the layout are ignored until
        // a new state or OnError arrives.
        sent = true;
        Send(new BsMove { Kind = BsKind.Place, Ships = draft.ToList() });
        Draw();
    }

    // --- Geometry helpers ---

    private int CellAt(Point p, double x0)
    {
        // S is 0 before the first successful Draw, so no point maps to a cell yet.
        if (S <= 0) return -1;
        int col = (int)Math.Floor((p.X - x0) / S);
        int row = (int)Math.Floor((p.Y - gy) / S);
        // Cells are numbered row by row. Example with S = 36, x0 = 95, gy = 230 and Size 10: the
        // point (200, 300) gives col 2 and row 1, so the cell is 12.
        return col is < 0 or >= Size || row is < 0 or >= Size ? -1 : row * Size + col;
    }

    /// <summary>A ship the local player has queued, anchored under the cursor (clamped
    /// so it stays on the field rather than overhanging the edge).</summary>
    private BsShip? Candidate(int cell, int len)
    {
        // Clamping keeps the ship on the field; for Size 10, a horizontal 4-deck ship hovered at
        // column 8 is moved back to column 6.
        if (cell < 0) return null;
        int row = cell / Size, col = cell % Size;
        if (vertical) row = Math.Min(row, Size - len);
        else col = Math.Min(col, Size - len);
        return new BsShip { Cell = row * Size + col, Len = len, Vertical = vertical };
    }

    /// <summary>True when <paramref name="s"/> doesn't touch anything already in the
    /// draft, including diagonally.</summary>
    private bool Fits(BsShip s)
    {
        // The zone is every cell returned by Around for any cell of the candidate; the candidate
        // fits when no drafted ship has a cell inside that zone.
        var zone = BattleshipGame.CellsOf(s).SelectMany(BattleshipGame.Around).ToHashSet();
        return !draft.Any(d => BattleshipGame.CellsOf(d).Any(zone.Contains));
    }

    // --- Interaction ---

    private void Click(Point p)
    {
        if (st is not { Finished: false } || v is null) return;

        if (Setup && !sent)
        {
            int cell = CellAt(p, mx);
            if (cell < 0) return;

            // Clicking a drafted ship takes it off and restores its orientation, so the next click
            // places it again the same way.
            var hit = draft.FirstOrDefault(d => BattleshipGame.CellsOf(d).Contains(cell));
            if (hit is not null)
            {
                // Click an existing ship to take it back and fix it up.
                draft.Remove(hit);
                vertical = hit.Vertical;
                Draw();
                return;
            }

            var left = Remaining();
            if (left.Count == 0) return;
            // Ships are placed in fleet order: the next length is always the first still
            // remaining.
            var ship = Candidate(cell, left[0]);
            if (ship is not null && Fits(ship))
            {
                draft.Add(ship);
                Sound.Play(Sfx.ShipPlace);
                Draw();
            }
            else Win.ShowToast("Корабли не должны касаться даже углами");
            return;
        }

        if (!MyTurn) return;
        int target = CellAt(p, ex);
        if (target < 0) return;
        // Any value other than 0 means the cell was already fired on, so a second shot is refused
        // locally before anything is sent.
        if (v.Enemy[target] != 0)
        {
            Win.ShowToast("Сюда уже стреляли");
            return;
        }
        Send(new BsMove { Kind = BsKind.Shoot, Cell = target });
    }

    // --- Drawing ---

    private void Draw(BsView? pv = null)
    {
        double w = layer.ActualWidth, h = layer.ActualHeight;
        // Skips drawing before the canvas has a usable size, which also covers the first layout
        // pass with zero size.
        if (w < 50 || h < 50 || v is null || st is null) return;
        layer.Children.Clear();
        ui.Children.Clear();

        // The cell size fits two fields plus margins across the width and eleven rows into the
        // height. Example with w = 1000 and h = 800: min(840 / 2 / 11.5, 550 / 11) = min(36.5,
        // 50), so S = 36.
        S = Math.Floor(Math.Min((w - 160) / 2 / 11.5, (h - 250) / 11));
        double total = S * Size;
        double gap = S * 2.5;
        // Centres both fields and the gap between them; continuing the example with Size 10, total
        // = 360 and gap = 90 give mx = 95, ex = 545 and gy = 230.
        mx = Math.Round((w - 2 * total - gap) / 2);
        ex = mx + total + gap;
        gy = Math.Round((h - total) / 2) + 10;

        bool setup = Setup && !sent;
        Field(mx, "Мой флот", false);
        Field(ex, "Поле " + st.Players[1 - st.You].Name, MyTurn);

        // Once this player is ready or the battle has started, the ships come from the view;
        // before that the local draft is shown.
        foreach (var s in v.Ready[st.You] || v.Battle ? v.MyShips : draft)
            Ship(mx, s, BattleshipGame.CellsOf(s).All(c => v.Mine[c] == 3), 1);

        if (setup)
        {
            var left = Remaining();
            if (left.Count > 0)
            {
                var ghost = Candidate(hoverMine, left[0]);
                if (ghost is not null)
                    Ship(mx, ghost, false, Fits(ghost) ? 0.45 : 0.2, Fits(ghost) ? null : HitInk);
            }
        }

        foreach (var s in v.EnemyShips)
        {
            // An enemy ship counts as sunk when every one of its cells holds 3; others are drawn
            // half transparent.
            bool sunk = BattleshipGame.CellsOf(s).All(c => v.Enemy[c] == 3);
            Ship(ex, s, sunk, sunk ? 1 : 0.55);
        }

        // The splash cell is passed only to the field the last shot landed on, so the other field
        // gets -1.
        Marks(mx, v.Mine, pv?.Mine, v.LastBy != st.You ? v.LastShot : -1);
        Marks(ex, v.Enemy, pv?.Enemy, v.LastBy == st.You ? v.LastShot : -1);

        // The aiming ring appears only on this player's turn and only over an unshot enemy cell.
        if (MyTurn && hoverEnemy >= 0 && v.Enemy[hoverEnemy] == 0)
        {
            var ring = new Ellipse
            {
                Width = S * 0.7,
                Height = S * 0.7,
                Stroke = HitInk,
                StrokeThickness = 2,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(ring, ex + hoverEnemy % Size * S + S * 0.15);
            Canvas.SetTop(ring, gy + hoverEnemy / Size * S + S * 0.15);
            layer.Children.Add(ring);
        }

        Put(ui, SeatBox(st.Players[st.You], true, true), mx, gy - S - 18, 0, 1);
        Put(ui, SeatBox(st.Players[1 - st.You], false, true), ex, gy - S - 18, 0, 1);

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        string hint;
        if (st.Finished) hint = "";
        else if (setup)
        {
            var left = Remaining();
            hint = left.Count > 0
                ? $"Ставь {left[0]}-палубный кликом · правый клик — повернуть · клик по кораблю — снять"
                : "Флот на месте — в бой!";

            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            var reroll = MakeButton("", (_, _) =>
            {
                draft.Clear();
                draft.AddRange(BattleshipGame.RandomFleet(Random.Shared));
                Sound.Play(Sfx.ShipPlace);
                Draw();
            }, "Secondary");
            reroll.Content = Theme.IconText("nardy", "Случайно", 18);
            row.Children.Add(reroll);
            row.Children.Add(MakeButton(vertical ? "↕ Повернуть" : "↔ Повернуть", (_, _) => { vertical = !vertical; Draw(); }, "Secondary"));
            if (draft.Count > 0)
                row.Children.Add(MakeButton("Убрать всё", (_, _) => { draft.Clear(); Draw(); }, "Secondary"));
            var ready = MakeButton("В бой!", (_, _) => SendFleet());
            // The ready button stays disabled until every fleet length has been placed.
            ready.IsEnabled = left.Count == 0;
            row.Children.Add(ready);
            stack.Children.Add(row);
        }
        else if (!v.Battle) hint = "Ждём, пока " + st.Players[1 - st.You].Name + " расставит корабли";
        else hint = MyTurn ? "Твой выстрел — кликни по полю соперника"
            : "Стреляет " + st.Players[v.Turn].Name;
        if (hint != "")
            stack.Children.Insert(0, HintPlate(new TextBlock { Text = hint }, MyTurn));

        if (v.Battle && st.Log != "")
        {
            var online = Chip(st.Log, 14, Theme.Text);
            online.HorizontalAlignment = HorizontalAlignment.Center;
            online.Margin = new Thickness(0, 0, 0, 6);
            stack.Children.Insert(0, online);
        }

        Put(ui, stack, w / 2, gy + total + 16, 0.5, 0);
    }

    private void Field(double x0, string title, bool active)
    {
        double total = S * Size;
        // The water panel is 8 pixels larger than the grid and shifted by 4, leaving a 4 pixel
        // margin on each side; the accent border marks the field that accepts shots.
        var tint = new Border
        {
            Width = total + 8,
            Height = total + 8,
            Background = Water,
            CornerRadius = new CornerRadius(4),
            BorderBrush = active ? Theme.Accent : Brushes.Transparent,
            BorderThickness = new Thickness(active ? 3 : 0),
            Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 4, Opacity = 0.45 },
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(tint, x0 - 4);
        Canvas.SetTop(tint, gy - 4);
        layer.Children.Add(tint);

        // Size + 1 lines in each direction close the grid on every side.
        for (int i = 0; i <= Size; i++)
        {
            layer.Children.Add(new Line
            {
                X1 = x0 + i * S, Y1 = gy, X2 = x0 + i * S, Y2 = gy + total,
                Stroke = WaterLine, StrokeThickness = 1, IsHitTestVisible = false,
            });
            layer.Children.Add(new Line
            {
                X1 = x0, Y1 = gy + i * S, X2 = x0 + total, Y2 = gy + i * S,
                Stroke = WaterLine, StrokeThickness = 1, IsHitTestVisible = false,
            });
        }
        for (int i = 0; i < Size; i++)
        {
            Put(ui, new TextBlock { Text = Letters[i].ToString(), Foreground = Theme.Text, FontSize = 12 }, x0 + i * S + S / 2, gy - 20, 0.5, 0);
            Put(ui, new TextBlock { Text = (i + 1).ToString(), Foreground = Theme.Text, FontSize = 12 }, x0 - 10, gy + i * S + S / 2 - 8, 1, 0);
        }
        Put(ui, new TextBlock { Text = title, Foreground = Theme.Text, FontSize = 13 }, x0 + total, gy - S - 18, 1, 1);
    }

    private void Ship(double x0, BsShip ship, bool sunk, double opacity, Brush? tint = null)
    {
        // A ship spans Len cells along its orientation and one across it.
        double w = ship.Vertical ? S : S * ship.Len;
        double h = ship.Vertical ? S * ship.Len : S;
        var rect = new Rectangle
        {
            Width = w - 6,
            Height = h - 6,
            RadiusX = S * 0.35,
            RadiusY = S * 0.35,
            Fill = tint ?? (sunk ? SunkFill : ShipFill),
            Stroke = ShipStroke,
            StrokeThickness = 1.5,
            Opacity = opacity,
            IsHitTestVisible = false,
        };
        // The 3 pixel offset here and the 6 pixel reduction above inset the rectangle evenly
        // inside its cells.
        Canvas.SetLeft(rect, x0 + ship.Cell % Size * S + 3);
        Canvas.SetTop(rect, gy + ship.Cell / Size * S + 3);
        layer.Children.Add(rect);
    }

    /// <summary>Draws every settled shot on one field; <paramref name="last"/> (the cell
    /// that just changed) gets an expanding-ring splash instead of a static fade-in.</summary>
    private void Marks(double x0, int[] cells, int[]? before, int last)
    {
        for (int c = 0; c < cells.Length; c++)
        {
            if (cells[c] == 0) continue;
            double cx = x0 + c % Size * S, cy = gy + c / Size * S;
            // A mark is fresh only when a previous view exists and had 0 in that cell, so the
            // first state after a fresh start draws without animation.
            bool fresh = before is not null && before[c] == 0;

            FrameworkElement mark;
            // Value 1 draws a small dot; any other non-zero value draws a cross.
            if (cells[c] == 1)
                mark = new Ellipse { Width = S * 0.24, Height = S * 0.24, Fill = MissInk, Margin = new Thickness(S * 0.38) };
            else
            {
                var x = new Grid { Width = S, Height = S };
                double inset = S * 0.22;
                x.Children.Add(new Line { X1 = inset, Y1 = inset, X2 = S - inset, Y2 = S - inset, Stroke = HitInk, StrokeThickness = S * 0.12, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
                x.Children.Add(new Line { X1 = S - inset, Y1 = inset, X2 = inset, Y2 = S - inset, Stroke = HitInk, StrokeThickness = S * 0.12, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
                mark = x;
            }

            mark.IsHitTestVisible = false;
            Canvas.SetLeft(mark, cx);
            Canvas.SetTop(mark, cy);
            layer.Children.Add(mark);
            // The newest shot gets a splash ring; other newly marked cells fade in after a 250 ms
            // delay.
            if (fresh && c == last) Splash(cx, cy, cells[c] != 1);
            else if (fresh) mark.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400)) { BeginTime = TimeSpan.FromMilliseconds(250) });
        }
    }

    private void Splash(double x, double y, bool hit)
    {
        var ring = new Ellipse
        {
            Width = S,
            Height = S,
            Stroke = hit ? Hex("#FFB020") : Hex("#FFFFFF"),
            StrokeThickness = 3,
            IsHitTestVisible = false,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(0.2, 0.2),
        };
        Canvas.SetLeft(ring, x);
        Canvas.SetTop(ring, y);
        layer.Children.Add(ring);
        // Hits get a longer and wider splash: over 520 ms the ring grows from 0.2 to 2.2 times the
        // cell, against 420 ms and 1.6 for a miss, while fading to transparent.
        var span = TimeSpan.FromMilliseconds(hit ? 520 : 420);
        var st = (ScaleTransform)ring.RenderTransform;
        st.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.2, hit ? 2.2 : 1.6, span));
        st.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.2, hit ? 2.2 : 1.6, span));
        ring.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, span));
    }
}
