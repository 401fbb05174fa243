/*
 * Runs the client side of a drawing-and-guessing round: one seat draws on a fixed 1000×700 canvas
 * while the others type guesses into a chat. Show receives each server state, plays sounds for
 * changes against the previous view and calls Render, which rebuilds the canvas, score list,
 * status text, word choices, drawing tools and chat from scratch. Mouse input on the canvas goes
 * through Begin, Extend and End into the unsent point list. The 90 ms flush timer and End drain
 * that list to the server as Stroke moves, and the live polyline keeps local ink visible until the
 * server's stroke list catches up.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Sydatia.Core;
using Sydatia.Core.Croc;

namespace Sydatia.Client.Boards;

public sealed class CrocBoard : Board
{
    /// <summary>
    /// Index of the eraser in Palette (the white entry). Its strokes are drawn twice as wide. The
    /// same value also sets the red-timer threshold in UpdateTimer.
    /// </summary>
    private const int Eraser = 10;
    public static readonly Color[] Palette =
    [
        Colors.Black,
        Color.FromRgb(0x7A, 0x7A, 0x7A),
        Color.FromRgb(0xE5, 0x3E, 0x3E),
        Color.FromRgb(0xF2, 0x8C, 0x28),
        Color.FromRgb(0xF5, 0xD0, 0x2B),
        Color.FromRgb(0x3B, 0xA5, 0x5C),
        Color.FromRgb(0x2F, 0x7B, 0xE0),
        Color.FromRgb(0x8E, 0x4F, 0xD6),
        Color.FromRgb(0x8B, 0x5A, 0x2B),
        Color.FromRgb(0xF4, 0x9A, 0xC1),
        Colors.White,
    ];
    /// <summary>
    /// Brush sizes in canvas units, chosen by the width index: 0 → 4, 1 → 10, 2 → 22.
    /// </summary>
    private static readonly int[] Widths = [4, 10, 22];
    /// <summary>
    /// Logical canvas size. The Viewbox scales it to the window, and Pack clamps coordinates to it.
    /// </summary>
    private const double CanvasW = 1000, CanvasH = 700;

    private readonly Grid root;
    private readonly Canvas paper;
    private readonly Viewbox paperBox;
    private readonly StackPanel players;
    private readonly WrapPanel tools;
    private readonly TextBlock mask, timer, info;
    private readonly StackPanel choices;
    private readonly StackPanel chat;
    private readonly ScrollViewer chatScroll;
    private readonly TextBox input;
    private readonly System.Windows.Threading.DispatcherTimer clock;
    private readonly System.Windows.Threading.DispatcherTimer flush;
    /// <summary>
    /// Latest full state and its game-specific view, replaced on every Show. IDraw and the tool
    /// handlers read them.
    /// </summary>
    private StateMsg? st;
    private CrocView? cv;
    /// <summary>
    /// Local end time of the turn, rebuilt from the server's seconds-left on each Show, so the
    /// clock counts down between updates.
    /// </summary>
    private DateTime deadline;
    private int color = 0, width = 1;
    /// <summary>
    /// Stroke count the server must reach before the live polyline may be dropped. -1 means nothing
    /// is awaited, so Render discards live as soon as the pointer is up.
    /// </summary>
    private int sentStrokes = -1;

    // Drawing state — the local stroke streams up in chunks while you draw.
    private bool drawing, newStroke;
    /// <summary>
    /// Points drawn since the last send. After a mid-stroke flush it keeps the previous chunk's
    /// final point as its first entry.
    /// </summary>
    private readonly List<Point> unsent = [];
    private Polyline? live;
    private Point lastPt;

    public CrocBoard(MainWindow win) : base(win)
    {
        root = new Grid();

        paper = new Canvas { Background = Brushes.White, ClipToBounds = true, Width = CanvasW, Height = CanvasH };
        players = new StackPanel();
        tools = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        mask = new TextBlock { FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Theme.Text,
            HorizontalAlignment = HorizontalAlignment.Center, Typography = { Capitals = FontCapitals.Normal } };
        timer = new TextBlock { FontSize = 22, FontWeight = FontWeights.ExtraBold, Foreground = Theme.Accent,
            HorizontalAlignment = HorizontalAlignment.Center };
        info = new TextBlock { FontSize = 14, Foreground = Theme.Text2, HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        choices = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        chat = new StackPanel();
        input = new TextBox { FontSize = 14, MaxLength = 60 };
        clock = new() { Interval = TimeSpan.FromMilliseconds(250) };
        // Flush cadence for streaming an in-progress stroke. Shorter means smoother remote drawing
        // but more messages.
        flush = new() { Interval = TimeSpan.FromMilliseconds(90) };

        paperBox = new Viewbox { Child = new Border { Child = paper, BorderBrush = Theme.Border,
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(4) }, Stretch = Stretch.Uniform };
        // Three columns: fixed 230 for scores, the remaining width for the canvas, fixed 300 for
        // chat.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        root.Margin = new Thickness(16, 70, 16, 16);

        var scorePane = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = players };
        root.Children.Add(scorePane);

        var mid = new DockPanel { Margin = new Thickness(12, 0, 12, 0) };
        var head = new StackPanel();
        head.Children.Add(mask);
        head.Children.Add(timer);
        head.Children.Add(info);
        DockPanel.SetDock(head, Dock.Top);
        mid.Children.Add(head);
        DockPanel.SetDock(tools, Dock.Bottom);
        mid.Children.Add(tools);

        var canvas = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        canvas.Children.Add(paperBox);
        // The choice buttons share the grid cell with the canvas, so they sit centred over the
        // dimmed drawing during the Choose phase.
        canvas.Children.Add(choices);
        mid.Children.Add(canvas);
        Grid.SetColumn(mid, 1);
        root.Children.Add(mid);

        chatScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = chat };
        var right = new DockPanel();
        var inputRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var send = MakeButton("➤", (_, _) => SendGuess());
        send.Margin = new Thickness(6, 0, 0, 0);
        send.MinWidth = 44;
        DockPanel.SetDock(send, Dock.Right);
        inputRow.Children.Add(send);
        inputRow.Children.Add(input);
        DockPanel.SetDock(inputRow, Dock.Bottom);
        right.Children.Add(inputRow);
        right.Children.Add(new Border { Background = Theme.Surface80, CornerRadius = Theme.RMd, Padding = new Thickness(10), Child = chatScroll });
        Grid.SetColumn(right, 2);
        root.Children.Add(right);

        Children.Add(root);

        input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                SendGuess();
                e.Handled = true;
            }
        };

        paper.MouseLeftButtonDown += (_, e) => Begin(e.GetPosition(paper));
        paper.MouseMove += (_, e) => { if (drawing) Extend(e.GetPosition(paper)); };
        paper.MouseLeftButtonUp += (_, _) => End();
        // Capture can be lost without a button-up, for example on a window switch. Ending here
        // keeps drawing from staying true and scribbling on later moves.
        paper.LostMouseCapture += (_, _) => End();
        flush.Tick += (_, _) => Flush();
        clock.Tick += (_, _) => { if (IsLoaded) UpdateTimer(); };
        // Both timers run only while the board is in the visual tree, so a detached board stops
        // sending strokes and updating the clock.
        Loaded += (_, _) => { clock.Start(); flush.Start(); };
        Unloaded += (_, _) => { clock.Stop(); flush.Stop(); };
    }

    public override bool ShowHistory => false;

    /// <summary>
    /// True only while this seat is the drawer in the Draw phase of an unfinished game. It gates
    /// mouse input, flushing, the cursor and the tool row.
    /// </summary>
    private bool IDraw
        => st is { } s && cv is { } v && v.Phase == CPhase.Draw && v.Drawer == s.You && !s.Finished;

    public override void Show(StateMsg s, StateMsg? prev)
    {
        var v = ViewOf<CrocView>(s);
        // On the first Show, prev is null, so was is null and every comparison below is skipped.
        // No sounds play for the initial snapshot.
        var was = prev is null ? null : cv;
        st = s;
        cv = v;
        deadline = DateTime.UtcNow.AddSeconds(v.Left);

        // A new turn number wipes all local drawing state, including mouse capture, so a stroke in
        // progress cannot spill into the next turn.
        if (was is not null && was.Turn != v.Turn)
        {
            // The turn-change sound is picked from the newest chat line: a system line containing
            // "угадал" plays Success, and anything else plays Error.
            bool someoneGuessed = v.Chat.Count > 0 && v.Chat[^1].System && v.Chat[^1].Text.Contains("угадал");
            Sound.Play(someoneGuessed ? Sfx.Success : Sfx.Error);
            unsent.Clear();
            live = null;
            drawing = false;
            paper.ReleaseMouseCapture();
            sentStrokes = -1;              // every stroke of the old turn is gone
        }
        if (was is not null && was.Phase != v.Phase && v.Phase == CPhase.Draw && v.Drawer == s.You)
            Sound.Play(Sfx.YourTurn);
        // Clicks only for a new last chat line that came from another seat and isn't a system
        // line. Your own guesses stay silent.
        if (was is not null && v.Chat.Count > 0 && (was.Chat.Count == 0 || was.Chat[^1] != v.Chat[^1])
            && v.Chat[^1].Seat != s.You && !v.Chat[^1].System)
            Sound.Play(Sfx.Click);
        if (s.Finished && prev is not null && !prev.Finished)
            Sound.Play(s.Outcome == Outcome.Win ? Sfx.Win : Sfx.Lose);
        Render(s, v);
    }

    public override void AutoStep(Random rng)
    {
        // Automatic play in priority order: pick a word if choices are offered, scribble if
        // drawing, otherwise guess once per turn while not yet guessed.
        if (st is not { Finished: false } s || cv is not { } v) return;
        if (v.Choices is not null)
        {
            // Assumes three choices; rng.Next(3) yields 0–2.
            Send(new CrocMove { Kind = CKind.Choose, Index = rng.Next(3) });
            return;
        }
        if (IDraw)
        {
            // Random scribble, all inside the canvas.
            Point[] pts = Enumerable.Range(0, 12).Select(i => new Point(rng.Next(100, 900), rng.Next(100, 600))).ToArray();
            Send(new CrocMove
            {
                Kind = CKind.Stroke, New = true, Color = rng.Next(Eraser),
                Width = Widths[rng.Next(3)], Points = Pack(pts),
            });
            return;
        }
        if (!v.Guessed[s.You])
            Send(new CrocMove { Kind = CKind.Guess, Text = CrocWords.All[rng.Next(CrocWords.All.Length)] });
    }

    private void SendGuess()
    {
        string g = input.Text.Trim();
        // Blank or whitespace-only input is dropped without clearing the box.
        if (g == "") return;
        input.Text = "";
        Send(new CrocMove { Kind = CKind.Guess, Text = g });
    }

    // ---- geometry ----

    private static string Pack(IEnumerable<Point> pts)
        => Convert.ToBase64String(pts.SelectMany(p => BitConverter.GetBytes((ushort)Math.Clamp(p.X, 0, CanvasW))
            .Concat(BitConverter.GetBytes((ushort)Math.Clamp(p.Y, 0, CanvasH)))).ToArray());

    private static PointCollection Unpack(string b64)
    {
        ReadOnlySpan<byte> b = Convert.FromBase64String(b64);
        var pts = new PointCollection(b.Length / 4);
        // Reads 4-byte groups in the same order as Pack. The i + 3 bound skips any trailing
        // partial group instead of reading past the end.
        for (int i = 0; i + 3 < b.Length; i += 4)
            pts.Add(new Point(BitConverter.ToUInt16(b[i..]), BitConverter.ToUInt16(b[(i + 2)..])));
        return pts;
    }

    private static Polyline Line(int c, int w, PointCollection pts) => new()
    {
        // A dot travelling alone renders as nothing — duplicate it into a zero-length segment.
        Points = pts.Count == 1 ? [pts[0], pts[0] + new Vector(0.1, 0.1)] : pts,
        Stroke = new SolidColorBrush(Palette[Math.Clamp(c, 0, Palette.Length - 1)]),
        StrokeThickness = w, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false,
    };

    // ---- drawing ----

    private void Begin(Point p)
    {
        if (!IDraw) return;
        drawing = true;
        newStroke = true;
        // Capturing keeps MouseMove and button-up arriving even when the pointer leaves the canvas
        // mid-stroke.
        paper.CaptureMouse();
        unsent.Clear();
        unsent.Add(p);
        lastPt = p;
        // With width index 1 this gives 10 units, or 20 with the eraser. Flush computes the same
        // value, so local and server ink match.
        live = Line(color, Widths[width] * (color == Eraser ? 2 : 1), [p]);
        paper.Children.Add(live);
    }

    private void Extend(Point p)
    {
        // Points closer than 3 canvas units to the last accepted one are skipped, which keeps each
        // chunk small.
        if ((p - lastPt).Length < 3) return;   // tablet noise — keep every packet tiny
        lastPt = p;
        unsent.Add(p);
        live?.Points.Add(p);
    }

    private void End()
    {
        if (!drawing) return;
        drawing = false;
        paper.ReleaseMouseCapture();
        Flush();
    }

    private void Flush()
    {
        // Sends nothing when no new points exist or the player is no longer the drawer, for
        // example after the turn ended mid-stroke.
        if (unsent.Count == 0 || !IDraw) return;
        Send(new CrocMove
        {
            Kind = CKind.Stroke,
            New = newStroke,
            Color = color,
            Width = Widths[width] * (color == Eraser ? 2 : 1),
            Points = Pack(unsent),
        });
        // Only the first chunk of a stroke sets the target: if the server holds 3 strokes, sending
        // a new one sets sentStrokes to 4, and Render keeps live until it sees 4.
        if (newStroke)
            sentStrokes = (cv?.Strokes.Count ?? 0) + 1;
        newStroke = false;
        // Keep the join point so the next chunk continues the same curve.
        var last = unsent[^1];
        unsent.Clear();
        // While still drawing, the last point seeds the next chunk so the server joins the chunks
        // without a gap. After End the list is left empty.
        if (drawing) unsent.Add(last);
    }

    private void UpdateTimer()
    {
        // Uses the server's zero as authoritative. Otherwise it rounds the local remainder up, so
        // 74.2 s shows as 75, i.e. "1:15".
        int left = cv is null || cv.Left <= 0 ? 0 : Math.Max(0, (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalSeconds));
        timer.Text = left > 0 ? $"{left / 60}:{left % 60:00}" : "";
        // The final ten seconds show in the warning colour.
        timer.Foreground = left > 0 && left <= Eraser ? Theme.Bad : Theme.Accent;
    }

    private void Render(StateMsg s, CrocView v)
    {
        // ---- canvas ----
        paper.Children.Clear();
        // The canvas is rebuilt from the server's stroke list on every render, so strokes already
        // confirmed are never kept locally.
        foreach (var st in v.Strokes)
            paper.Children.Add(Line(st.C, st.W, Unpack(st.P)));
        if (live is not null)
        {
            // Keep in-flight ink until the server's copy is a stroke longer —
            // otherwise the redraw would flash the tail. New and undone strokes
            // are detected by count alone.
            if (drawing || v.Strokes.Count < sentStrokes)
                paper.Children.Add(live);
            else
                live = null;
        }
        paper.Cursor = IDraw ? Cursors.Pen : null;

        // ---- scores ----
        players.Children.Clear();
        // Seats are ordered by descending score. Each card is still built from the seat's own
        // index, so the "you" highlight follows the player.
        foreach (int i in Enumerable.Range(0, s.Players.Count).OrderByDescending(i => v.Scores[i]))
        {
            var card = SeatBox(s.Players[i], i == s.You, true);
            card.Margin = new Thickness(0, 0, 0, 8);
            card.HorizontalAlignment = HorizontalAlignment.Left;
            players.Children.Add(card);
        }

        // ---- status ----
        bool iDraw = v.Drawer == s.You;
        string drawerName = s.Players[v.Drawer].Name;
        // Only the drawer's view carries the plain word. Guessers see the server's mask, and
        // nothing shows outside the Draw phase.
        mask.Text = v.Phase == CPhase.Draw ? (v.Word is not null ? v.Word.ToUpperInvariant() : v.Mask) : "";
        // Status text is chosen in priority order: game over, choosing (drawer or waiting),
        // drawing, already guessed, close guess, plain waiting. The turn counter is then prefixed.
        info.Text = s.Finished ? "Партия окончена"
            : v.Phase == CPhase.Choose ? iDraw ? "Ты рисуешь! Выбери слово" : drawerName + " выбирает слово…"
            : iDraw ? "Рисуй! Буквы и цифры писать нельзя — только картинки"
            : v.Guessed[s.You] ? "Угадал! Жди остальных"
            : v.Close ? "Близко! Попробуй ещё" : $"Рисует {drawerName}. Пиши догадки в чат справа";
        info.Foreground = v.Close && !v.Guessed[s.You] && !iDraw ? Theme.Accent : Theme.Text2;
        // Min keeps the counter from showing one past the last turn after the final turn ends.
        info.Text = $"Ход {Math.Min(v.Turn + 1, v.Turns)} из {v.Turns} · " + info.Text;
        UpdateTimer();

        // ---- word choices ----
        choices.Children.Clear();
        if (v.Choices is not null)
        {
            for (int i = 0; i < v.Choices.Count; i++)
            {
                // The index is copied so each button's handler captures its own value and not the
                // loop variable.
                int idx = i;
                var b = MakeButton(v.Choices[i], (_, _) => Send(new CrocMove { Kind = CKind.Choose, Index = idx }));
                b.FontSize = 20;
                b.MinWidth = 160;
                choices.Children.Add(b);
            }
        }
        paperBox.Opacity = v.Phase == CPhase.Choose ? 0.35 : 1;   // drawing peeks through while he thinks

        // ---- tools ----
        tools.Children.Clear();
        tools.Visibility = Vis(IDraw);
        if (IDraw)
        {
            for (int i = 0; i < Palette.Length; i++)
            {
                int ci = i;
                var swatch = new Border
                {
                    Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Margin = new Thickness(3, 4, 3, 4),
                    Cursor = Cursors.Hand, Background = new SolidColorBrush(Palette[i]),
                    BorderBrush = i == color ? Theme.Accent : Theme.Border, BorderThickness = new Thickness(i == color ? 3 : 1),
                    ToolTip = i == Eraser ? "Ластик" : null,
                    Child = i != Eraser ? null : new TextBlock { Text = "⌫", Foreground = Brushes.Gray,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                };
                // Picking a colour or size re-renders immediately so the selection border moves.
                // The null-forgiving reads rely on the tools existing only after a Show.
                swatch.MouseLeftButtonUp += (_, _) => { color = ci; Render(st!, cv!); };
                tools.Children.Add(swatch);
            }
            for (int i = 0; i < Widths.Length; i++)
            {
                int wi = i;
                // Preview dots grow by 7 per index, at 4, 11 and 18 px, giving a relative sense of
                // the three widths.
                var dot = new Ellipse { Width = 4 + (i * 7), Height = 4 + (i * 7), Fill = Theme.Text };
                var holder = new Border
                {
                    Width = 34, Height = 34, CornerRadius = new CornerRadius(8), Margin = new Thickness(i == 0 ? 14 : 3, 4, 3, 4),
                    Cursor = Cursors.Hand, Background = i == width ? Theme.Surface3 : Theme.Surface2,
                    BorderBrush = i == width ? Theme.Accent : Theme.Border, BorderThickness = new Thickness(1), Child = dot,
                };
                holder.MouseLeftButtonUp += (_, _) => { width = wi; Render(st!, cv!); };
                tools.Children.Add(holder);
            }
            var undo = MakeButton("Отменить", (_, _) =>
            {
                // Undo and Clear drop local ink and any awaited count, so a pending live stroke
                // cannot reappear over the server's reduced list.
                live = null;
                sentStrokes = -1;
                Send(new CrocMove { Kind = CKind.Undo });
            }, "Secondary");
            undo.Margin = new Thickness(14, 0, 4, 0);
            tools.Children.Add(undo);
            tools.Children.Add(MakeButton("Очистить", (_, _) => { live = null; sentStrokes = -1; Send(new CrocMove { Kind = CKind.Clear }); }, "Secondary"));
        }

        // ---- chat ----
        bool atBottom = chatScroll.VerticalOffset >= chatScroll.ScrollableHeight - 4;
        chat.Children.Clear();
        foreach (ChatLine m in v.Chat)
        {
            var line = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 4) };
            if (m.System)
            {
                line.Text = m.Text;
                line.Foreground = m.Text.Contains("угадал") ? Theme.Good : Theme.Accent;
                line.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                line.Inlines.Add(new Run(s.Players[m.Seat].Name + ": ") { FontWeight = FontWeights.SemiBold, Foreground = Theme.Text2 });
                line.Inlines.Add(new Run(m.Text) { Foreground = Theme.Text });
            }
            chat.Children.Add(line);
        }
        // Only follow the bottom if you were already there — don't yank your
        // eyes back while you're reading history.
        if (atBottom) chatScroll.Dispatcher.BeginInvoke(chatScroll.ScrollToEnd, System.Windows.Threading.DispatcherPriority.Loaded);

        // After the game ends, input is disabled. The send button stays clickable but only submits
        // the now-uneditable text.
        input.IsEnabled = !s.Finished;
    }
}
