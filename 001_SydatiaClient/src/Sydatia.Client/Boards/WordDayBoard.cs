/*
 * Runs the daily word-guess board. ShowGame stores the latest server view in v and redraws.
 * Letters typed on the physical keyboard or the on-screen keys build up in typed, and Submit sends
 * them as a WordMove. Draw rebuilds the whole Layer canvas each time: a tile grid with one row per
 * try, then, while the game is open, a three-row keyboard whose keys are coloured by the best mark
 * each letter has earned.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sydatia.Core;
using Sydatia.Core.Solo;

// Слово дня: a grid of five-letter tiles, grey / amber / green scoring as in Wordle.
namespace Sydatia.Client.Boards;

public sealed class WordDayBoard : SoloBoard
{
    // Wordle's answer palette
    static readonly Brush Green = Hex("#3E9C6B"), Yellow = Hex("#C9A13A"),
        Gray = Hex("#3A3D38"), Empty = Hex("#1F2120"),
        Rim = Hex("#4A4D47"), RimTyped = Hex("#8A8D85");
    /// <summary>
    /// On-screen keyboard rows in ЙЦУКЕН order; Draw adds Enter and backspace around the last row.
    /// </summary>
    static readonly string[] Rows = ["йцукенгшщзхъ", "фывапролджэ", "ячсмитьбю"];

    WordDayView? v;
    string typed = "";

    public WordDayBoard(MainWindow win) : base(win)
    {
        // The board takes focus on load and on any click, so TextInput and KeyDown keep reaching
        // it.
        Focusable = true;
        FocusVisualStyle = null;
        Loaded += (_, _) => Focus();
        Layer.MouseLeftButtonDown += (_, _) => Focus();
        TextInput += (_, e) => { if (Letter(e.Text) is char c) { Type(c); e.Handled = true; } };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Submit(); e.Handled = true; }
            else if (e.Key == Key.Back) { Erase(); e.Handled = true; }
        };
    }

    protected override bool Restartable => false;     // one word a day

    protected override void ShowGame(StateMsg s, StateMsg? prev)
    {
        // prevV stays null on the first state, so the first view always clears typed and plays no
        // clack.
        var prevV = prev is null ? null : v;
        v = ViewOf<WordDayView>(s);
        // typed is cleared only when the server accepted a new guess, so a rejected word stays in
        // the row for editing.
        if (prevV is null || v.Guesses.Count > prevV.Guesses.Count) typed = "";
        Draw();
        // The clack plays only for a new guess that did not end the game.
        if (prevV is object && v.Guesses.Count > prevV.Guesses.Count && !s.Finished) Sound.Play(Sfx.TileClack);
    }

    protected override string Status()
    {
        if (v is null) return "";
        // The shown attempt number is one past the accepted guesses, e.g. 2 guesses of 6 reads
        // «попытка 3 из 6».
        if (!St!.Finished) return $"Слово дня · попытка {v.Guesses.Count + 1} из {v.Tries}";
        return St.Outcome == Outcome.Win ? "Угадано!" : "Было слово «" + v.Answer + "»";
    }

    protected override IEnumerable<Button> Buttons()
    {
        if (St is { Finished: true } && v is not null)
        {
            yield return MakeButton("Скопировать результат", (_, _) =>
            {
                // A busy clipboard throws COMException; the copy is then dropped without a toast.
                try { Clipboard.SetText(Share()); Win.ShowToast("Скопировано — кидай другу"); }
                catch (System.Runtime.InteropServices.COMException) { }   // clipboard busy, common on Windows
            }, "Secondary");
        }
        else foreach (var b in GiveUp(new WordMove { Give = true })) yield return b;
    }

    // Wordle-style grid in text
    string Share()
    {
        // Daily is parsed as yyyy-MM-dd and printed as dd.MM; when it is null the local Today is
        // used instead.
        var date = DateTime.ParseExact(v!.Daily ?? SoloGame<WordMove>.Today, "yyyy-MM-dd", null);
        // Marks map to squares: 2 green, 1 yellow, anything else black.
        var rows = v.Marks.Select(m => string.Concat(m.Select(x => x switch { 2 => "🟩", 1 => "🟨", _ => "⬛" })));
        return $"Настолкин · Слово дня {date:dd.MM} · {(St!.Outcome == Outcome.Win ? v.Guesses.Count.ToString() : "✗")}/{v.Tries}\n"
            + string.Join("\n", rows);
    }

    void Type(char c)
    {
        // Input is ignored with no state, after the game ends, or once typed already holds
        // WordDayGame.Len letters.
        if (St is null || St.Finished || typed.Length >= WordDayGame.Len) return;
        typed += c;
        Draw();
    }

    void Erase()
    {
        if (typed.Length == 0) return;
        typed = typed[..^1];
        Draw();
    }

    void Submit()
    {
        if (St is null || St.Finished) return;
        // Only the length is checked here; whether the word is accepted is left to whatever
        // handles the sent move.
        if (typed.Length < WordDayGame.Len) { Win.ShowToast("Нужно слово из 5 букв"); return; }
        Send(new WordMove { Word = typed });
    }

    public override void AutoStep(Random rng)
    {
        if (St is null || St.Finished) return;
        // Sends a random word from the answer list as the guess.
        Send(new WordMove { Word = WordDayGame.Answers[rng.Next(WordDayGame.Answers.Length)] });
    }

    // Best colour a letter has shown across the guesses so far, for the keyboard
    int KeyMark(char c)
    {
        // -1 means the letter was never guessed; taking the maximum lets green beat yellow beat
        // grey, e.g. grey in guess 1 then green in guess 3 gives 2.
        int best = -1;
        for (int r = 0; r < v!.Guesses.Count; r++)
            for (int i = 0; i < v.Guesses[r].Length; i++)
                if (v.Guesses[r][i] == c) best = Math.Max(best, v.Marks[r][i]);
        return best;
    }

    protected override void Draw()
    {
        double W = Layer.ActualWidth, H = Layer.ActualHeight;
        // Layout needs a measured Layer; before the first layout pass ActualWidth is 0 and nothing
        // is drawn.
        if (W < 50 || H < 50 || v is null) return;
        Layer.Children.Clear();

        const double kbH = 50, kbGap = 6;
        // Grid height is what is left after fixed top and bottom space and three keyboard rows: at
        // H = 800 it is 800 − 70 − 90 − 168 − 40 = 432, so cell = floor(min(66, 392 / 6)) = 65
        // when Tries is 6.
        double gridH = H - 70 - 90 - 3 * (kbH + kbGap) - 40;
        double cell = Math.Floor(Math.Min(66, (gridH - 40) / WordDayGame.Tries));
        double gap = 8;
        double gridL = (W - 5 * cell - 4 * gap) / 2, gridTop = 80;

        for (int r = 0; r < v.Tries; r++)
        {
            // Past rows show their guess, the current row shows typed while the game is open,
            // later rows are blank.
            string guess = r < v.Guesses.Count ? v.Guesses[r] : (r == v.Guesses.Count && !St!.Finished) ? typed : "";
            for (int i = 0; i < WordDayGame.Len; i++)
            {
                // -1 marks an unscored tile: dark background, with a brighter rim when it holds a
                // typed letter.
                int m = r < v.Guesses.Count ? v.Marks[r][i] : -1;
                var tile = new Border
                {
                    Width = cell, Height = cell, CornerRadius = new(6),
                    Background = m switch { 2 => Green, 1 => Yellow, 0 => Gray, _ => Empty },
                    BorderBrush = m >= 0 ? Brushes.Transparent : i < guess.Length ? RimTyped : Rim,
                    BorderThickness = new(2),
                    Child = new TextBlock
                    {
                        Text = i < guess.Length ? guess[i].ToString().ToUpperInvariant() : "",
                        FontSize = cell * 0.5, FontWeight = FontWeights.Bold, Foreground = Theme.Text,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                Canvas.SetLeft(tile, gridL + i * (cell + gap));
                Canvas.SetTop(tile, gridTop + r * (cell + gap));
                Layer.Children.Add(tile);
            }
        }

        // The keyboard is hidden once the game is finished.
        if (St!.Finished) return;

        double kbTop = gridTop + v.Tries * (cell + gap) + 24;

        for (int row = 0; row < Rows.Length; row++)
        {
            var keys = Rows[row].Select<char, (string, Action, int, double)>(c =>
                (c.ToString().ToUpperInvariant(), () => Type(c), KeyMark(c), 44)).ToList();
            if (row == 2)
            {
                // Enter and backspace get mark -2, so they are neither coloured nor dimmed.
                keys.Insert(0, ("Ввод", Submit, -2, 76));
                keys.Add(("⌫", Erase, -2, 64));
            }
            // Row width is key widths plus gaps between them, e.g. the top row is 12 × 44 + 11 × 6
            // = 594, then centred.
            double total = keys.Sum(k => k.Item4 + kbGap) - kbGap;
            double x = (W - total) / 2;
            foreach (var (label, act, mk, kw) in keys)
            {
                // Focus is taken back after each click, and the buttons are not focusable, so
                // Enter and backspace still reach the board's KeyDown.
                var btn = MakeButton(label, (_, _) => { act(); Focus(); }, mk == 0 ? "Quiet" : "Secondary");
                btn.Width = kw; btn.Height = kbH; btn.MinWidth = 0; btn.Padding = new(0);
                btn.FontSize = 17; btn.Focusable = false;
                if (mk == 2) { btn.Background = Green; btn.Foreground = Theme.Text; }
                else if (mk == 1) { btn.Background = Yellow; btn.Foreground = Theme.Text; }
                else if (mk == 0) btn.Opacity = 0.45;
                Canvas.SetLeft(btn, x);
                Canvas.SetTop(btn, kbTop + row * (kbH + kbGap));
                Layer.Children.Add(btn);
                x += kw + kbGap;
            }
        }
    }
}
