/*
 * Draws and drives a mate-in-N chess puzzle on a WPF canvas from state snapshots. ShowGame keeps
 * the latest PuzzleView, clears the selection, redraws, and picks a move or capture sound by
 * comparing it with the previous view. Draw recomputes the square size and origin, and SqAt and
 * Corner reuse those values. Clicks therefore map through the layout of the last Draw, flipped
 * when Side is 1. A first click selects a piece with legal moves, and a second click sends the
 * move if that pair is legal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Sydatia.Core;
using Sydatia.Core.Boards;
using Sydatia.Core.Solo;

namespace Sydatia.Client.Boards;

/// <summary>
/// Mate in N: white to move, find the forced mate. One wrong guess de-rails you and
/// the right answer is revealed. "Задача дня" is the same code with the same position
/// for everyone on the same date.
/// </summary>
public sealed class PuzzleBoard : SoloBoard
{
    public PuzzleBoard(MainWindow win) : base(win)
    {
        Layer.MouseLeftButtonDown += (_, e) => Click(e.GetPosition(Layer));
    }

    private PuzzleView? v;
    private bool Flip => v?.Side == 1;
    /// <summary>
    /// Input is accepted only while the game is unfinished, a view exists and the view's Turn
    /// equals its Side.
    /// </summary>
    private bool MyTurn => St is { Finished: false } && v is not null && v.Turn == v.Side;
    private double S, ox, oy;
    private int sel = -1;

    protected override void ShowGame(StateMsg s, StateMsg? prev)
    {
        // A null prev marks a fresh state, so no earlier view is compared and no sound plays.
        var was = prev is null ? null : v;
        v = ViewOf<PuzzleView>(s);
        sel = -1;

        Draw();
        // A sound plays only when the move count changed, and fewer occupied cells than before
        // means a capture.
        if (was is not null && v.Moves != was.Moves)
            Sound.Play(v.Cells.Count(c => c != 0) < was.Cells.Count(c => c != 0) ? Sfx.Capture : Sfx.Move);
    }

    // a wrong guess is played automatically — set just the selection back
    public override void OnError()
    {
        sel = -1;
        Draw();
    }

    protected override string Status()
    {
        if (v is not { } w) return "";
        if (!St.Finished) return $"{(w.Side == 0 ? "Белые" : "Чёрные")}: мат в {Words.Plural(w.Left, "ход", "хода", "ходов")}{(w.Daily is null ? "" : " · задача дня")}";
        return St.Outcome == Outcome.Win ? "Мат!" : (w.Answer is null ? "Не решено" : "Верный ход: " + w.Answer);
    }

    protected override IEnumerable<Button> Buttons() => GiveUp(new BoardMove { From = -1 });

    public override void AutoStep(Random rng)
    {
        // Does nothing when it is not the player's turn or there are no legal moves; otherwise it
        // sends a uniformly random legal move.
        if (!MyTurn || v!.Legal.Count == 0) return;
        var m = v.Legal[rng.Next(v.Legal.Count)];
        Send(new BoardMove { From = m.From, To = m.To });
    }

    private int SqAt(Point p)
    {
        // Floor makes points left of or above the origin negative, so they are rejected. For
        // example, with S=50 and ox=100, X=99 gives -1.
        int x = (int)Math.Floor((p.X - ox) / S), y = (int)Math.Floor((p.Y - oy) / S);
        if (x is < 0 or > 7 || y is < 0 or > 7) return -1;
        // Squares are indexed row by row from the top left, so x=2, y=1 gives 10; flipped, the
        // same point gives 6*8+5=53.
        return Flip ? (7 - y) * 8 + 7 - x : y * 8 + x;
    }

    private Point Corner(int sq)
    {
        int row = sq / 8, col = sq % 8;
        // Mirrors the mapping in SqAt, so a drawn square and a click on it agree.
        if (Flip) { row = 7 - row; col = 7 - col; }
        return new Point(ox + col * S, oy + row * S);
    }

    private void Click(Point p)
    {
        if (!MyTurn) return;
        int sq = SqAt(p);
        if (sq < 0) return;
        // The selection is not cleared here; the next ShowGame resets it.
        if (sel >= 0 && v!.Legal.Any(m => m.From == sel && m.To == sq)) { Send(new BoardMove { From = sel, To = sq }); return; }
        // A click on a square with no legal move from it clears the selection.
        sel = v!.Legal.Any(m => m.From == sq) ? sq : -1;
        Draw();
    }

    protected override void Draw()
    {
        double W = Layer.ActualWidth, H = Layer.ActualHeight;
        // Returns without clearing the canvas, so tiny sizes keep the previous drawing.
        if (W < 50 || H < 50 || v is null) return;
        Layer.Children.Clear();
        // Leaves 80 px across and 210 px down for margins and labels; W=880, H=900 gives min(100,
        // 86.25), floored to 86.
        S = Math.Floor(Math.Min((W - 80) / 8, (H - 70 - 90 - 50) / 8));
        ox = Math.Round((W - 8 * S) / 2);
        oy = Math.Round(80 + (H - 70 - 90 - 8 * S) / 2);

        var frame = new Border
        {
            Width = 8 * S + 28, Height = 8 * S + 28, Background = GridBoard.FrameBrush,
            CornerRadius = new CornerRadius(8), IsHitTestVisible = false,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = .5 },
        };
        Canvas.SetLeft(frame, ox - 14); Canvas.SetTop(frame, oy - 14);
        Layer.Children.Add(frame);

        // Yields -1 when no such cell exists, and then no square gets the check tint.
        int king = Array.IndexOf(v.Cells, v.Turn == 0 ? 6 : -6);
        for (int i = 0; i < 64; i++)
        {
            var at = Corner(i);
            bool dark = (i / 8 + i % 8) % 2 == 0;
            Box(at, dark ? GridBoard.LightSq : GridBoard.DarkSq);
            if (i == v.LastFrom || i == v.LastTo) Box(at, GridBoard.LastSq);
            if (i == sel) Box(at, GridBoard.SelSq);
            if (v.Check && i == king) Box(at, Hex("#90E5534B"));
        }

        for (int k = 0; k < 8; k++)
        {
            // Files run along the bottom and ranks down the left, both reversed when flipped.
            int file = Flip ? 7 - k : k, rank = Flip ? k + 1 : 8 - k;
            Put(Layer, new TextBlock { Text = ((char)('a' + file)).ToString(), FontSize = 11, Foreground = Hex("#C8B89A"), IsHitTestVisible = false }, ox + (k + .5) * S, oy + 8 * S + 1, .5, 0);
            Put(Layer, new TextBlock { Text = rank.ToString(), FontSize = 11, Foreground = Hex("#C8B89A"), IsHitTestVisible = false }, ox - 8, oy + (k + .5) * S, .5, .5);
        }

        for (int i = 0; i < 64; i++)
        {
            if (v.Cells[i] == 0) continue;
            var el = GridBoard.ChessPiece(v.Cells[i], S);
            var at = Corner(i);
            Canvas.SetLeft(el, at.X); Canvas.SetTop(el, at.Y);
            Layer.Children.Add(el);
        }

        if (sel >= 0)
            foreach (int dst in v.Legal.Where(m => m.From == sel).Select(m => m.To).Distinct())
            {
                var at = Corner(dst);
                // An empty target gets a small dot and an occupied one a ring.
                Ellipse dot = v.Cells[dst] == 0
                    ? new Ellipse { Width = S * .3, Height = S * .3, Fill = Hex("#C0F0B03C"), IsHitTestVisible = false }
                    : new Ellipse { Width = S * .92, Height = S * .92, Stroke = GridBoard.SelSq, StrokeThickness = S * .08, IsHitTestVisible = false };
                Canvas.SetLeft(dot, at.X + (S - dot.Width) / 2); Canvas.SetTop(dot, at.Y + (S - dot.Height) / 2);
                Layer.Children.Add(dot);
            }
    }

    private void Box(Point at, Brush fill)
    {
        var r = new System.Windows.Shapes.Rectangle { Width = S, Height = S, Fill = fill, IsHitTestVisible = false };
        Canvas.SetLeft(r, at.X); Canvas.SetTop(r, at.Y);
        Layer.Children.Add(r);
    }
}
