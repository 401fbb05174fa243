/*
 * Draws a 9×9 sudoku on the Layer canvas, with a digit pad to its right, from the SudokuView
 * carried in each state message. Clicks, arrow keys and the N key change only the local selection
 * and notes mode. Every entry, check, hint or give-up goes out through Send as a SudokuMove, and
 * the board changes only when the next state arrives in ShowGame. ShowGame then redraws and picks
 * a sound by comparing the new view with the old one. Draw rebuilds every shape each time and
 * stores the cell size and origin that the click handler later reuses.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Sydatia.Core;
using Sydatia.Core.Solo;
using InputKey = System.Windows.Input.Key;

namespace Sydatia.Client.Boards;

/// <summary>Судоку — 9×9 крупно с маленькой панелью цифр.</summary>
public sealed class SudokuBoard : SoloBoard
{
    private static readonly Brush Paper = Board.Hex("#F7F3E8");
    private static readonly Brush Thin = Board.Hex("#B9C3CF");
    private static readonly Brush Thick = Board.Hex("#3B4654");
    private static readonly Brush GivenInk = Board.Hex("#1E2530");
    private static readonly Brush MyInk = Board.Hex("#1F5FA8");
    private static readonly Brush NoteInk = Board.Hex("#6B7480");
    private static readonly Brush SelFill = Board.Hex("#F6D27A");
    private static readonly Brush PeerFill = Board.Hex("#E9E2CF");
    private static readonly Brush SameFill = Board.Hex("#F0DDA6");
    private static readonly Brush WrongFill = Board.Hex("#F2C4C1");
    private static readonly Brush WrongInk = Board.Hex("#C62828");

    private SudokuView? v;
    private bool notes;           // режим пометок: карандаш под цифрами
    /// <summary>
    /// These hold the cell size and the top-left origin of the grid in Layer coordinates. Draw sets
    /// them, and the click handler, Rect and digit placement read them.
    /// </summary>
    private double S, ox, oy;
    /// <summary>
    /// Cell index 0..80 counts row by row, so 40 is row 4, column 4.
    /// </summary>
    private int sel = 40;         // выбранная клетка — центр, чтобы сразу было с чего начать

    public SudokuBoard(MainWindow win) : base(win)
    {
        Focusable = true;
        FocusVisualStyle = null;
        Layer.MouseLeftButtonDown += (_, e) =>
        {
            Focus();
            var p = e.GetPosition(Layer);
            // Turns the click point into a column and row using the last drawn size; clicks
            // outside the grid, including on the paper margin, are ignored. For example, with S=50
            // and ox=100, a click at x=260 gives column 3.
            var c = (int)Math.Floor((p.X - ox) / S); var r = (int)Math.Floor((p.Y - oy) / S);
            if (c >= 0 && c < 9 && r >= 0 && r < 9) { sel = r * 9 + c; Draw(); }
        };
        KeyDown += (_, e) => Key(e);
        // Focus is taken on load and on each click so that KeyDown reaches this control.
        Loaded += (_, _) => Focus();
    }

    protected override void ShowGame(StateMsg s, StateMsg? prev)
    {
        // The old view is kept only when a previous state exists, so the first state drawn plays
        // no sound.
        var was = prev is null ? null : v;
        v = Board.ViewOf<SudokuView>(s);
        Draw();
        if (was is null) return;
        // The error sound plays only when wrong cells appear where there were none; otherwise any
        // change in digits or notes plays the pen sound.
        if (v.Wrong.Length > 0 && was.Wrong.Length == 0) Sound.Play(Sfx.Error);
        else if (!v.Cells.SequenceEqual(was.Cells) || !v.Notes.SequenceEqual(was.Notes)) Sound.Play(Sfx.PenMark);
    }

    /// <summary>
    /// While playing, the status shows the level, or the daily title for a daily game. After the
    /// game finishes, a win reads as solved and any other outcome as the solution being shown.
    /// </summary>
    protected override string Status() =>
        v is null ? "" : !St!.Finished ? v.Daily is null ? "Сложность: " + v.Level : "Судоку дня" :
        St.Outcome == Outcome.Win ? "Решено!" : "Решение показано";

    /// <summary>Проверить — подсветить ошибки, подсказка — открыть цифру в выбранной клетке.</summary>
    protected override IEnumerable<Button> Buttons()
    {
        if (St?.Finished is false && v is not null)
        {
            yield return Board.MakeButton("Проверить", (_, _) => Send(new SudokuMove { Kind = "check" }), "Secondary");
            // The hint targets the currently selected cell, and the button is disabled once no
            // hints remain.
            var hint = Board.MakeButton("Подсказка (" + v.HintsLeft + ")", (_, _) => Send(new SudokuMove { Kind = "hint", Cell = sel }), "Secondary");
            hint.IsEnabled = v.HintsLeft > 0;
            hint.ToolTip = "Откроет цифру в выбранной клетке. С подсказками рекорд не засчитывается";
            yield return hint;
            foreach (var b in GiveUp(new SudokuMove { Kind = "give" })) yield return b;
        }
    }

    public override void AutoStep(Random rng)
    {
        if (St is null || St.Finished || v is null) return;
        var empty = Enumerable.Range(0, 81).Where(c => v.Cells[c] == 0).ToList();
        // Picks a random empty cell and a random digit 1–9; Next(3) == 0 makes it a note one time
        // in three.
        if (empty.Count > 0) Send(new SudokuMove { Cell = empty[rng.Next(empty.Count)], Digit = rng.Next(1, 10), Note = rng.Next(3) == 0 });
    }

    private void Key(KeyEventArgs e)
    {
        if (St?.Finished is not false || v is null) return;
        // Top-row and numpad digits 1–9 map to their value, and 0, Delete and Backspace map to 0,
        // which clears the cell. Any other key gives -1 and falls through to navigation.
        var d = e.Key switch
        {
            >= InputKey.D1 and <= InputKey.D9 => (int)e.Key - (int)InputKey.D0,
            >= InputKey.NumPad1 and <= InputKey.NumPad9 => (int)e.Key - (int)InputKey.NumPad0,
            InputKey.D0 or InputKey.NumPad0 or InputKey.Delete or InputKey.Back => 0,
            _ => -1,
        };
        if (d >= 0) { Enter(d); e.Handled = true; return; }
        var step = e.Key switch { InputKey.Left => -1, InputKey.Right => 1, InputKey.Up => -9, InputKey.Down => 9, _ => 0 };
        if (step != 0)
        {
            var r = sel / 9; var c = sel % 9;
            // Arrows wrap around the edges, so Left from column 0 goes to column 8 and Down from
            // row 8 goes to row 0. Dividing the step by 9 turns ±9 into a row change of ±1.
            if (step == -1 || step == 1) c = (c + step + 9) % 9; else r = (r + step / 9 + 9) % 9;
            sel = r * 9 + c; Draw(); e.Handled = true;
        }
        else if (e.Key == InputKey.N) { notes = !notes; Draw(); e.Handled = true; }
    }

    private void Enter(int d)
    {
        if (v is null || St?.Finished is not false) return;
        if (v.Given[sel]) { Win.ShowToast("Эта цифра дана в условии"); return; }
        // Given cells are refused locally before anything is sent, and clearing (digit 0) is never
        // sent as a note, even in notes mode.
        Send(new SudokuMove { Cell = sel, Digit = d, Note = notes && d != 0 });
    }

    protected override void Draw()
    {
        var w = Layer.ActualWidth; var h = Layer.ActualHeight;
        // Skips drawing until the canvas has a usable size and a view exists.
        if (w < 50 || h < 50 || v is null) return;
        Layer.Children.Clear();
        var panel = 230d;
        // The cell size fits the grid into the width left after 230 for the pad and 80 of margin,
        // and into the height left after 70 at the top plus 90 and 30 reserved, floored to a whole
        // number. For example, a 1200×900 canvas gives min(98.9, 78.9), which becomes 78.
        S = Math.Floor(Math.Min((w - panel - 80) / 9, (h - 70 - 90 - 30) / 9));
        // Centres the grid horizontally in the space left of the pad, and vertically between the
        // 70 top band and the 90 reserved below.
        ox = Math.Round((w - panel - S * 9) / 2);
        oy = Math.Round(70 + (h - 70 - 90 - S * 9) / 2);
        var paper = new Border { Width = S * 9 + 24, Height = S * 9 + 24, Background = Paper, CornerRadius = new(6), IsHitTestVisible = false,
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = 0.5 } };
        Canvas.SetLeft(paper, ox - 12); Canvas.SetTop(paper, oy - 12);
        Layer.Children.Add(paper);
        var cell = v.Cells[sel];
        // Peers of the selected cell come from SudokuGame.Peers and are put in a set for lookup
        // inside the loop.
        var peers = Sydatia.Core.Solo.SudokuGame.Peers(sel).ToHashSet();
        for (var i = 0; i < 81; i++)
        {
            // Fill priority runs from wrong cell, to selected cell, to cells holding the same
            // digit as the selection, to peers; all other cells stay unfilled.
            var fill = v.Wrong.Contains(i) ? WrongFill : i == sel ? SelFill
                : cell != 0 && v.Cells[i] == cell ? SameFill
                : peers.Contains(i) ? PeerFill : null!;
            if (fill is not null) Rect(i, fill);
            // Digits are drawn centred in the cell and in bold for givens. An empty cell with
            // notes shows each set bit d of the mask (bit 0 unused) as a small d in a 3×3
            // mini-grid at column (d-1)%3 and row (d-1)/3, so 5 lands in the middle.
            if (v.Cells[i] != 0)
                Board.Put(Layer, new TextBlock { Text = v.Cells[i].ToString(), FontSize = S * 0.6,
                    FontWeight = v.Given[i] ? FontWeights.Bold : FontWeights.Medium,
                    Foreground = v.Wrong.Contains(i) ? WrongInk : v.Given[i] ? GivenInk : MyInk, IsHitTestVisible = false },
                    ox + (i % 9 + .5) * S, oy + (i / 9 + .5) * S, .5, .5);
            else if (v.Notes[i] != 0)
                for (var d = 1; d <= 9; d++)
                    if ((v.Notes[i] & (1 << d)) != 0)
                        Board.Put(Layer, new TextBlock { Text = d.ToString(), FontSize = S * 0.22, Foreground = NoteInk, IsHitTestVisible = false },
                            ox + (i % 9 + ((d - 1) % 3 + .5) / 3) * S, oy + (i / 9 + ((d - 1) / 3 + .5) / 3) * S, .5, .5);
        }
        // Draws ten lines in each direction; every third one, at the box borders and the outer
        // edge, is thicker.
        for (var i = 0; i <= 9; i++)
        {
            var thick = i % 3 == 0;
            var b = thick ? Thick : Thin; var t = thick ? 2.5 : 1;
            Layer.Children.Add(new Line { X1 = ox + i * S, Y1 = oy, X2 = ox + i * S, Y2 = oy + 9 * S, Stroke = b, StrokeThickness = t, IsHitTestVisible = false });
            Layer.Children.Add(new Line { X1 = ox, Y1 = oy + i * S, X2 = ox + 9 * S, Y2 = oy + i * S, Stroke = b, StrokeThickness = t, IsHitTestVisible = false });
        }
        // The pad sits 50 to the right of the grid, with its top aligned to the grid's top.
        Pad(ox + S * 9 + 50, oy);
    }

    private void Rect(int i, Brush fill)
    {
        var r = new Rectangle { Width = S, Height = S, Fill = fill, IsHitTestVisible = false };
        Canvas.SetLeft(r, ox + i % 9 * S); Canvas.SetTop(r, oy + i / 9 * S);
        Layer.Children.Add(r);
    }

    /// <summary>Панель: цифры 1–9 (полностью поставленная цифра гаснет), стереть, пометки.</summary>
    private void Pad(double x, double y)
    {
        // The pad is left out once the game is finished.
        if (St?.Finished is not false) return;
        var grid = new UniformGrid { Columns = 3, Width = 180 };
        for (var d = 1; d <= 9; d++)
        {
            // The loop variable is copied so that each button's handler enters its own digit.
            var digit = d;
            var b = Board.MakeButton(d.ToString(), (_, _) => Enter(digit), "Secondary");
            // Pad buttons don't take focus, so digit and arrow keys keep reaching the board after
            // a pad click.
            b.FontSize = 22; b.Height = 54; b.Padding = new(0); b.MinWidth = 0; b.Margin = new(3); b.Focusable = false;
            // A digit already placed nine times is dimmed but stays clickable.
            if (v!.Cells.Count(c => c == digit) >= 9) b.Opacity = 0.4;
            grid.Children.Add(b);
        }
        var panel = new StackPanel();
        panel.Children.Add(grid);
        var erase = Board.MakeButton("Стереть", (_, _) => Enter(0), "Secondary");
        erase.Margin = new(3, 8, 3, 3); erase.Focusable = false;
        panel.Children.Add(erase);
        // The notes toggle changes only local state and redraws; while on, it drops the
        // "Secondary" style.
        var pm = Board.MakeButton(notes ? "Пометки: вкл" : "Пометки: выкл", (_, _) => { notes = !notes; Draw(); }, notes ? null : "Secondary");
        pm.Margin = new(3); pm.Focusable = false; pm.ToolTip = "Маленькие цифры-заметки (клавиша N)";
        panel.Children.Add(pm);
        Canvas.SetLeft(panel, x); Canvas.SetTop(panel, y);
        Layer.Children.Add(panel);
    }
}
