/*
 * Draws an 8x8 chess or draughts board on a WPF canvas, turns mouse clicks into BoardMove
 * messages, slides pieces between server snapshots and counts the clocks down locally. Show stores
 * each new StateMsg and its BoardView, resets the selection and the promotion prompt, starts or
 * stops the clock timer, redraws and plays sounds by comparing the new view with the previous one.
 * Draw recomputes the square size S and the offsets ox/oy from the layer's size, then rebuilds
 * both canvases from scratch. Corner, SquareAt and Click all depend on those fields and on flip,
 * so they only match the screen after a Draw. UpdateClocks runs every 100 ms on the TextBlocks
 * that the latest DrawClocks created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Sydatia.Core;
using Sydatia.Core.Boards;

namespace Sydatia.Client.Boards;

public sealed class GridBoard : Board
{
    /// <summary>
    /// Duration of a piece slide; captured pieces start fading at MoveMs - 80 = 240 ms, so they
    /// vanish as the mover arrives.
    /// </summary>
    private const int MoveMs = 320;
    /// <summary>
    /// Width of the walnut frame on each side of the squares, so the frame is size + 40 wide.
    /// </summary>
    private const int FrameEdge = 20;
    /// <summary>
    /// Light also backs the cells of the promotion chooser; Dark is only exposed through DarkSq.
    /// </summary>
    private static readonly Brush Light = Frz(Color.FromRgb(238, 217, 180));
    private static readonly Brush Dark = Frz(Color.FromRgb(168, 114, 72));
    /// <summary>
    /// LastTint overlays the two squares of the last move; SelTint marks the selected square and
    /// rings capturable pieces.
    /// </summary>
    private static readonly Brush LastTint = Frz(Color.FromArgb(112, 246, 224, 90));
    private static readonly Brush SelTint = Frz(Color.FromArgb(144, 240, 176, 60));
    private static readonly Brush Frame = new LinearGradientBrush(
        Color.FromRgb(0x5A, 0x34, 0x1C), Color.FromRgb(0x3A, 0x20, 0x10), 90);
    private static readonly FontFamily CrownFont = new("Segoe UI Symbol");
    /// <summary>
    /// Both arrays load at type initialization and are indexed by Math.Abs(code) - 1 in the PNBRQK
    /// order, so code 1 is a pawn and 6 a king.
    /// </summary>
    private static readonly BitmapImage[] WhitePieces = LoadChessPieces('w');
    private static readonly BitmapImage[] BlackPieces = LoadChessPieces('b');
    private static readonly Brush WalnutFrame = Frz(new LinearGradientBrush(ColorOf("#76492D"), ColorOf("#422519"), 75));
    private static readonly Brush FrameBevel = Frz(new LinearGradientBrush(
        Color.FromArgb(155, 255, 215, 164), Color.FromArgb(190, 30, 13, 7), 55));
    private static readonly Brush BoardRim = Frz(new LinearGradientBrush(
        Color.FromRgb(49, 25, 16), Color.FromRgb(167, 112, 67), 55));
    /// <summary>
    /// Four grain brushes per wood; walnut passes 4 to 7 where maple passes 0 to 3, so all eight
    /// brushes get different arguments.
    /// </summary>
    private static readonly Brush[] Maple = Enumerable.Range(0, 4)
        .Select(i => WoodArt.Grain("#F2DEB9", "#D7B786", i, 26)).ToArray();
    private static readonly Brush[] Walnut = Enumerable.Range(0, 4)
        .Select(i => WoodArt.Grain("#AC7850", "#845330", i + 4, 26)).ToArray();
    /// <summary>
    /// Internal aliases let other code share the same frozen brushes.
    /// </summary>
    internal static readonly Brush LightSq = Light;
    internal static readonly Brush DarkSq = Dark;
    internal static readonly Brush LastSq = LastTint;
    internal static readonly Brush SelSq = SelTint;
    internal static readonly Brush FrameBrush = Frame;

    private readonly bool chess;
    private readonly Canvas layer = new() { Background = Brushes.Transparent }; // прозрачный фон, чтобы холст ловил клики
    /// <summary>
    /// Second canvas for coordinates, seat boxes, clocks and the hint; it is added after layer, so
    /// it paints above the squares.
    /// </summary>
    private readonly Canvas ui = new();
    /// <summary>
    /// st and v hold the last state passed to Show; v stays null until the first Show.
    /// </summary>
    private StateMsg? st;
    private BoardView v = null!;
    /// <summary>
    /// Board index of the selected piece, or -1 when nothing is selected.
    /// </summary>
    private int sel = -1;
    /// <summary>
    /// A legal move waiting for the player to pick a promotion piece; DrawPromo shows the chooser
    /// while it is set.
    /// </summary>
    private BoardMove? promoAsk;
    /// <summary>
    /// S is the square size in pixels and ox/oy the top-left corner of square row 0, file 0 before
    /// flipping; all three are set by Draw.
    /// </summary>
    private double S, ox, oy;
    /// <summary>
    /// True for seat 1, which sees the board turned 180 degrees.
    /// </summary>
    private bool flip;
    /// <summary>
    /// Both arrays are indexed by seat and refilled on every DrawClocks.
    /// </summary>
    private readonly TextBlock?[] clockText = new TextBlock?[2];
    private readonly Border?[] clockBox = new Border?[2];
    /// <summary>
    /// UTC time of the last Show; the running clock subtracts the time elapsed since then from the
    /// server value.
    /// </summary>
    private DateTime clockAt;
    private readonly DispatcherTimer clockTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Last whole second at which the tick sound played, so the 100 ms timer ticks only once per
    /// second.
    /// </summary>
    private int tickSec = -1;

    /// <summary>
    /// Any layout change of layer triggers a full redraw, and clicks are read in layer coordinates.
    /// </summary>
    public GridBoard(MainWindow win, bool chess) : base(win)
    {
        this.chess = chess;
        Background = WoodArt.Tabletop;
        clockTimer.Tick += (_, _) => UpdateClocks();
        Unloaded += (_, _) => clockTimer.Stop();
        Children.Add(layer);
        Children.Add(ui);
        layer.SizeChanged += (_, _) => Draw();
        layer.MouseLeftButtonDown += (_, e) => Click(e.GetPosition(layer));
    }

    /// <summary>
    /// Frozen brushes are read-only, so the static ones can be shared by every board.
    /// </summary>
    private static Brush Frz(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Brush Frz(Brush brush) { brush.Freeze(); return brush; }
    private static Color ColorOf(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Before v is replaced it still holds the previous view, so pv is that view, or null when
    /// there was no previous state.
    /// </summary>
    public override void Show(StateMsg s, StateMsg prev)
    {
        var pv = prev == null ? null : v;
        st = s;
        v = ViewOf<BoardView>(s);
        clockAt = DateTime.UtcNow;
        // The timer only runs while the game has a clock and is not finished.
        if (v.Clock != null && !s.Finished)
            clockTimer.Start();
        else
            clockTimer.Stop();
        flip = s.You == 1;
        promoAsk = null;
        // выделение оставляем, только если это нажатая шашка с ходами, иначе сбрасываем
        sel = v.Chain >= 0 && v.Turn == v.Me ? v.Chain
            : v.Legal.Any(m => m.From == sel) ? sel : -1;
        Draw(pv);
        var myMove = !s.Finished && v.Turn == s.You;
        // A capture sound is chosen when fewer cells are occupied or the Captured list grew;
        // otherwise a plain move sound plays. Either sound plays only when the move counter
        // changed.
        if (pv != null && v.Moves != pv.Moves)
            Sound.Play(v.Cells.Count(c => c != 0) < pv.Cells.Count(c => c != 0)
                       || v.Captured.Count > pv.Captured.Count
                    ? (chess ? Sfx.Capture : Sfx.DraughtsCapture)
                    : (chess ? Sfx.Move : Sfx.DraughtsMove));
        // The your-turn sound plays once on entering your move: on the first state, after a
        // finished game, or when the previous view was someone else's turn; the 350 ms delay lets
        // the move sound finish first.
        if (myMove && (pv is null || prev!.Finished || pv.Turn != pv.Me))
            Sound.PlayLater(Sfx.YourTurn, 350);
        // The result sound plays only on the transition from a running game to a finished one.
        if (s.Finished && prev is { Finished: false })
            Sound.PlayLater(s.Outcome == Outcome.Win ? Sfx.Victory
                          : s.Outcome == Outcome.Lose ? Sfx.Defeat : Sfx.Draw, 400);
    }

    public override void OnError()
    {
        sel = -1; // отброшенный сервером клик сбрасывает выделение
        Draw();
    }

    /// <summary>
    /// Picks a uniformly random legal move and sends it with its Promo value; it does nothing when
    /// the game is over or there are no legal moves.
    /// </summary>
    public override void AutoStep(Random rng)
    {
        if (st is not { Finished: false } || v is null || v.Legal.Count == 0) return;
        var m = v.Legal[rng.Next(v.Legal.Count)];
        Send(new BoardMove { From = m.From, To = m.To, Promo = m.Promo });
    }

    // индекс доски -> угол клетки на экране
    private Point Corner(int sq)
    {
        var r = sq / 8;
        var f = sq % 8;
        if (flip) { r = 7 - r; f = 7 - f; }
        return new Point(ox + f * S, oy + r * S);
    }

    /// <summary>
    /// Inverse of Corner; Math.Floor makes points left of or above the board negative, so they
    /// return -1 instead of rounding to 0.
    /// </summary>
    private int SquareAt(Point p)
    {
        var f = (int)Math.Floor((p.X - ox) / S);
        var r = (int)Math.Floor((p.Y - oy) / S);
        if (f is < 0 or > 7 || r is < 0 or > 7)
            return -1;
        if (flip) { r = 7 - r; f = 7 - f; }
        return r * 8 + f;
    }

    private void Click(Point p)
    {
        // Clicks are ignored unless the game is running and it is this seat's turn.
        if (st is not { Finished: false } || v == null || v.Turn != st.You)
            return;
        int sq = SquareAt(p);
        promoAsk = null;
        // Clicking off the board clears the selection.
        if (sq < 0) { sel = -1; Draw(); return; }
        if (sel >= 0)
        {
            // Several legal moves with the same from and to squares differ only in their other
            // fields; the first is kept in promoAsk so DrawPromo can ask for the piece.
            var dests = v.Legal.Where(m => m.From == sel && m.To == sq).ToList();
            if (dests.Count > 0)
            {
                if (dests.Count > 1)
                { promoAsk = dests[0]; Draw(); return; }
                // The selection is kept here; the next Show decides whether it survives.
                Send(new BoardMove { From = sel, To = sq });
                return;
            }
        }
        // иначе: выбор/смена выбранной фигуры (только своей, только если у неё есть ходы)
        sel = v.Legal.Any(m => m.From == sq)
              && v.Chain < 0
                  ? sq
                  : v.Chain >= 0
                      ? v.Chain
                      : -1;
        // The toast only appears for one of your own pieces (positive codes belong to seat 0). In
        // draughts, if every legal move spans two or more rows (a capture, e.g. 18 to 36) or a
        // chain is active, the message says capturing is compulsory.
        if (sel < 0 && v.Cells[sq] != 0 && (v.Cells[sq] > 0) == (st!.You == 0))
            Win.ShowToast(chess
                ? "Этой фигурой ходить некуда"
                : v.Legal.Count > 0 && v.Legal.All(m => Math.Abs(m.From / 8 - m.To / 8) >= 2 || v.Chain >= 0)
                    ? "Бить обязательно — другой шашкой!"
                    : "Этой шашкой ходить некуда");
        Draw();
    }

    /// <summary>
    /// pv comes only from Show; other redraws pass null, so nothing animates.
    /// </summary>
    private void Draw(BoardView? pv = null)
    {
        var gridW = layer.ActualWidth;
        var gridH = layer.ActualHeight;
        if (gridW < 50 || gridH < 50 || v == null || st == null)
            return;
        // Reserves 170 px of height and 360 px of width for seat boxes, clocks and the hint.
        // Example: 900x700 gives min(530, 540) = 530, S = 66, size = 528, ox = 186, oy = 86.
        double size = Math.Min(gridH - 170, gridW - 360);
        S = Math.Floor(size / 8);
        size = S * 8;
        ox = Math.Round((gridW - size) / 2);
        oy = Math.Round((gridH - size) / 2);

        // Every element is rebuilt, so references held into old elements, such as the clock
        // TextBlocks, go stale until DrawClocks replaces them.
        layer.Children.Clear();
        ui.Children.Clear();

        // рама и клетки
        var frame = new Border
        {
            Width = size + 2 * FrameEdge,
            Height = size + 2 * FrameEdge,
            CornerRadius = new CornerRadius(10),
            Background = WalnutFrame,
            BorderBrush = FrameBevel,
            BorderThickness = new Thickness(3),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Opacity = 0.55, Direction = 300 },
            IsHitTestVisible = false
        };
        layer.Children.Add(Place(frame, new Point(ox - FrameEdge, oy - FrameEdge)));
        var rim = new Border
        {
            Width = size + 6, Height = size + 6,
            BorderBrush = BoardRim,
            BorderThickness = new Thickness(3),
            CornerRadius = new CornerRadius(2),
            IsHitTestVisible = false
        };
        layer.Children.Add(Place(rim, new Point(ox - 3, oy - 3)));

        // шах королю текущего хода
        int King = v.Turn == 0 ? 6 : -6;
        int inCheck = chess && v.Check ? Array.IndexOf(v.Cells, King) : -1;
        var destSet = sel >= 0
            ? v.Legal.Where(m => m.From == sel).Select(m => m.To).ToHashSet()
            : new HashSet<int>();

        for (int sq = 0; sq < 64; sq++)
        {
            var at = Corner(sq);
            // Parity of row plus file: square 0 is light and square 1 is dark.
            bool dark = (sq / 8 + sq % 8) % 2 == 1;
            // Mixes row, file and sq/16 to vary the grain between neighbours; e.g. square 9 gives
            // (1 + 3 + 0) % 4 = 0.
            var pat = (sq / 8 + sq % 8 * 3 + sq / 16) % Maple.Length;
            AddRect(at, S, (dark ? Walnut : Maple)[pat]);
            // Overlays stack in order: wood, last-move tint, selection tint, then the red glow on
            // a checked king.
            if (sq == v.LastFrom || sq == v.LastTo) AddRect(at, S, LastTint);
            if (sq == sel) AddRect(at, S, SelTint);
            if (sq == inCheck)
                layer.Children.Add(Place(new Ellipse
                {
                    Width = S,
                    Height = S,
                    Fill = new RadialGradientBrush(Color.FromArgb(0xD0, 255, 48, 48),
                        Color.FromArgb(0, 255, 0, 0))
                }, at));
        }

        // координаты по краям доски
        for (int i = 0; i < 8; i++)
        {
            // Unflipped, the letters run a to h from left to right and board row 0 is labelled 8;
            // for seat 1 both run the other way.
            int r = flip ? 7 - i : i;
            int f = flip ? i : 7 - i;
            var letter = new TextBlock
            {
                Text = ((char)('a' + r)).ToString(),
                Foreground = Hex("#E8D2B0"),
                FontSize = 11
            };
            Put(ui, letter, ox + i * S + S / 2, oy + size + 10, 0.5, 0.5);
            var digit = new TextBlock { Text = (f + 1).ToString(), Foreground = Hex("#E8D2B0"), FontSize = 11 };
            Put(ui, digit, ox - 10, oy + i * S + S / 2, 0.5, 0.5);
        }

        // фигуры; сдвинутые едут со старой клетки, пропавшие гаснут
        var dx = new Dictionary<int, int>();
        var leaving = new List<(int sq, int code)>();
        if (pv != null && pv.Moves != v.Moves)
        {
            var used = new HashSet<int>();
            // Old squares are those whose previous piece is gone or was replaced.
            var old = Enumerable.Range(0, 64).Where(q => pv.Cells[q] != 0 && pv.Cells[q] != v.Cells[q])
                .ToList();
            foreach (var q in Enumerable.Range(0, 64)
                .Where(q => v.Cells[q] != 0 && pv.Cells[q] != v.Cells[q])
                .OrderBy(q => q == v.LastTo ? 0 : 1))
            {
                // The piece on LastTo slides from LastFrom even if its code changed, as in a
                // promotion. Any other new piece, such as the rook in castling, takes the first
                // unused old square holding the same code.
                var f = q == v.LastTo && old.Contains(v.LastFrom)
                    ? v.LastFrom
                    : old.FirstOrDefault(x => !used.Contains(x) && pv.Cells[x] == v.Cells[q], -1);
                if (f >= 0) { used.Add(f); dx[q] = f; }
            }
            // Old pieces left unmatched were captured and fade where they stood.
            leaving.AddRange(old.Where(x => !used.Contains(x)).Select(x => (x, pv.Cells[x])));
        }

        // Fading copies are added before the live pieces, so they paint underneath, and the 260 ms
        // fade starts at 240 ms.
        foreach (var (sq, code) in leaving)
        {
            var g = Piece(code, false);
            Place(g, Corner(sq));
            layer.Children.Add(g);
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260))
            {
                BeginTime = TimeSpan.FromMilliseconds(MoveMs - 80)
            };
            g.BeginAnimation(OpacityProperty, fade);
        }

        for (int sq = 0; sq < 64; sq++)
        {
            if (v.Cells[sq] == 0) continue;
            // Pieces listed in Captured are drawn at 0.4 opacity while still on the board.
            var g = Piece(v.Cells[sq], v.Captured.Contains(sq));
            Place(g, Corner(sq));
            // The selected piece is lifted 3 px; the slide transform replaces the lift if the same
            // piece also moved.
            if (sq == sel) g.RenderTransform = new TranslateTransform(0, -3);
            layer.Children.Add(g);
            if (dx.TryGetValue(sq, out var from))
            {
                // d is the offset from the new corner back to the old one, and both axes animate
                // from d to 0 with the same ease.
                var d = Corner(from) - Corner(sq);
                var move = new TranslateTransform(d.X, d.Y);
                g.RenderTransform = move;
                // Z-index 50 keeps a sliding piece above the pieces it passes over.
                Panel.SetZIndex(g, 50);
                var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
                move.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(d.X, 0, TimeSpan.FromMilliseconds(MoveMs)) { EasingFunction = ease });
                move.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(d.Y, 0, TimeSpan.FromMilliseconds(MoveMs)) { EasingFunction = ease });
            }
        }

        // точки разрешённых ходов выбранной фигуры
        foreach (var q in destSet)
        {
            var at = Corner(q);
            Ellipse dot;
            // An empty target gets a small dot; an occupied one gets a ring around the piece that
            // can be taken.
            if (v.Cells[q] == 0)
            {
                dot = new Ellipse { Width = S * 0.30, Height = S * 0.30, Fill = Frz(Color.FromArgb(192, 240, 176, 60)) };
            }
            else
            {
                // кольцо вокруг фигуры, которую можно взять
                dot = new Ellipse { Width = S * 0.92, Height = S * 0.92, Stroke = SelTint, StrokeThickness = S * 0.08 };
            }
            // Centres the dot or ring inside the square.
            Canvas.SetLeft(dot, at.X + (S - dot.Width) / 2);
            Canvas.SetTop(dot, at.Y + (S - dot.Height) / 2);
            dot.IsHitTestVisible = false;
            layer.Children.Add(dot);
        }

        if (promoAsk != null) DrawPromo(promoAsk);

        // часы: между снимками сервера время отсчитывается локально
        DrawClocks(v, st!, size);

        // Your own seat box always sits below the board and the opponent's above, whichever seat
        // you hold.
        int foe = 1 - st!.You;
        Put(ui, SeatBox(st.Players[foe], false, true), ox, oy - 26, 0, 1);
        Put(ui, SeatBox(st.Players[st.You], true, true), ox, oy + size + 26, 0, 0);

        // The hint is chosen in priority order: opponent's turn, promotion choice, capture chain,
        // selection made, check, then the default prompt.
        var line = st.Finished ? "" : v.Turn != st.You ? $"Ходит {st.Players[v.Turn].Name}"
            : promoAsk != null ? "Во что превратить пешку?"
            : v.Chain >= 0 ? "Бей дальше этой же шашкой!"
            : sel >= 0 ? "Куда пойти? Точки — разрешённые ходы"
            : chess && v.Check ? "Тебе шах! Выбери фигуру"
            : $"Твой ход — выбери {(chess ? "фигуру" : "шашку")}";
        if (line != "")
            Put(ui, HintPlate(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 },
                             MyTurn(st)), ox + size, oy + size + 26, 1, 0);
    }

    private void AddRect(Point at, double s, Brush b)
    {
        var rect = new Rectangle { Width = s, Height = s, Fill = b, IsHitTestVisible = false };
        Canvas.SetLeft(rect, at.X);
        Canvas.SetTop(rect, at.Y);
        layer.Children.Add(rect);
    }

    private FrameworkElement Place(FrameworkElement e, Point at)
    {
        Canvas.SetLeft(e, at.X);
        Canvas.SetTop(e, at.Y);
        return e;
    }

    // шахматная фигура — картинка из ресурсов
    internal static FrameworkElement ChessPiece(int code, double s)
    {
        var img = new Image
        {
            Width = s,
            Height = s,
            IsHitTestVisible = false,
            Source = (code > 0 ? WhitePieces : BlackPieces)[Math.Abs(code) - 1]
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        return img;
    }

    /// <summary>
    /// The file name is the colour letter followed by the piece letter, e.g. wQ.png for code 5.
    /// Images are frozen so every board can share them.
    /// </summary>
    private static BitmapImage[] LoadChessPieces(char color) => "PNBRQK".Select(piece =>
    {
        var image = new BitmapImage(new Uri($"pack://application:,,,/Sydatia;component/ChessPieces/{color}{piece}.png"));
        image.Freeze();
        return image;
    }).ToArray();

    // визуальная шашка; цвет — code>0 кремовая, code<0 тёмная
    private FrameworkElement Piece(int code, bool fading)
    {
        if (chess)
        {
            var img = ChessPiece(code, S);
            img.Opacity = fading ? 0.4 : 1;
            return img;
        }
        var grid = new Grid
        {
            Width = S,
            Height = S,
            IsHitTestVisible = false,
            Opacity = fading ? 0.4 : 1
        };
        double d = S * 0.77;   // диаметр шашки: ~23% клетки по периметру под рамку
        bool cream = code > 0;
        bool king = Math.Abs(code) == 2;

        // Builds an ellipse shifted vertically by d * offset; negative offsets raise the layer
        // above the base disc.
        Ellipse Mass(double diameter, Brush fill, double offset, Brush? stroke = null, double thickness = 0) => new()
        {
            Width = diameter,
            Height = diameter,
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = thickness,
            RenderTransform = new TranslateTransform(0, d * offset)
        };

        // внешний диск — кромка с тенью
        var cMain = ColorOf(cream ? "#FFF2D2" : "#915541");
        var cLit = ColorOf(cream ? "#CFAB74" : "#603728");
        var cDimSoft = ColorOf(cream ? "#98734A" : "#311B16");
        var cDim = ColorOf(cream ? "#765235" : "#21110E");
        var rim = new LinearGradientBrush(cLit, cDim, 35);
        var cover = new LinearGradientBrush(cMain, cDimSoft, 55);

        var ringDepth = king ? 0.11 : 0.04;
        var under = Mass(d, rim, ringDepth, Frz(cDim), d * 0.022);
        under.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = d * 0.18, ShadowDepth = d * 0.075, Opacity = 0.57, Direction = 305
        };
        grid.Children.Add(under);
        if (king)
            grid.Children.Add(Mass(d, rim, 0.03, cover, d * 0.022));
        var lift = king ? -0.08 : -0.035;
        var boss = new RadialGradientBrush(cMain, cDimSoft)
        {
            GradientOrigin = new Point(0.3, 0.23),
            RadiusX = 0.74,
            RadiusY = 0.74
        };
        // Inserts a third stop at offset 0.74 between the constructor's two end stops.
        boss.GradientStops.Insert(1, new GradientStop(cLit, 0.74));
        grid.Children.Add(Mass(d, boss, lift, cover, d * 0.026));
        // внутреннее кольцо и углубление в центре
        grid.Children.Add(Mass(d * 0.75, Brushes.Transparent, lift, cover,
            d * 0.018));
        var valley = new RadialGradientBrush(cMain, cLit)
        {
            GradientOrigin = new Point(0.6, 0.7),
            RadiusX = 0.78,
            RadiusY = 0.78
        };
        grid.Children.Add(Mass(d * 0.63, valley, lift,
            new LinearGradientBrush(cDim, cMain, 65), d * 0.038));
        if (king)
            grid.Children.Add(new TextBlock
            {
                Text = "♛",
                FontSize = d * 0.38,
                Foreground = cream ? Frz(cDim) : Hex("#F2C98C"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontFamily = CrownFont,
                RenderTransform = new TranslateTransform(0, d * lift)
            });
        return grid;
    }

    private void DrawPromo(BoardMove m)
    {
        var at = Corner(m.To);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (int p in new[] { 5, 4, 3, 2 })  // ферзь, ладья, слон, конь
        {
            // The chooser shows pieces in your own colour: positive codes for seat 0.
            var g = Piece(st!.You == 0 ? p : -p, false);
            var cell = new Border
            {
                Child = g,
                Background = Light,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(2),
                Cursor = Cursors.Hand
            };
            // Marking the event handled keeps it from bubbling to layer's handler, which would run
            // Click and clear promoAsk before the move is sent.
            cell.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                Send(new BoardMove { From = m.From, To = m.To, Promo = p });
            };
            g.IsHitTestVisible = false;
            row.Children.Add(cell);
        }
        var box = new Border
        {
            Child = row,
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = Theme.RMd,
            Padding = new Thickness(4),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, Opacity = 0.35 }
        };
        Panel.SetZIndex(box, 100);
        // The horizontal centre is clamped between columns 2 and 6 so the four-cell box stays over
        // the board; e.g. a target in file 0 centres at ox + 2S instead of ox + S/2.
        Put(layer, box, Math.Clamp(at.X + S / 2, ox + 2 * S, ox + 6 * S), at.Y + S + 4, 0.5, 0);
    }

    /// <summary>
    /// Without a clock the references stay null and UpdateClocks skips both seats; otherwise your
    /// clock lines up with the bottom of the board and the opponent's with the top, 30 px to its
    /// right.
    /// </summary>
    private void DrawClocks(BoardView bv, StateMsg s, double size)
    {
        for (int seat = 0; seat < 2; seat++)
        {
            clockText[seat] = null; // перерисовка (поворот доски) — старые элементы удалены
            if (bv.Clock == null) continue;
            var text = new TextBlock { FontSize = 28, FontWeight = FontWeights.Bold };
            Typography.SetNumeralAlignment(text, FontNumeralAlignment.Tabular);
            var box = new Border
            {
                Child = text,
                Background = Theme.Surface,
                CornerRadius = Theme.RMd,
                BorderThickness = new Thickness(2),
                Padding = new Thickness(14, 2, 14, 4),
                IsHitTestVisible = false
            };
            clockText[seat] = text;
            clockBox[seat] = box;
            bool mine = seat == s.You; // часы висят со стороны игрока
            Put(ui, box, ox + size + 30, mine ? oy + size : oy, 0, mine ? 1 : 0);
        }
        // Fills the new boxes immediately instead of waiting up to 100 ms for the timer.
        UpdateClocks();
    }

    /// <summary>
    /// Only the side to move, while the clock runs, subtracts the time elapsed since clockAt, and
    /// the result is clamped at 0. Below 20 s tenths are shown: 15,432 ms reads 0:15.4, while
    /// 65,000 ms reads 1:05.
    /// </summary>
    private void UpdateClocks()
    {
        if (v?.Clock == null || st == null) return;
        for (int seat = 0; seat < 2; seat++)
        {
            if (clockText[seat] is null || clockBox[seat] is null) continue;
            bool running = v.ClockRuns && !st.Finished && v.Turn == seat;
            long ms = Math.Max(0, v.Clock[seat] - (running ? (long)(DateTime.UtcNow - clockAt).TotalMilliseconds : 0));
            var t = TimeSpan.FromMilliseconds(ms);
            clockText[seat]!.Text = ms < 20000
                ? $"{(int)t.TotalMinutes}:{t.Seconds:00}.{t.Milliseconds / 100}"
                : $"{(int)t.TotalMinutes}:{t.Seconds:00}";
            // The border is accent colour on your own running clock, strong on the opponent's
            // running clock, and hidden otherwise.
            clockBox[seat]!.BorderBrush = running && seat == st.You ? Theme.Accent
                : running ? Theme.BorderStrong : Brushes.Transparent;
            clockText[seat]!.Foreground = ms < 10000 ? Theme.Bad : running || st.Finished ? Theme.Text : Theme.Text2;
            // Below 10 s on your own running clock, the tick plays once per whole second as ms /
            // 1000 changes.
            if (running && seat == st.You && ms < 10000 && (int)(ms / 1000) != tickSec)
            {
                tickSec = (int)(ms / 1000);
                Sound.Play(Sfx.ClockTick);
            }
        }
    }
}
