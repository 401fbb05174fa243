/*
 * Runs the anagram word game board, building each word as a list of indices into the view's
 * letters rather than as characters, so repeated letters stay separate tiles. Typed letters, tile
 * clicks and auto mode all append to `picked`, and `Submit` sends the resulting word as a
 * `WordMove`. `ShowGame` takes each incoming state, resets the shelf when the letter set changes,
 * and clears the current word when `Found` grows. Every change ends in `Draw`, which rebuilds the
 * whole canvas from `order`, `picked` and the view, or lists all words once the game is finished.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sydatia.Core.Solo;
using Sydatia.Client;

using Sydatia.Core;

namespace Sydatia.Client.Boards;

/// <summary>Собери слово из букв на полке; за каждое слово — в очко.</summary>
public sealed class AnagramBoard : SoloBoard
{
    /// <summary>
    /// Current view; it stays null until the first `ShowGame`, and input handlers and `Draw` return
    /// early while it is null.
    /// </summary>
    private AnagramView? v;
    /// <summary>
    /// Holds positions into `v.Letters`, not characters, so shuffling only reorders the display and
    /// never changes what a picked index means.
    /// </summary>
    private int[] order = [];                // расклад букв на полке (перемешивается)
    /// <summary>
    /// Indices in typing order; `Word`, `Erase` and the slot row all depend on this order, and an
    /// index is added only if it is not already present.
    /// </summary>
    private readonly List<int> picked = [];  // сложенное слово: индексы полки

    public AnagramBoard(MainWindow win) : base(win)
    {
        Focusable = true; // иначе TextInput игнорируется, пока фокус не нажали хоть раз
        FocusVisualStyle = null;
        Loaded += (_, _) => Focus();
        Layer.MouseLeftButtonDown += (_, _) => Focus(); // любой клик возвращает буквам управление
        // Only text that `Letter` turns into a character is marked handled; any other input is
        // left for other handlers.
        TextInput += (_, e) => { if (Letter(e.Text) is { } c) { Type(c); e.Handled = true; } };
        KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter) { Submit(); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Back) { Erase(); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.F5) { Shuffle(); e.Handled = true; }
        };
    }

    protected override void ShowGame(StateMsg s, StateMsg? prev)
    {
        // With no previous state, `old` stays null even if a view exists, so the first state
        // always resets the shelf below.
        var old = prev == null ? null : v;
        v = ViewOf<AnagramView>(s);
        // A new letter set resets the shelf to the order 0..n-1 and drops the partial word, since
        // old indices would point at different letters.
        if (old == null || old.Letters != v.Letters) { order = Enumerable.Range(0, v.Letters.Length).ToArray(); picked.Clear(); }
        // A larger `Found` count means the last word was accepted, so the built word is cleared; a
        // word of full `AnagramGame.Len` length plays the flourish and shorter ones a tick.
        if (old != null && v.Found.Count > old.Found.Count)
        { picked.Clear(); Sound.Play(v.Found[^1].Length == AnagramGame.Len ? Sfx.Flourish : Sfx.Tick); }
        Draw();
    }

    /// <summary>
    /// After a rejected move the partial word is dropped so the player starts over.
    /// </summary>
    public override void OnError() { picked.Clear(); Draw(); }

    protected override string Status() => v is null ? "" : $"Очки: {v.Score} · найдено {v.Found.Count} из {v.Possible}";

    protected override IEnumerable<System.Windows.Controls.Button> Buttons()
    {
        // Giving up is offered only while the game is running.
        if (St is { Finished: false }) yield return MakeButton("Закончить", (_, _) => Send(new WordMove { Give = true }), "Secondary");
    }

    // --- сборка слова -----------------------------------------------------
    private string Word => new(picked.Select(i => v!.Letters[i]).ToArray());

    private void Type(char c)
    {
        if (St is not { Finished: false } || v is null) return;
        // Searches in shelf display order, so a repeated letter takes the leftmost unused tile:
        // with `order` [3,0,5] and letters 3 and 5 both 'а', the first 'а' picks 3 and the next
        // picks 5.
        int j = order.FirstOrDefault(i => v.Letters[i] == c && !picked.Contains(i), -1); // первая ещё не сложенная такая буква
        if (j < 0) return;                                                             // такой буквы на полке больше нет
        picked.Add(j);
        Draw();
    }

    /// <summary>
    /// Removing the last index makes that tile clickable again on the next draw.
    /// </summary>
    private void Erase() { if (picked.Count == 0) return; picked.RemoveAt(picked.Count - 1); Draw(); }

    // Перемешать полку — сложенное слово при этом не трогается (и стираться не будет).
    private void Shuffle() { order = order.OrderBy(_ => Random.Shared.Next()).ToArray(); Draw(); }

    private void Submit()
    {
        // An empty word is never sent; length and validity are not checked here.
        if (St is not { Finished: false } || picked.Count == 0) return;
        Send(new WordMove { Word = Word });
    }

    // Авто-режим — сложить из случайных букв полки какое-нибудь слово.
    public override void AutoStep(Random rng)
    {
        if (St is not { Finished: false } || v is null) return;
        picked.Clear();
        // Takes 3 to 5 distinct random indices (the upper bound of `Next` is exclusive), or fewer
        // if the shelf is shorter.
        foreach (var i in Enumerable.Range(0, v.Letters.Length).OrderBy(_ => rng.Next()).Take(rng.Next(3, 6))) picked.Add(i);
        Submit();
    }

    // --- отрисовка --------------------------------------------------------
    private static readonly Brush Wood = new LinearGradientBrush(
        Color.FromRgb(243, 222, 176), Color.FromRgb(217, 183, 122), 90);
    private static readonly Brush Ink = Hex("#3A2410");
    private static readonly Brush Slot = Hex("#26FFFFFF");
    private static readonly Brush FoundInk = Hex("#4CB782");

    /// <summary>
    /// Used tiles are dimmed to 25% and lose their shadow; corner radius and font scale with the
    /// tile size `t`.
    /// </summary>
    private System.Windows.Controls.Border Tile(char c, double t, bool used) => new()
    {
        Width = t, Height = t, CornerRadius = new CornerRadius(t * 0.14), Background = Wood,
        Opacity = used ? 0.25 : 1,
        Effect = used ? null : new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 3, Opacity = 0.45 },
        Child = new System.Windows.Controls.TextBlock { Text = char.ToUpperInvariant(c).ToString(),
            FontSize = t * 0.52, FontWeight = FontWeights.Bold, Foreground = Ink,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
    };

    protected override void Draw()
    {
        double w = Layer.ActualWidth, h = Layer.ActualHeight;
        // Before layout the sizes are 0, so nothing is drawn; a later call redraws once the layer
        // has real size.
        if (w < 50 || h < 50 || v is null) return;
        Layer.Children.Clear();

        const double panelW = 300;
        // The right 300 units hold the found-words panel, so the tiles are centred in the rest.
        double gridW = w - panelW;

        // 7 плиток на полке — по ширине игрового поля
        double t = Math.Min(72, (gridW - 120) / 8);
        const double gap = 10;
        // Centres `Len` tiles: their total width is `Len*(t+gap)` minus the trailing gap.
        double rowX = (gridW - (AnagramGame.Len * (t + gap) - gap)) / 2, rowY = 130;

        if (!St!.Finished)
        {
            // Сложенное слово: 7 мест, пустые — обозначают длину
            for (int i = 0; i < AnagramGame.Len; i++)
            {
                // Slots past `picked.Count` are drawn as empty placeholders that show how long a
                // word can be.
                var slot = i < picked.Count
                    ? Tile(v.Letters[picked[i]], t, false)
                    : new System.Windows.Controls.Border { Width = t, Height = t,
                        CornerRadius = new CornerRadius(t * 0.14), Background = Slot };
                Canvas.SetLeft(slot, rowX + i * (t + gap)); Canvas.SetTop(slot, rowY);
                Layer.Children.Add(slot);
            }

            rowY += t + 50;
            for (int i = 0; i < order.Length; i++)
            {
                int idx = order[i];
                bool used = picked.Contains(idx);  // каждую букву можно вложить ровно один раз
                var tile = Tile(v.Letters[idx], t, used);
                if (!used)
                {
                    tile.Cursor = System.Windows.Input.Cursors.Hand;
                    // `idx` is a per-iteration local, so each tile's handler adds its own letter
                    // index.
                    tile.MouseLeftButtonDown += (_, e) => { picked.Add(idx); Draw(); e.Handled = true; };
                }
                // Tiles are placed by display position `i`, not by `idx`, which is how `Shuffle`
                // visibly moves them.
                Canvas.SetLeft(tile, rowX + i * (t + gap)); Canvas.SetTop(tile, rowY);
                Layer.Children.Add(tile);
            }

            rowY += t + 34;
            var bar = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            foreach (var (label, act, variant) in new (string, Action, string?)[]
            {
                ("Стереть", Erase, "Secondary"),
                ("Перемешать", Shuffle, "Secondary"),
                ("Проверить", Submit, null)
            })
            {
                // Focus returns to the board after each button so keyboard typing continues.
                var b = MakeButton(label, (_, _) => { act(); Focus(); }, variant);
                b.Margin = new Thickness(5, 0, 5, 0);
                b.Focusable = false; // иначе Пробел жмёт кнопку, а не печатает букву
                bar.Children.Add(b);
            }
            Put(Layer, bar, gridW / 2, rowY, 0.5, 0);
        }
        else
        {
            // Конец: все возможные слова, найденные выделены
            var found = new HashSet<string>(v.Found);
            var list = new System.Windows.Controls.WrapPanel { Width = Math.Min(gridW - 100, 760) };
            // A null `All` lists no words.
            foreach (var s in v.All ?? [])
                list.Children.Add(new System.Windows.Controls.TextBlock { Text = s, FontSize = 15, Margin = new Thickness(0, 2, 14, 2),
                    Foreground = found.Contains(s) ? FoundInk : Theme.Text2,
                    FontWeight = found.Contains(s) ? FontWeights.SemiBold : FontWeights.Normal });
            Put(Layer, new System.Windows.Controls.TextBlock { Text = "Все слова из этих букв:", FontSize = 17,
                FontWeight = FontWeights.SemiBold, Foreground = Theme.Text }, gridW / 2, 90, 0.5, 0);
            Put(Layer, new System.Windows.Controls.ScrollViewer { Content = list,
                MaxHeight = h - 70 - 90 - 70, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto }, gridW / 2, 126, 0.5, 0);
        }

        // Список найденных слов сбоку
        var col = new System.Windows.Controls.StackPanel { Width = panelW - 40 };
        col.Children.Add(new System.Windows.Controls.TextBlock { Text = "Найдено", FontSize = 15,
            FontWeight = FontWeights.SemiBold, Foreground = Theme.Text2, Margin = new Thickness(0, 0, 0, 8) });
        // Newest words are shown first.
        foreach (var s in Enumerable.Reverse(v.Found))
        {
            var row = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var pts = new System.Windows.Controls.TextBlock { Text = "+" + AnagramGame.Points(s),
                Foreground = Theme.Accent, FontSize = 15 };
            System.Windows.Controls.DockPanel.SetDock(pts, System.Windows.Controls.Dock.Right);
            row.Children.Add(pts);
            row.Children.Add(new System.Windows.Controls.TextBlock { Text = s, Foreground = Theme.Text, FontSize = 15 });
            col.Children.Add(row);
        }
        var panel = new System.Windows.Controls.Border { Background = Theme.Surface85, CornerRadius = Theme.RMd,
            Padding = new Thickness(16), BorderBrush = Theme.Border, BorderThickness = new Thickness(1),
            Child = new System.Windows.Controls.ScrollViewer { Content = col,
                MaxHeight = h - 70 - 90 - 60, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto } };
        // Pins the panel 10 units from the right edge, inside the reserved `panelW` strip.
        Canvas.SetLeft(panel, w - panelW - 10); Canvas.SetTop(panel, 80);
        Layer.Children.Add(panel);
    }
}
