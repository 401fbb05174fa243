using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Sydatia.Core;

namespace Sydatia.Client.Boards;

/// Стол партии: доска конкретной игры и общие для досок элементы.
public abstract class Board : Grid
{
    protected readonly MainWindow Win;
    protected Board(MainWindow win) => Win = win;

    /// <summary>
    /// Several game names share one board. Checkers and chess differ only by the flag, and any
    /// unknown name falls back to DurakBoard.
    /// </summary>
    public static Board Create(string game, MainWindow win) => game switch
    {
        "thousand"  => new ThousandBoard(win),
        "pref"      => new PrefBoard(win),
        "mafia"     => new MafiaBoard(win),
        "croc"      => new CrocBoard(win),
        "bukvoed"   => new BukvoedBoard(win),
        "checkers"  => new GridBoard(win, false),
        "chess"     => new GridBoard(win, true),
        "nardy"     => new NardyBoard(win),
        "liar"      => new LiarBoard(win),
        "connect" or "ttt" => new TttBoard(win),
        "battleship" => new BattleshipBoard(win),
        "go"        => new GoBoard(win),
        "deberc"    => new DebercBoard(win),
        "poker"     => new PokerBoard(win),
        "domino"    => new DominoBoard(win),
        "mines"     => new MinesBoard(win),
        "klondike" or "freecell" or "spider" => new SolitaireBoard(win),
        "sudoku"    => new SudokuBoard(win),
        "wordday"   => new WordDayBoard(win),
        "anagram"   => new AnagramBoard(win),
        "nonogram"  => new NonogramBoard(win),
        "puzzle"    => new PuzzleBoard(win),
        _           => new DurakBoard(win),   // durak и все прочие
    };

    public abstract void Show(StateMsg s, StateMsg? prev);

    /// Ошибка хода от сервера. По умолчанию ничего не делает.
    public virtual void OnError() { }
    /// Случайный законный ход. У доски без автоигрока не делает ничего.
    public virtual void AutoStep(Random rng) { }
    /// Нужна ли доске после партии карточка с историей раздач.
    public virtual bool ShowHistory => true;
    /// Сколько строк истории карточке держать видно.
    public virtual int HistoryLines => 4;
    /// Компактная история: по строке на раздачу.
    public virtual bool CompactHistory => false;

    /// Свой заголовок итога партии: null, если доска обходится общим.
    public virtual string? FinishTitle(StateMsg s) => null;
    /// Свой значок итога партии: null, если доска обходится общим.
    public virtual string? FinishIcon(StateMsg s) => null;
    /// Подпись под заголовком итога партии: null, если её нет.
    public virtual string? FinishSub(StateMsg s) => null;

    /// Задержка показа итога партии в миллисекундах.
    public virtual int FinishDelayMs => 0;

    /// Отвечает ли доска на щелчок по истории своим LogClick. По умолчанию нет.
    public virtual bool LogClickable => false;
    public virtual void LogClick() { }
    /// Подсказка на карточке истории.
    public virtual string LogTip => "История раздач";

    /// Перерисовать стол по последнему состоянию. По умолчанию ничего не делает.
    public virtual void Redraw() { }
    /// Щелчок по паузе. По умолчанию ничего не делает.
    public virtual void PauseClick() { }

