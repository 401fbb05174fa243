/*
 * Renders a domino table in WPF and turns the player's clicks into moves. Each Show stores the new
 * state and view, clears any selection and rebuilds everything through Draw: opponent seats, a
 * tile size, the chain, every hand, the score plate, the turn panel and the bazaar. Passing the
 * previous view lets Draw animate a tile that was just drawn or played. Opponents' rows, the chain
 * and the bazaar stack go on the layer canvas; seat cards, scores, the player's own hand and
 * panels go on ui, which is added later and so sits above it. ClickTile either sends a play at
 * once or stores a selection, which Draw shows as glowing spots at both chain ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Sydatia.Core;
using Sydatia.Core.Domino;

namespace Sydatia.Client.Boards;

public sealed class DominoBoard : Board
{
    static readonly Brush Ivory = new LinearGradientBrush(Color.FromRgb(255, 251, 240), Color.FromRgb(230, 221, 200), 90);
    static readonly Brush Back = Texture("DominoBack.jpg", Stretch.Fill);
    static readonly Brush Yard = Texture("DominoYard.jpg", Stretch.UniformToFill);
    static readonly Brush Side = new LinearGradientBrush(Color.FromRgb(170, 147, 115), Color.FromRgb(65, 48, 36), 65);
    static readonly Brush ShadedIvory = new LinearGradientBrush(Color.FromRgb(216, 205, 184), Color.FromRgb(177, 163, 139), 70);
    static readonly Brush Edge = Hex("#6E6450");
    static readonly Brush Pip = new LinearGradientBrush(Color.FromRgb(20, 16, 14), Color.FromRgb(71, 57, 46), 65);
    static readonly Brush PipRim = new LinearGradientBrush(Color.FromRgb(116, 100, 80), Color.FromRgb(255, 246, 222), 65);
    static readonly Brush Glow = Theme.Accent;
    /// <summary>
    /// Shared by Fly and the cover fade in TileView, so a tile's face appears at the moment it
    /// lands.
    /// </summary>
    const int FlyMs = 340;
    /// <summary>
    /// Widths available to an opponent's row of tiles. Draw also uses them to cap the tile size
    /// when every hand is shown face up.
    /// </summary>
    const double SideHandWidth = 174, TopHandWidth = 440;
    /// <summary>
    /// Where the bazaar stack is drawn and where every draw animation starts.
    /// </summary>
    static readonly Point BazaarSource = new(93, 144);
    /// <summary>
    /// Pip cells for faces 0 to 6 on a 3x3 grid, with row 1 and column 1 as the centre. For
    /// example, a 3 runs corner to corner.
    /// </summary>
    static readonly (int R, int C)[][] PipAt =
    [
        [],
        [(1, 1)],
        [(0, 0), (2, 2)],
        [(0, 0), (1, 1), (2, 2)],
        [(0, 0), (0, 2), (2, 0), (2, 2)],
        [(0, 0), (0, 2), (1, 1), (2, 0), (2, 2)],
        [(0, 0), (0, 1), (0, 2), (2, 0), (2, 1), (2, 2)]
    ];

    /// <summary>
    /// Frozen, so one static brush can be shared by every tile.
    /// </summary>
    static ImageBrush Texture(string file, Stretch stretch)
    {
        var brush = new ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Sydatia;component/" + file)))
        {
            Stretch = stretch
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The layer canvas holds tiles without input; ui holds cards, panels and the clickable hand.
    /// </summary>
    readonly Canvas layer = new(), ui = new();
    StateMsg? st;
    DominoView? v;
    /// <summary>
    /// A tile that fits both open ends, waiting for the player to pick an end. Show and OnError
    /// clear it.
    /// </summary>
    Tile? sel;
    /// <summary>
    /// Centre of each opponent's seat, rebuilt on every Draw. DrawChain reads it as the start point
    /// for an opponent's played tile.
    /// </summary>
    readonly Dictionary<int, Point> seatAt = [];

    public DominoBoard(MainWindow win) : base(win)
    {
        Background = Yard;
        Children.Add(BenchWear.Surface());
        Children.Add(layer);
        Children.Add(ui);
        // Redraws with no previous view, so a resize never replays an animation.
        layer.SizeChanged += (_, _) => Draw(null);
    }

    public override bool ShowHistory => false;

    /// <summary>
    /// True only while the game and the round are both running and the turn index equals the
    /// player's seat.
    /// </summary>
    bool MyTurn => st is { Finished: false } && v is { RoundOver: false } && v.Turn == st.You;

    /// <summary>
    /// On a non-empty chain the open ends are Chain[0].A on the left and Chain[^1].B on the right.
    /// On an empty chain any tile fits unless Must names the required opening tile.
    /// </summary>
    bool Fits(DominoView dv, Tile t) => dv.Chain.Count > 0
        ? t.Has(dv.Chain[0].A) || t.Has(dv.Chain[^1].B)
        : dv.Must == null || t.Same(dv.Must);

    public override void Show(StateMsg s, StateMsg? prev)
    {
        // The old view has to be taken before v is overwritten. With no previous state, pv stays
        // null and nothing is animated or sounded.
        var pv = prev == null ? null : v;
        st = s;
        v = ViewOf<DominoView>(s);
        sel = null;
        Draw(pv);
        if (pv != null)
        {
            // A step that lengthens the chain counts as a play. Otherwise a smaller bazaar within
            // the same round counts as a draw.
            if (v.Steps != pv.Steps && v.Chain.Count > pv.Chain.Count) Sound.Play(Sfx.TileClack);
            else if (v.Bazaar < pv.Bazaar && v.Round == pv.Round) Sound.Play(Sfx.TileDraw);
        }
        if (pv != null && v.RoundOver && !pv.RoundOver) foreach (var d in new[] { 0, 190, 330 }) Sound.PlayLater(Sfx.TileDraw, d);
        if (MyTurn && (pv == null || pv.Turn != s.You || pv.RoundOver)) Sound.PlayLater(Sfx.YourTurn, 350);
        if (s.Finished && prev is { Finished: false }) Sound.PlayLater(s.Outcome == Outcome.Win ? Sfx.Win : Sfx.Lose, 600);
    }

    public override void OnError() { sel = null; Draw(null); }

    /// <summary>
    /// Picks a random legal action: continue a finished round, draw or pass when nothing fits, else
    /// a random fitting tile sent to a random end.
    /// </summary>
    public override void AutoStep(Random rng)
    {
        if (st is not { Finished: false } || v is null) return;
        if (v.RoundOver) { Send(new DominoMove { Kind = DKind.Next }); return; }
        if (!MyTurn) return;
        var plays = v.Hand.Where(t => Fits(v, t)).ToList();
        if (plays.Count == 0) { Send(new DominoMove { Kind = v.Bazaar > 0 ? DKind.Draw : DKind.Pass }); return; }
        var t = plays[rng.Next(plays.Count)];
        Send(new DominoMove { Kind = DKind.Play, A = t.A, B = t.B, Right = rng.Next(2) == 0 });
    }

    void Play(Tile t, bool right)
    {
        sel = null;
        Send(new DominoMove { Kind = DKind.Play, A = t.A, B = t.B, Right = right });
    }

    /// <summary>
    /// Ends 3 and 5: a 5-6 goes right at once, a 3-2 goes left, and a 3-5 becomes the selection.
    /// Clicking the selected tile again deselects it. With equal ends, such as 4 and 4, no choice
    /// is asked.
    /// </summary>
    void ClickTile(Tile t)
    {
        if (!MyTurn || v is not { } dv) return;
        if (!Fits(dv, t)) { Win.ShowToast(dv.Chain.Count == 0 && dv.Must != null ? $"Начинают с {dv.Must}" : "Эта не подходит ни к одному концу"); return; }
        if (dv.Chain.Count == 0) { Play(t, true); return; }
        var left = dv.Chain[0].A;
        var right = dv.Chain[^1].B;
        if (!(t.Has(left) && t.Has(right) && left != right)) { Play(t, t.Has(right)); return; }
        sel = sel != null && sel.Same(t) ? null : t;
        Draw(null);
    }

    /// <summary>
    /// A tile is one unit across and two long; vertical means its long side runs up and down. A
    /// null tile draws only its back.
    /// </summary>
    static FrameworkElement TileView(Tile? t, double u, bool vertical, bool lit = false, bool covered = false, bool shaded = false)
    {
        var w = vertical ? u : 2 * u;
        var h = vertical ? 2 * u : u;
        var root = new Grid { Width = w, Height = h };
        root.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(u * 0.16),
            Background = Side,
            Effect = new DropShadowEffect { BlurRadius = u * 0.13, ShadowDepth = u * 0.09, Direction = 310, Opacity = 0.68 }
        });
        root.Children.Add(new Border
        {
            Margin = new Thickness(0, 0, u * 0.035, u * 0.105),
            CornerRadius = new CornerRadius(u * 0.15),
            Background = t == null ? Back : shaded ? ShadedIvory : Ivory,
            BorderBrush = lit ? Glow : Side,
            BorderThickness = new Thickness(lit ? 2 : 0.8)
        });
        if (t == null) return root;

        // The ivory face is inset by 0.035u on the right and 0.105u at the bottom. Shifting the
        // pips by half of each inset keeps them centred on it.
        var face = new Canvas { RenderTransform = new TranslateTransform(-u * 0.0175, -u * 0.0525) };
        void Half(int value, double x0, double y0)
        {
            const double radius = 0.17, gap = 0.27;
            foreach (var (r, c) in PipAt[value])
            {
                var pip = new Ellipse
                {
                    Width = u * radius,
                    Height = u * radius,
                    Fill = Pip,
                    Stroke = PipRim,
                    StrokeThickness = u * 0.022
                };
                // With u = 30 and gap 0.27, column 0 centres at 15 - 8.1 = 6.9 px, column 1 at 15
                // and column 2 at 23.1, each shifted left by the pip radius.
                Canvas.SetLeft(pip, x0 + u / 2 + (c - 1) * u * gap - u * radius / 2);
                Canvas.SetTop(pip, y0 + u / 2 + (r - 1) * u * gap - u * radius / 2);
                face.Children.Add(pip);
            }
        }
        root.Children.Add(face);
        var divider = vertical
            ? new Line { X1 = u * 0.15, X2 = u * 0.85, Y1 = u, Y2 = u }
            : new Line { X1 = u, X2 = u, Y1 = u * 0.15, Y2 = u * 0.85 };
        divider.Stroke = Edge;
        divider.StrokeThickness = Math.Max(1, u * 0.05);
        face.Children.Add(divider);
        Half(t.A, 0, 0);
        Half(t.B, vertical ? 0 : u, vertical ? u : 0);
        // A back-only copy lies over the face and jumps to zero opacity once the fly time has
        // passed.
        if (covered)
        {
            var mask = TileView(null, u, vertical);
            root.Children.Add(mask);
            var dissolve = new DoubleAnimationUsingKeyFrames();
            dissolve.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(FlyMs))));
            mask.BeginAnimation(OpacityProperty, dissolve);
        }
        return root;
    }

    /// <summary>
    /// Starts the tile displaced by from - to and eases it back to its own spot, with the vertical
    /// motion ending at the given lift.
    /// </summary>
    static void Fly(FrameworkElement tile, Point from, Point to, double lift = 0)
    {
        var move = new TranslateTransform(0, lift);
        tile.RenderTransform = move;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var d = TimeSpan.FromMilliseconds(FlyMs);
        move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(from.X - to.X, 0, d) { EasingFunction = ease });
        move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(from.Y - to.Y, lift, d) { EasingFunction = ease });
    }

    /// <summary>
    /// Flip means the tile is drawn with its halves swapped.
    /// </summary>
    readonly record struct Placement(Tile Tile, double X, double Y, bool Vertical, bool Flip);

    void Draw(DominoView? pv)
    {
        var W = layer.ActualWidth;
        var H = layer.ActualHeight;
        if (W < 50 || H < 50 || v is not { } dv || st is not { } s) return;
        layer.Children.Clear();
        ui.Children.Clear();
        seatAt.Clear();

        var n = s.Players.Count;
        // The same seat still on turn while the bazaar shrank means that seat drew. Its newest
        // tile then flies in from the bazaar.
        var landed = pv != null && pv.Round == dv.Round && pv.Turn == dv.Turn && pv.Bazaar > dv.Bazaar ? dv.Turn : -1;
        for (var k = 1; k < n; k++)
        {
            var seat = (s.You + k) % n;
            // Two players put the opponent on top; three put them left and right; four or more put
            // them left, top and right.
            var at = n switch
            {
                2 => new Point(W / 2, 70),
                3 => k == 1 ? new Point(110, H * 0.42) : new Point(W - 110, H * 0.42),
                _ => k switch { 1 => new Point(110, H * 0.42), 2 => new Point(W / 2, 70), _ => new Point(W - 110, H * 0.42) }
            };
            seatAt[seat] = at;
            var card = SeatBox(s.Players[seat], false, true, 130);
            Put(ui, card, at.X, at.Y - 28, 0.5, 0.5);
        }

        var my = dv.Hands != null ? dv.Hands[s.You] : dv.Hand;
        var myCard = SeatBox(s.Players[s.You], true, true, 150);
        myCard.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var panelHalf = Math.Max(myCard.DesiredSize.Width, 90) + 32;
        var handY = H - 35;

        // The player's hand must fit between the two side panels at 1.25u per tile. With W = 1200
        // and panelHalf = 182, 836 / 7 / 1.25 ≈ 95.5, so the cap of 36 applies.
        var u = Math.Min(36, (W - 2 * panelHalf) / Math.Max(7, my.Count) / 1.25);
        if (dv.Hands != null)
            foreach (var (seat, at) in seatAt)
            {
                var top = at.X == W / 2;
                // An open row of n tiles spans n·1.14u - 0.14u. Side hands are measured at half
                // their count, rounded up, for two rows.
                var widest = top ? dv.Hands[seat].Count : (dv.Hands[seat].Count + 1) / 2;
                if (widest > 0) u = Math.Min(u, (top ? TopHandWidth : SideHandWidth) / (widest * 1.14 - 0.14));
            }

        var turnPanel = TurnPanel(dv, s);
        turnPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Must run after the seat loop has filled seatAt. The returned size is the one used for
        // every tile after it.
        var u0 = DrawChain(dv, pv, n, s.You, W, H, u, handY, turnPanel.DesiredSize.Height);
        // Half the span of the player's fan: half of (count-1)·1.25u plus half a tile, but never
        // below 2.5u, so the seat card clears the tiles.
        var fan = Math.Max(2.5, (my.Count - 1) * 0.625 + 0.5) * u0;
        foreach (var (seat, at) in seatAt)
        {
            var top = at.X == W / 2;
            var shown = dv.Hands != null ? (IReadOnlyList<Tile?>)dv.Hands[seat] : Enumerable.Repeat<Tile?>(null, dv.Counts[seat]).ToArray();
            HandRow(shown, at, u0, top ? TopHandWidth : SideHandWidth, dv.Hands != null, landed == seat);
        }
        Put(ui, myCard, W / 2 - fan - 20, H - 35 - u0, 1, 0.5);

        var score = new StackPanel { IsHitTestVisible = false };
        score.Children.Add(new TextBlock
        {
            Text = $"Раунд {dv.Round} · до 101",
            Foreground = Theme.Text2,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 2)
        });
        for (var t = 0; t < dv.Scores.Length; t++)
        {
            // In team play, seats t and t+2 are partners. The list has one line per team, and seat
            // parity marks the player's own team.
            var label = dv.Teams ? $"{s.Players[t].Name} + {s.Players[t + 2].Name}" : s.Players[t].Name;
            var mine = dv.Teams ? t == s.You % 2 : t == s.You;
            score.Children.Add(new TextBlock
            {
                Text = $"{label}: {dv.Scores[t]}",
                Foreground = dv.Scores[t] >= 80 ? Theme.Bad : Theme.Text,
                FontSize = 14,
                FontWeight = mine ? FontWeights.Bold : FontWeights.Normal
            });
        }
        var plate = new Border
        {
            Background = Theme.Surface80,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = Theme.RMd,
            Padding = new Thickness(14, 10, 14, 10),
            Child = score,
            IsHitTestVisible = false
        };
        Put(ui, plate, W - 40, 90, 1, 0);

        for (var k = 0; k < my.Count; k++)
        {
            var t = my[k];
            var playable = MyTurn && Fits(dv, t);
            var picked = sel != null && sel.Same(t);
            // Only the last tile in a hidden hand can be the one just drawn.
            var drawn = landed == s.You && k == my.Count - 1 && dv.Hands == null;
            var view = TileView(t, u0, true, picked || (playable && dv.Hands == null), drawn, MyTurn && !playable);
            // Tiles are centred on W/2 at 1.25u spacing. With 3 tiles at u = 30, x runs W/2 -
            // 37.5, W/2, W/2 + 37.5.
            var x = W / 2 + (k - (my.Count - 1) / 2.0) * u0 * 1.25;
            var lift = picked ? -18 : playable ? -8 : 0;
            if (drawn) Fly(view, BazaarSource, new Point(x, handY - u0), lift);
            else if (lift != 0) view.RenderTransform = new TranslateTransform(0, lift);
            if (dv.Hands == null)
            {
                view.Cursor = Cursors.Hand;
                var tile = t;
                view.MouseLeftButtonDown += (_, e) => { e.Handled = true; ClickTile(tile); };
            }
            Put(ui, view, x, handY, 0.5, 1);
        }
        Put(ui, turnPanel, W / 2, handY - u0 * 2 - 26, 0.5, 1);

        // In a game of four or more players, the bazaar is hidden once it is empty.
        if (dv.Bazaar > 0 || n < 4) DrawBazaar(dv.Bazaar, u0);
    }

    /// <summary>
    /// The branches run in priority order, so a finished game shows no hint and a finished round
    /// shows its result and a continue button before any turn text.
    /// </summary>
    StackPanel TurnPanel(DominoView dv, StateMsg s)
    {
        var box = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var hint = "";
        if (s.Finished) hint = "";
        else if (dv.RoundOver)
        {
            var res = new TextBlock
            {
                Text = dv.RoundResult ?? "",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 600,
                TextAlignment = TextAlignment.Center
            };
            box.Children.Add(HintPlate(res, false));
            res.FontSize = 17;
            res.FontWeight = FontWeights.SemiBold;
            box.Children.Add(MakeButton("Дальше", (_, _) => Send(new DominoMove { Kind = DKind.Next })));
        }
        else if (!MyTurn) hint = "Ходит " + s.Players[dv.Turn].Name;
        else if (sel != null) hint = "К какому концу? Кликни по светящемуся";
        else if (dv.Chain.Count == 0 && dv.Must != null) hint = $"Ты начинаешь — клади {dv.Must}";
        else if (dv.Hand.Any(t => Fits(dv, t))) hint = "Твой ход — выбери кость";
        else if (dv.Bazaar > 0)
        {
            hint = "Ходить нечем — бери с базара";
            box.Children.Add(MakeButton("Взять с базара", (_, _) => Send(new DominoMove { Kind = DKind.Draw })));
        }
        else
        {
            hint = "Ходить нечем";
            box.Children.Add(MakeButton("Пас", (_, _) => Send(new DominoMove { Kind = DKind.Pass }), "Secondary"));
        }
        // Index 0 puts the hint above any button added earlier.
        if (hint != "") box.Children.Insert(0, HintPlate(new TextBlock { Text = hint }, MyTurn));
        return box;
    }

    void DrawBazaar(int count, double unit)
    {
        // At most four backs are drawn, each offset by 0.11u down and to the left. The deepest is
        // added first, so the front one lands on top.
        var stack = Math.Min(count, 4);
        var step = unit * 0.11;
        var span = Math.Max(0, stack - 1) * step;
        for (var i = stack - 1; i >= 0; i--)
        {
            var v = TileView(null, unit, true);
            v.IsHitTestVisible = false;
            Panel.SetZIndex(v, -1);
            Put(layer, v, BazaarSource.X - i * step, BazaarSource.Y + i * step, 0.5, 0.5);
        }
        var chip = Chip(count > 0 ? $"базар: {count}" : "базар пуст");
        // The label sits under the stack, or centred on the source point when the bazaar is empty.
        Put(ui, chip, BazaarSource.X, BazaarSource.Y + (stack == 0 ? 0 : unit + span + 4), 0.5, stack == 0 ? 0.5 : 0);
    }

    void HandRow(IReadOnlyList<Tile?> tiles, Point at, double u, double width, bool open, bool drawn)
    {
        if (tiles.Count == 0) return;
        // Hidden tiles overlap in a single row squeezed into the width. Open tiles keep 1.14u
        // spacing and wrap into rows 2u + 5 apart.
        var step = open ? u * 1.14 : Math.Min(u * 0.72, (width - u) / Math.Max(1, tiles.Count - 1));
        // Width 174 with u = 30: 144 / 34.2 + 1 ≈ 5.2, so 5 per row. The 0.0001 keeps an exact fit
        // from rounding down.
        var fanBy = open ? (int)Math.Floor((width - u) / step + 1.0001) : tiles.Count;
        for (var k = 0; k < tiles.Count; k++)
        {
            var view = TileView(tiles[k], u, true);
            view.IsHitTestVisible = false;
            var row = k / fanBy;
            var inRow = Math.Min(fanBy, tiles.Count - row * fanBy);
            var x = at.X + (k % fanBy - (inRow - 1) / 2.0) * step;
            var y = at.Y + 14 + row * (2 * u + 5);
            Put(layer, view, x, y, 0.5, 0);
            if (drawn && k == tiles.Count - 1) Fly(view, BazaarSource, new Point(x, y + u));
        }
    }

    /// <summary>
    /// Length along the chain in units: a double lies crosswise and takes one unit, any other tile
    /// takes two.
    /// </summary>
    static double Unit(Tile t) => t.Double ? 1.0 : 2.0;

    /// <summary>
    /// Edge is the outer x of the last tile laid, and Direction is +1 or -1 for the current
    /// horizontal run. Turning marks that the last tile was a corner tile, whose free end is at Y.
    /// </summary>
    record struct ChainEnd(double Edge, double Y, int Direction, bool LastDouble, bool Turning = false);

    double DrawChain(DominoView dv, DominoView? pv, int players, int you, double W, double H,
        double limit, double handY, double panelHeight)
    {
        // Rounded down to a whole number in 12..36, so the shrink loop below reaches exactly 12
        // and stops.
        var u = Math.Floor(Math.Clamp(Math.Min(H * 0.064, limit), 12, 36));
        if (dv.Chain.Count == 0) return u;
        var cx = W / 2;
        var cy = H * 0.44;
        const double clear = 0.06;
        var xMin = players > 2 ? 248.0 : 140.0;
        var xMax = W - xMin;
        var origin = Math.Clamp(dv.Origin, 0, dv.Chain.Count - 1);
        // Chain length in units plus the gaps between tiles. Capping u here keeps that length
        // within about four and a half widths of the free band.
        var body = dv.Chain.Sum(Unit) + dv.Chain.Count * 0.08;
        u = Math.Min(u, Math.Floor(Math.Max(12, (xMax - xMin) * 4.5 / body)));

        var placed = new Placement[dv.Chain.Count];
        Placement leftSpot = default, rightSpot = default;
        // Lays both arms out from the origin tile, plus the selection's candidate spots, and
        // shrinks u by one pixel until every piece fits vertically.
        for (;;)
        {
            var host = dv.Chain[origin];
            placed[origin] = new Placement(host, cx, cy, host.Double, false);
            var left = Deal(-1);
            var right = Deal(1);
            if (sel is { } pick)
            {
                // A tile is oriented so its matching value faces the chain: B against the left
                // end, A against the right.
                var flip = new Tile(pick.B, pick.A);
                leftSpot = Lay(pick.B == dv.Chain[0].A ? pick : flip, -1, ref left);
                rightSpot = Lay(pick.A == dv.Chain[^1].B ? pick : flip, 1, ref right);
            }
            if (u == 12 || (placed.All(InBounds) && (sel == null || (InBounds(leftSpot) && InBounds(rightSpot)))))
                break;
            u -= 1;
        }

        // Exactly one tile added in the same round. LastRight tells which end received it, and
        // that tile flies in from its player's hand.
        var fresh = pv != null && dv.Chain.Count == pv.Chain.Count + 1 && dv.Round == pv.Round
            ? dv.LastRight ? dv.Chain.Count - 1 : 0
            : -1;
        for (var k = 0; k < placed.Length; k++)
        {
            var (tile, x, y, vertical, flip) = placed[k];
            var view = TileView(flip ? new Tile(tile.B, tile.A) : tile, u, vertical);
            view.IsHitTestVisible = false;
            Put(layer, view, x, y, 0.5, 0.5);
            if (k != fresh) continue;
            if (dv.LastBy == you) Fly(view, new Point(cx, handY - u), new Point(x, y));
            else if (seatAt.TryGetValue(dv.LastBy, out var at)) Fly(view, at, new Point(x, y));
        }

        // Copied so each click handler keeps this tile even after sel changes.
        var selected = sel;
        if (selected != null) foreach (var (p, right) in new[] { (leftSpot, false), (rightSpot, true) })
        {
            var view = TileView(p.Flip ? new Tile(p.Tile.B, p.Tile.A) : p.Tile, u, p.Vertical, true);
            view.Cursor = Cursors.Hand;
            view.MouseLeftButtonDown += (_, e) => { e.Handled = true; Play(selected, right); };
            view.BeginAnimation(OpacityProperty, new DoubleAnimation(0.5, 0.9, TimeSpan.FromMilliseconds(600))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            Put(layer, view, p.X, p.Y, 0.5, 0.5);
        }
        return u;

        // Walks outward from the origin to one end of the chain and returns the open end for the
        // selection's candidate spot.
        ChainEnd Deal(int side)
        {
            var host = dv.Chain[origin];
            var end = new ChainEnd(cx + side * Unit(host) * u / 2, cy, side, host.Double);
            for (var k = origin + side; k >= 0 && k < dv.Chain.Count; k += side)
                placed[k] = Lay(dv.Chain[k], side, ref end);
            return end;
        }

        // Lays a tile straight on while it stays 1.6u clear of the band edges. Otherwise it stands
        // a vertical corner tile that steps the arm one lane down on the right or up on the left
        // and reverses the direction.
        Placement Lay(Tile t, int side, ref ChainEnd end)
        {
            var extent = u * clear;
            var far = Unit(t) * u;
            if (end.Turning)
            {
                // The tile after a corner hangs under or over the corner's free end, reaching back
                // over it toward the new direction.
                var x = end.Edge + end.Direction * (far - u) / 2;
                var y = end.Y + side * (extent + (t.Double ? u : u / 2));
                end = new ChainEnd(x + end.Direction * far / 2, y, end.Direction, t.Double);
                return new(t, x, y, t.Double, end.Direction != side);
            }
            var proposed = end.Edge + end.Direction * (extent + far);
            var wallStop = u * 1.6;
            if (proposed >= xMin + wallStop && proposed <= xMax - wallStop)
            {
                var spot = new Placement(t, proposed - end.Direction * far / 2, end.Y, t.Double, end.Direction != side);
                end.Edge = proposed;
                end.LastDouble = t.Double;
                return spot;
            }
            var axis = end.Edge - end.Direction * u / 2;
            // The corner's centre clears the previous tile's half height plus the gap plus its own
            // half length of u.
            var laneY = end.Y + side * ((end.LastDouble ? u : u / 2) + extent + u);
            end = new ChainEnd(axis, laneY + side * u, -end.Direction, t.Double, Turning: true);
            return new(t, axis, laneY, true, false);
        }

        bool InBounds(Placement p)
        {
            // Only y is checked, because Lay keeps x inside the band. The top edge must stay below
            // 170, and the bottom must clear the player's hand and the turn panel.
            var r = p.Vertical ? u : u / 2;
            return p.Y - r >= 170 && p.Y + r <= handY - 2 * u - 38 - panelHeight;
        }
    }
}
