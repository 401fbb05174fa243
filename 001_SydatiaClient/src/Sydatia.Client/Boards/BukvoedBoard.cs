/*
 * Renders a networked word-tile game as a WPF panel: a square letter board with bonus squares, the
 * player's rack, a live score preview, action buttons and a side column with seats, bag count and
 * the server log. Show stores each server state and its decoded game view and then calls Draw,
 * which rebuilds every child element from scratch. Clicks on the rack and board only edit local
 * draft state (pending tiles, swap set, selection), and nothing reaches the server until a button
 * or AutoStep calls Send. The draft is dropped whenever the server's board, rack or turn changes,
 * or when the server rejects a move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sydatia.Core;
using Sydatia.Core.Bukvoed;

namespace Sydatia.Client.Boards;

public sealed class BukvoedBoard : Board
{
    /// <summary>
    /// Board side length; cells are numbered row-major from 0 to S*S-1, so Draw places cell 17 on a
    /// 15-wide board at row 1, column 2.
    /// </summary>
    const int S = BukvoedGame.Size;
    /// <summary>
    /// Pixel size of one square; the board grid is S*Cell on each side and the Viewbox scales it to
    /// the space available.
    /// </summary>
    const double Cell = 38;
    static readonly Brush TileBg = new SolidColorBrush(Color.FromRgb(243, 227, 191));   // buff-цвет фишки
    static readonly Brush TileNew = new SolidColorBrush(Color.FromRgb(255, 215, 122));
    static readonly Brush TileText = new SolidColorBrush(Color.FromRgb(43, 34, 20));
    static readonly Brush Empty = new SolidColorBrush(Color.FromRgb(116, 86, 64));
    static readonly Brush TW = new SolidColorBrush(Color.FromRgb(184, 59, 59));
    static readonly Brush DW = new SolidColorBrush(Color.FromRgb(201, 122, 140));
    static readonly Brush TL = new SolidColorBrush(Color.FromRgb(46, 111, 184));
    static readonly Brush DL = new SolidColorBrush(Color.FromRgb(111, 168, 216));

    readonly Grid boardGrid = new() { Width = S * Cell, Height = S * Cell };
    readonly StackPanel rack = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
    readonly WrapPanel buttons = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
    readonly TextBlock preview = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center,
                                         Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    readonly StackPanel side = new();
    readonly Border picker;
    readonly WrapPanel pickerLetters = new() { Width = 340 };

    /// <summary>
    /// Latest server state and its game view; both stay null until the first Show, and Draw does
    /// nothing until then.
    /// </summary>
    StateMsg? st;
    BukvoedView? bv;

    /// Фишка на поле, ещё не подтверждённая: какой фишкой со стойки положена и куда.
    readonly List<(int rackIndex, PlacedTile tile)> pending = new();
    readonly HashSet<int> swap = new();          // индексы стойки в режиме обмена
    int selected = -1;                           // фишка со стойки, выбранная для размещения
    int starCell = -1;                           // куда кладём звёздочку (нужен выбор буквы)
    bool swapMode;

    public BukvoedBoard(MainWindow win) : base(win)
    {
        Background = WoodArt.Tabletop;
        for (int i = 0; i < S; i++) { boardGrid.RowDefinitions.Add(new RowDefinition()); boardGrid.ColumnDefinitions.Add(new ColumnDefinition()); }

        // Квадратное поле по центру, панель справа, стойка + кнопки снизу.
        var grid = new Grid { Margin = new Thickness(16, 16, 16, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });

        // Левая колонка: подпись, стойка и кнопки прижаты к низу DockPanel, поле занимает остальное место.
        var left = new DockPanel();
        var bottom = new StackPanel();
        bottom.Children.Add(preview);
        bottom.Children.Add(rack);
        bottom.Children.Add(buttons);
        DockPanel.SetDock(bottom, Dock.Bottom);
        left.Children.Add(bottom);
        left.Children.Add(new Viewbox { Child = new Border { Child = boardGrid, BorderBrush = Theme.Border, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(4) } });
        grid.Children.Add(left);
        Grid.SetColumn(side, 1);
        side.Margin = new Thickness(16, 60, 0, 0);
        grid.Children.Add(side);
        Children.Add(grid);

        // Выбор буквы для звёздочки.
        var p = new StackPanel();
        p.Children.Add(new TextBlock { Text = "Какую букву изображает звёздочка?", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text, Margin = new Thickness(0, 0, 0, 10) });
        p.Children.Add(pickerLetters);
        // Cancelling clears only the target cell; the rack selection stays, so the star can be
        // placed elsewhere.
        var cancel = MakeButton("Отмена", (_, _) => { starCell = -1; picker.Visibility = Visibility.Collapsed; }, "Quiet");
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        p.Children.Add(cancel);
        picker = new Border { Background = Theme.Surface, BorderBrush = Theme.Border, BorderThickness = new Thickness(1), CornerRadius = Theme.RMd, Padding = new Thickness(16), Child = p,
                              HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        const string letters = "абвгдежзийклмнопрстуфхцчшщъыьэюя";
        foreach (char c in letters)
        {
            char letter = c;
            var b = MakeButton(char.ToUpperInvariant(c).ToString(), (_, _) => PlaceStar(letter), "Secondary");
            b.MinWidth = Cell; b.MinHeight = Cell; b.Padding = new Thickness(0); b.Margin = new Thickness(2);
            pickerLetters.Children.Add(b);
        }
        Children.Add(picker);
    }

    public override bool ShowHistory => false;

    /// <summary>
    /// True only while the game is running, a view exists and the view's turn index equals this
    /// client's seat.
    /// </summary>
    bool MyTurn => st is { Finished: false } && bv != null && bv.Turn == st.You;

    public override void Show(StateMsg s, StateMsg? prev)
    {
        var v = ViewOf<BukvoedView>(s);
        // A null prev is treated like a first display: before is null, so the draft is reset
        // unconditionally.
        var before = prev == null ? null : bv;
        st = s; bv = v;
        // Если доска, стойка или очерёдность изменились — наброски сбрасываются, нумерация стойки могла уехать.
        if (before == null || before.Rack != v.Rack || before.Cells != v.Cells || before.Turn != v.Turn)
        { pending.Clear(); swap.Clear(); swapMode = false; selected = -1; }

        if (before != null && before.Cells != v.Cells) Sound.Play(Sfx.TileClack);
        // The your-turn sound fires only when the turn has just moved to this seat, 300 ms later,
        // after the tile sound.
        if (before != null && before.Turn != v.Turn && v.Turn == s.You) Sound.PlayLater(Sfx.YourTurn, 300);
        // Win or loss sounds only on the transition from an unfinished to a finished state, not on
        // every later refresh.
        if (s.Finished && prev is { Finished: false }) Sound.Play(s.Outcome == Outcome.Win ? Sfx.Win : Sfx.Lose);
        Draw();
    }

    public override void OnError()
    {
        // Сервер отклонил ход — наброски больше не отражают его состояние.
        pending.Clear();
        Draw();
    }

    /// Автоход: составляем слово из фишек стойки перебором вариантов (`BukvoedGame.BestMove`).
    public override void AutoStep(Random rng)
    {
        if (!MyTurn || bv == null) return;
        // Board text and a star mask are copied because BestMove takes arrays; the search gets a
        // deadline 500 ms from now, and a null result becomes a pass.
        var cells = bv.Cells.ToCharArray();
        var stars = new bool[S * S];
        foreach (int st in bv.Stars) stars[st] = true;
        var tiles = BukvoedGame.BestMove(cells, stars, bv.Rack.ToList(), DateTime.UtcNow.AddMilliseconds(500));
        Send(tiles == null ? new BukvoedMove { Kind = BKind.Pass } : new BukvoedMove { Kind = BKind.Place, Tiles = tiles });
    }

    // ---------- ввод ----------

    void CellClick(int cell)
    {
        if (!MyTurn || swapMode) return;
        // Clicking a drafted tile takes it back, which frees its rack slot; the selection is left
        // unchanged.
        int onCell = pending.FindIndex(x => x.tile.Cell == cell);
        if (onCell >= 0)                         // клик по ещё не подтверждённой фишке — отдать её
        {
            pending.RemoveAt(onCell);
            Draw();
            return;
        }
        // Occupied cells and clicks with no rack tile selected are ignored.
        if (bv!.Cells[cell] != ' ' || selected < 0) return;
        char letter = bv.Rack[selected];
        // A blank tile needs a letter first, so placement waits for PlaceStar, which the picker
        // buttons call.
        if (letter == '*') { starCell = cell; picker.Visibility = Visibility.Visible; return; }
        pending.Add((selected, new PlacedTile { Cell = cell, Letter = letter }));
        // Auto-advances to the lowest unused rack slot so consecutive cell clicks keep laying
        // tiles, and it becomes -1 once every slot is used.
        selected = NextFree();
        Sound.Play(Sfx.TileClack);
        Draw();
    }

    void PlaceStar(char asLetter)
    {
        picker.Visibility = Visibility.Collapsed;
        // Guards against the selection or target cell having been cleared while the picker was
        // open.
        if (starCell < 0 || selected < 0) return;
        // The chosen letter is stored with Star set, so Tile draws it in brown and scores it 0.
        pending.Add((selected, new PlacedTile { Cell = starCell, Letter = asLetter, Star = true }));
        starCell = -1;
        selected = NextFree();
        Draw();
    }

    /// <summary>
    /// Example: with seven rack tiles and pending using indices 0 and 2, this returns 1; with all
    /// seven used, DefaultIfEmpty makes it -1.
    /// </summary>
    int NextFree() =>
        Enumerable.Range(0, bv!.Rack.Length).Where(i => !pending.Any(x => x.rackIndex == i)).DefaultIfEmpty(-1).First();

    void RackClick(int i)
    {
        if (!MyTurn) return;
        if (swapMode)
        {
            // Toggle: Remove returns false when the index is absent, and only then is it added.
            if (!swap.Remove(i)) swap.Add(i);
        }
        else
            selected = selected == i ? -1 : i;
        Draw();
    }

    /// <summary>
    /// Builds one tile face; fonts scale with size, so a 38-pixel square gives a 35-pixel tile with
    /// a 20.9-point letter and a 9.88-point score.
    /// </summary>
    static Border Tile(char letter, bool star, double size, Brush bg)
    {
        var face = new Grid();
        face.Children.Add(new TextBlock { Text = char.ToUpperInvariant(letter).ToString(), FontSize = size * 0.55, FontWeight = FontWeights.Bold,
                                          Foreground = star ? Brushes.SaddleBrown : TileText, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        // Placed blanks score 0, while a raw '*' on the rack gets no point label at all.
        int points = star ? 0 : BukvoedGame.Points(letter);
        if (letter != '*')
            face.Children.Add(new TextBlock { Text = points.ToString(), FontSize = size * 0.26, Foreground = TileText,
                                              HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                                              Margin = new Thickness(0, 0, size * 0.08, size * 0.02) });
        return new Border { Width = size - 3, Height = size - 3, Background = bg, CornerRadius = new CornerRadius(4),
                            Child = face, BorderBrush = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)), BorderThickness = new Thickness(0, 0, 1.5, 2) };
    }

    void Draw()
    {
        // Pattern matching copies the fields into locals, and nothing is drawn before the first
        // Show.
        if (st is not { } s || bv is not { } v) return;
        boardGrid.Children.Clear();
        var stars = v.Stars.ToHashSet();

        for (int cell = 0; cell < S * S; cell++)
        {
            // FirstOrDefault on a value tuple yields a default tuple whose tile is null, which is
            // what the check below tests for.
            var p = pending.FirstOrDefault(x => x.tile.Cell == cell);
            FrameworkElement f;
            // Drafted tiles take precedence over the board contents; tiles from the last move get
            // a lighter background.
            if (p.tile != null)
                f = Tile(p.tile.Letter, p.tile.Star, Cell, TileNew);
            else if (v.Cells[cell] != ' ')
                f = Tile(v.Cells[cell], stars.Contains(cell), Cell, v.LastMove.Contains(cell) ? new SolidColorBrush(Color.FromRgb(255, 236, 184)) : TileBg);
            else
            {
                char bonus = BukvoedGame.Bonus(cell);
                // Bonus letters map to triple word, double word, triple letter and double letter;
                // the center double-word square shows a star instead.
                var (bg, label) = bonus switch
                {
                    'T' => (TW, "×3\nслово"),
                    'D' => (DW, cell == BukvoedGame.Center ? "★" : "×2\nслово"),
                    't' => (TL, "×3\nбуква"),
                    'd' => (DL, "×2\nбуква"),
                    _ => (Empty, ""),
                };
                f = new Border { Width = Cell - 3, Height = Cell - 3, Background = bg, CornerRadius = new CornerRadius(3),
                                 Child = new TextBlock { Text = label, FontSize = label == "★" ? 18 : 8, Foreground = Brushes.White,
                                                         TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                                                         VerticalAlignment = VerticalAlignment.Center, Opacity = 0.85 } };
            }
            // The hand cursor appears only where a click would act: on a drafted tile, or on an
            // empty cell while a rack tile is selected.
            f.Cursor = MyTurn && !swapMode && (p.tile != null || v.Cells[cell] == ' ' && selected >= 0) ? Cursors.Hand : null;
            // Elements are rebuilt on every Draw, so handlers are attached afresh and never pile
            // up.
            f.MouseLeftButtonUp += (_, _) => CellClick(cell);
            Grid.SetRow(f, cell / S); Grid.SetColumn(f, cell % S);
            boardGrid.Children.Add(f);
        }

        // Стойка.
        rack.Children.Clear();
        for (int i = 0; i < v.Rack.Length; i++)
        {
            int idx = i;
            bool onBoard = pending.Any(x => x.rackIndex == idx);
            // Rack slots already on the board are dimmed and get no click handler.
            var f = Tile(v.Rack[i], false, 50, onBoard ? Theme.Surface3 : TileBg);
            f.Margin = new Thickness(3);
            f.Opacity = onBoard ? 0.35 : 1;
            // A selected slot is raised 8 pixels with the accent border, and a slot marked for
            // exchange gets the Bad border.
            if (!onBoard && (selected == i || swap.Contains(i)))
            {
                f.BorderBrush = swap.Contains(i) ? Theme.Bad : Theme.Accent;
                f.BorderThickness = new Thickness(3);
                f.RenderTransform = new TranslateTransform(0, -8);
            }
            f.Cursor = MyTurn && !onBoard ? Cursors.Hand : null;
            if (!onBoard) f.MouseLeftButtonUp += (_, _) => RackClick(idx);
            rack.Children.Add(f);
        }

        // Предпросмотр: какие слова получит раскладка из наброска (ошибки тоже показываем — отсюда и удобнее её чинить).
        if (pending.Count > 0)
        {
            // Holds the existing star positions, which Evaluate receives along with the drafted
            // tiles.
            var move = new bool[S * S];
            foreach (int st in v.Stars) move[st] = true;
            var r = BukvoedGame.Evaluate(v.Cells.ToCharArray(), move,
                pending.Select(x => x.tile).ToList());
            // Shows either Evaluate's error or the words formed with the score, so a faulty layout
            // can be adjusted from here.
            preview.Text = r.Error ?? $"{string.Join(", ", r.Words.Select(w => w.ToUpperInvariant()))}: +{r.Score}";
            preview.Foreground = r.Error != null ? Hex("#FF8A8A") : Theme.Good;
        }
        else
        {
            // With no draft, the line instead names whose turn it is or hints at the next step.
            preview.Text = s.Finished ? "" : !MyTurn ? $"Ходит {s.Players[v.Turn].Name}" :
                swapMode ? "Выбери фишки, которые сдать в мешок" : selected >= 0 ? "Кликни по клетке, куда положить фишку" : "Твой ход: выбери фишку на стойке";
            preview.Foreground = Theme.Text2;
        }

        // Кнопки.
        buttons.Children.Clear();
        if (MyTurn)
        {
            if (swapMode)
            {
                // Sends the letters of the marked rack slots as one string.
                var b = MakeButton($"Сдать {swap.Count}", (_, _) => Send(new BukvoedMove { Kind = BKind.Exchange, Swap = new string(swap.Select(i => v.Rack[i]).ToArray()) }));
                b.IsEnabled = swap.Count > 0;
                buttons.Children.Add(b);
                buttons.Children.Add(MakeButton("Отмена", (_, _) => { swapMode = false; swap.Clear(); Draw(); }, "Secondary"));
            }
            else
            {
                var place = MakeButton("Сходить", (_, _) => Send(new BukvoedMove { Kind = BKind.Place, Tiles = pending.Select(x => x.tile).ToList() }));
                // The button is enabled only when the preview brush is Theme.Good, which depends
                // on the preview having been set just above with no error.
                place.IsEnabled = pending.Count > 0 && preview.Foreground == Theme.Good;
                buttons.Children.Add(place);
                if (pending.Count > 0) buttons.Children.Add(MakeButton("Вернуть фишки", (_, _) => { pending.Clear(); Draw(); }, "Secondary"));
                // Entering exchange mode drops the draft and the selection, because the two modes
                // use the rack differently.
                var swapBtn = MakeButton("Обмен", (_, _) => { pending.Clear(); swapMode = true; selected = -1; Draw(); }, "Secondary");
                // Exchange requires at least a full rack's worth of tiles in the bag.
                swapBtn.IsEnabled = v.Bag >= BukvoedGame.RackSize;
                swapBtn.ToolTip = swapBtn.IsEnabled ? "Сдать фишки в мешок и взять новые (пропуск хода)" : "В мешке меньше 7 фишек";
                buttons.Children.Add(swapBtn);
                buttons.Children.Add(MakeButton("Пропустить", (_, _) => Send(new BukvoedMove { Kind = BKind.Pass }), "Quiet"));
            }
        }

        side.Children.Clear();
        for (int i = 0; i < s.Players.Count; i++)
        {
            var seat = SeatBox(s.Players[i], i == s.You, true);
            seat.Margin = new Thickness(0, 0, 0, 8);
            seat.HorizontalAlignment = HorizontalAlignment.Left;
            side.Children.Add(seat);
        }
        side.Children.Add(Chip($"В мешке: {v.Bag}", 14, Theme.Text));
        // The log chip is added only for non-empty text; its inner TextBlock is cast to enable
        // wrapping within the side column.
        if (s.Log != "")
        {
            var log = Chip(s.Log, 13, Theme.Text);
            log.Margin = new Thickness(0, 8, 0, 0);
            ((TextBlock)log.Child).TextWrapping = TextWrapping.Wrap;
            ((TextBlock)log.Child).MaxWidth = 260;
            side.Children.Add(log);
        }
        side.Children.Add(new TextBlock
        {
            Text = "Только существительные в именительном падеже единственного числа. Звёздочка — любая буква, 0 очков. Все 7 фишек за ход — +15.",
            FontSize = 12, Foreground = Theme.Text2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)
        });
    }
}