    protected void Send(object move) => Win.SendMove(move);
    /// <summary>
    /// View must be a boxed JsonElement; any other runtime type makes the cast throw. It is
    /// deserialized with the shared Protocol.Json options.
    /// </summary>
    protected static T ViewOf<T>(StateMsg s) => ((JsonElement)s.View!).Deserialize<T>(Protocol.Json)!;
    protected internal static Visibility Vis(bool v) => v ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// BrushConverter takes named colors and #RGB, #ARGB, #RRGGBB or #AARRGGBB. Anything else
    /// throws.
    /// </summary>
    protected static Brush Hex(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// Короткий слитный ярлык (целевое число, выбранная масть): общий стиль, варианты — вызывающему.
    protected static Border Chip(string text, double size = 13, Brush? fg = null) => new() {
        Background = Theme.Surface80, CornerRadius = Theme.RSm,
        Padding = new(8, 3, 8, 4), IsHitTestVisible = false,
        Child = new TextBlock { Text = text, FontSize = size, Foreground = fg ?? Theme.Text2 }
    };

    /// Полупрозрачный овал стола по центру поля.
    protected static Ellipse TableOval() => new() {
        Margin = new(140, 90, 140, 150),
        Stroke = Frozen(new SolidColorBrush(Color.FromArgb(15, 0xFF, 0xFF, 0xFF))),
        StrokeThickness = 2, IsHitTestVisible = false
    };

    /// Плашка игрока: аватар, имя, подпись и значок, рамка активного. nameWidth ограничивает ширину имени.
    public static FrameworkElement SeatBox(PlayerView p, bool mine, bool showSub = true, double nameWidth = double.PositiveInfinity)
    {
        // A seat without Info is drawn as an empty, inactive plate.
        SeatInfo info = p.Info ?? new SeatInfo();
        FrameworkElement av = Avatars.View(p.Avatar, p.Color, 40, info.Active);
        av.Margin = new Thickness(0, 0, 10, 0);
        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock {
            Text = mine ? p.Name + " (ты)" : p.Name,
            FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text,
            MaxWidth = nameWidth, TextTrimming = TextTrimming.CharacterEllipsis
        });
        // подпись и значок в одну строку под именем
        StackPanel sub = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        // The subtitle appears only when requested and non-empty. The badge below is independent
        // of showSub.
        if (showSub && info.Sub != "")
            sub.Children.Add(new TextBlock { Text = info.Sub, FontSize = 12, Foreground = Theme.Text2,
                                             Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        if (info.Badge != null)
        {
            (Brush bg, Brush fg) = BadgeColors(info.BadgeColor);
            sub.Children.Add(new Border {
                Background = bg, CornerRadius = new CornerRadius(9), Padding = new Thickness(7, 1, 7, 2),
                Child = new TextBlock { Text = info.Badge, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = fg }
            });
        }
        // The subtitle row is added only when it holds something, so a plate without subtitle or
        // badge has no empty gap.
        if (sub.Children.Count > 0)
            text.Children.Add(sub);
        StackPanel sp = new() { Orientation = Orientation.Horizontal };
        sp.Children.Add(av);
        sp.Children.Add(text);
        return new Border {
            Background = Theme.Surface85, BorderBrush = info.Active ? ActiveRim : Theme.Border,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(27),
            Padding = new Thickness(6, 6, 16, 6), Child = sp,
            Opacity = info.Out ? 0.55 : 1.0,
            IsHitTestVisible = false   // плашка без обработчика
        };
    }

    /// Заморозить кисть: общая кисть плашек не отслеживает изменений.
    static Brush Frozen(Brush b) { b.Freeze(); return b; }
    /// <summary>
    /// The frozen static brush is shared by every seat plate without per-board copies.
    /// </summary>
    static readonly Brush ActiveRim = Frozen(new SolidColorBrush(Color.FromArgb(0x80, 0xF0, 0xB0, 0x3C)));
    /// <summary>
    /// Matching ignores case. Known server colors map to theme pairs, and any other value is parsed
    /// as a color with white text, so a malformed string throws in Hex.
    /// </summary>
    static (Brush bg, Brush fg) BadgeColors(string? hex) => hex?.ToUpperInvariant() switch
    {
        "#E9A93A" => (Theme.Accent, Theme.OnAccent),   // жёлтый
        "#D9534F" => (Theme.Bad, Brushes.White),       // красный
        "#3E9C6B" or "#2E7D4F" => (Theme.Good, Theme.OnAccent),   // зелёный
        "#3E7FC1" or "#C0504D" => (Theme.Info, Brushes.White),
        "#55606A" or null => (Theme.Surface3, Theme.Text2),
        var h => (Hex(h), Brushes.White)
    };

    /// Поставить элемент на холст так, чтобы точка (x, y) пришлась на его долю alignX/alignY.
    protected static void Put(Canvas c, FrameworkElement e, double x, double y, double alignX = .5, double alignY = 0)
    {
        // Measuring with unlimited space gives the natural size before placing. For example, width
        // 200 at x=400 with alignX .5 puts the left edge at 300.
        e.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(e, x - e.DesiredSize.Width * alignX);
        Canvas.SetTop(e, y - e.DesiredSize.Height * alignY);
        c.Children.Add(e);
    }

    /// Плашка подсказки над полем: точка готовности перед текстом, горит только в свой ход.
    /// Позицию задаёт вызывающий.
    protected static Border HintPlate(TextBlock text, bool myTurn = false)
    {
        text.FontSize = 15; text.FontWeight = FontWeights.Medium; text.Foreground = Theme.Text;
        text.VerticalAlignment = VerticalAlignment.Center;
        Ellipse dot = new() { Width = 8, Height = 8, Fill = Theme.Accent,
                              Margin = new(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
                              Visibility = Vis(myTurn) };
        DockPanel row = new();
        DockPanel.SetDock(dot, Dock.Left); row.Children.Add(dot); row.Children.Add(text);
        return new Border {
            Background = Theme.Surface85, BorderBrush = Theme.Border, BorderThickness = new(1),
            CornerRadius = new CornerRadius(18), Padding = new Thickness(18, 8, 18, 8),
            HorizontalAlignment = HorizontalAlignment.Center, Child = row, IsHitTestVisible = false
        };
    }

    /// <summary>
    /// Relies on the layout built by HintPlate: the child is a DockPanel and the dot is its first
    /// child. Reordering HintPlate breaks this cast and index.
    /// </summary>
    protected static void SetMyTurn(Border hintPlate, bool on) =>
        ((DockPanel)hintPlate.Child).Children[0].Visibility = Vis(on);

    /// <summary>
    /// You indexes Players. A seat without Info counts as not active.
    /// </summary>
    protected static bool MyTurn(StateMsg s) => s.Players[s.You].Info?.Active ?? false;

    /// Кнопка с подписью, обработчиком и, по желанию, стилем из ресурсов приложения.
    protected internal static Button MakeButton(string text, RoutedEventHandler click, string? style = null)
    {
        Button b = new() { Content = text };
        // FindResource throws if the named style is missing from the application resources.
        if (style != null) b.Style = (Style)Application.Current.FindResource(style);
        b.Click += click;
        return b;
    }

    /// Кнопка «Последняя взятка» и попап со всеми картами взятки.
    /// getCards выдаёт пары (подпись, карта) и метку «Взял взятку» на выигравшей.
    protected static Button LastTrickButton(Func<IEnumerable<(string Who, Card Card, bool Taker)>> getCards)
    {
        Popup popup = new() { Placement = PlacementMode.Top, AllowsTransparency = true };
        Button lastTrick = MakeButton("Последняя взятка", (_, _) => {
            // The same button toggles the popup: a second click closes it.
            if (popup.IsOpen)
            {
                popup.IsOpen = false;
                return;
            }
            // The content is rebuilt on each opening, so it always reflects what getCards returns
            // at that moment.
            StackPanel s = new() { Orientation = Orientation.Horizontal };
            foreach ((string who, Card card, bool taker) in getCards())
            {
                StackPanel cell = new() { Width = 96, Margin = new(2) };
                cell.Children.Add(new Border { Child = CardArt.Mini(card, false), HorizontalAlignment = HorizontalAlignment.Center });
                cell.Children.Add(new TextBlock { Text = who, ToolTip = who, TextAlignment = TextAlignment.Center,
                                                  TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Theme.Text,
                                                  Margin = new(0, 4, 0, 0) });
                if (taker)
                    cell.Children.Add(new TextBlock { Text = "Взял взятку", Foreground = Theme.Accent,
                                                      TextAlignment = TextAlignment.Center });
                s.Children.Add(cell);
            }
            // Closing returns focus to the button that opened the popup.
            RoutedEventHandler close = (_, _) => { popup.IsOpen = false; ((Button)popup.PlacementTarget).Focus(); };
            Button closeBtn = MakeButton("Закрыть", close, "Quiet");
            popup.Child = new Border { Background = Theme.Surface85, BorderBrush = Theme.Border, BorderThickness = new(1),
                                       CornerRadius = new CornerRadius(14), Padding = new(10),
                                       Child = new StackPanel { Children = { s, closeBtn } } };
            popup.IsOpen = true;
            // Focus moves into the popup so its PreviewKeyDown sees Escape.
            closeBtn.Focus();
        }, "Secondary");
        lastTrick.Visibility = Visibility.Collapsed;
        lastTrick.HorizontalAlignment = HorizontalAlignment.Left;
        lastTrick.VerticalAlignment = VerticalAlignment.Bottom;
        lastTrick.Margin = new(16);
        // The close handler casts PlacementTarget back to Button, so it must stay this button.
        popup.PlacementTarget = lastTrick;
        // Щелчок в окне вне кнопки и попапа закрывает попап: слушаем окно, только пока он открыт.
        Window? owner = null;
        void CloseOutside(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the button itself are ignored here. Otherwise the window would close the
            // popup first and the button's Click would reopen it.
            if (!lastTrick.IsMouseOver && popup.Child is UIElement c && !c.IsMouseOver)
                popup.IsOpen = false;
        }
        // The window handler is attached only while the popup is open. owner is kept so that
        // Closed detaches from the same window it attached to.
        popup.Opened += (_, _) => {
            owner = Window.GetWindow(lastTrick);
            if (owner != null) owner.PreviewMouseDown += CloseOutside;
        };
        popup.Closed += (_, _) => {
            if (owner != null) owner.PreviewMouseDown -= CloseOutside;
            owner = null;
        };
        popup.PreviewKeyDown += (_, e) => {
            if (e.Key != Key.Escape) return;
            popup.IsOpen = false;
            lastTrick.Focus();
            e.Handled = true;
        };
        lastTrick.Unloaded += (_, _) => popup.IsOpen = false;   // кнопка ушла со стола — попап закрыть
        return lastTrick;
    }

    /// Итог раздачи по центру поля сверху: игра заранее отдаёт строку.
    /// Лист с прошлым итогом чистят не только перед новым показом, но и по таймеру.
    Border? dealResult;
    protected void ShowDealResult(string text)
    {
        // Only one deal result is on the table at a time; a new one replaces the old before its
        // timer fires.
        if (dealResult != null) Children.Remove(dealResult);
        Border panel = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                               Margin = new Thickness(12, 72, 12, 0), Padding = new Thickness(12, 8, 12, 8), MaxWidth = 390,
                               Background = Theme.Surface85, BorderBrush = Theme.Border, BorderThickness = new Thickness(1),
                               CornerRadius = new CornerRadius(14), IsHitTestVisible = false,
                               Child = new StackPanel { Children = {
            new TextBlock { Text = "Итог раздачи", TextAlignment = TextAlignment.Center,
                            FontWeight = FontWeights.Bold, Foreground = Theme.Accent },
            new TextBlock { Text = text, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                            Foreground = Theme.Text }
        } } };
        dealResult = panel;
        Children.Add(panel);
        // The result stays for 4.5 seconds unless a newer result replaces it sooner.
        System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(4.5) };
        // Each timer removes only its own panel. The reference check stops an older timer from
        // clearing the field once it points at a newer panel.
        timer.Tick += (_, _) => {
            timer.Stop();
            Children.Remove(panel);
            if (ReferenceEquals(dealResult, panel)) dealResult = null;
        };
        timer.Start();
    }
}
