using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Sydatia.Core;
using Sydatia.Core.Poker;
using PKind = Sydatia.Core.Poker.PKind;

namespace Sydatia.Client.Boards;

/// Техасский холдем, турнир: места вокруг стола, общие карты, фишки и ставки, торговля внизу.
public sealed class PokerBoard : Board
{
    readonly Canvas cards = new(), labels = new(), fx = new() { IsHitTestVisible = false };
    readonly Dictionary<string, Sprite> sprites = new();
    readonly TextBlock hint = new(), clock = new() { FontSize = 13, Foreground = Theme.Text };
    readonly Border hintBox, clockBox;
    readonly StackPanel controls = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    readonly StackPanel bottom = new() { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 0, 0, 18) };
    readonly Popup historyPopup = new() { Placement = PlacementMode.Center, AllowsTransparency = true, StaysOpen = false };
    readonly Table.DealerChip dealer = new();
    /// <summary>
    /// Refreshes the clock between server snapshots, only while the board is loaded.
    /// </summary>
    readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    StateMsg? st; PokerView? v;
    DateTime got;
    int raiseTo;
    RiverTurn? turning; int turningAt = -1;

    public PokerBoard(MainWindow win) : base(win)
    {
        Table.Dress(this, Table.PokerRail);
        Children.Add(cards); Children.Add(labels); Children.Add(fx);
        hintBox = HintPlate(hint);
        clockBox = HintPlate(clock);
        bottom.Children.Add(hintBox);
        bottom.Children.Add(controls);
        Children.Add(bottom);
        historyPopup.PlacementTarget = this;
        cards.SizeChanged += (_, _) => Render();
        tick.Tick += (_, _) => ShowClock();
        Loaded += (_, _) => tick.Start();
        Unloaded += (_, _) => tick.Stop();
    }

    bool Four => Win.Settings.FourColor;
    /// <summary>
    /// Amounts in big blinds need the setting and a positive blind. Example: 250 at BB 100 → "2.5
    /// ББ".
    /// </summary>
    string Amount(int chips) => Win.Settings.PokerBb && v is { Bb: > 0 } pv ? $"{chips / (double)pv.Bb:0.#} ББ" : chips.ToString();

    public override bool LogClickable => v is { History.Count: > 0 };
    public override string LogTip => "История раздач";
    public override void LogClick() { historyPopup.Child = HistoryCard(); historyPopup.IsOpen = !historyPopup.IsOpen; }
    public override int FinishDelayMs => 2500;
    public override void Redraw() => Render();
    public override void OnError() => Render();
    public override string? FinishIcon(StateMsg s) => "trophy";
    public override string? FinishTitle(StateMsg s) => ViewOf<PokerView>(s) is { Places.Length: > 0 } pv && pv.Places[s.You] > 0
        ? pv.Places[s.You] == 1 ? "Ты выиграл турнир!" : $"{pv.Places[s.You]}-е место" : null;
    public override string? FinishSub(StateMsg s) => ViewOf<PokerView>(s) is { Places.Length: > 0 } pv
        ? string.Join(" · ", Enumerable.Range(0, s.Players.Count).Where(p => pv.Places[p] > 0).OrderBy(p => pv.Places[p])
            .Select(p => $"{pv.Places[p]}. {s.Players[p].Name}")) + (s.Result != "" ? "\n" + s.Result : "") : null;

    public override void Show(StateMsg s, StateMsg? prev)
    {
        var old = prev == null ? null : v;
        st = s; v = ViewOf<PokerView>(s); got = DateTime.UtcNow;
        if (old != null)
        {
            // Only a board that grew to 4 or more cards (turn, river) flips its last card. The
            // flop appears directly.
            if (v.Board.Count > old.Board.Count && v.Board.Count >= 4)
            {
                // тёрн и ривер переворачиваются на столе
                turningAt = v.Board.Count - 1;
                turning = new RiverTurn(CardArt.Front(v.Board[^1], Four));
                turning.BeginAnimation(RiverTurn.ProgressProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(650)));
            }
            // ElementAtOrDefault treats seats missing from the older arrays as 0, false or null.
            if (v.Bets.Where((b, p) => b > old.Bets.ElementAtOrDefault(p)).Any()) Sound.Play(Sfx.ChipClick);
            // The all-in sound takes precedence over the check sound.
            if (v.AllIn.Where((a, p) => a && !old.AllIn.ElementAtOrDefault(p)).Any()) Sound.Play(Sfx.AllIn);
            else if (v.Acts.Where((a, p) => a == "Чек" && old.Acts.ElementAtOrDefault(p) != "Чек").Any()) Sound.Play(Sfx.Check);
            if (v.Reveal && !old.Reveal)
            {
                ShowDealResult(s.Log);
                for (int p = 0; p < v.Won.Length; p++)
                    if (v.Won[p] > 0) Table.FlyChips(fx, PotAt(), SeatAt(p), 300, 5);
            }
        }
        // The raise amount resets to the minimum only when a new decision begins: the turn just
        // came to you, a new hand started, or a new street was dealt. Otherwise the slider keeps
        // its position across redraws.
        if (MyTurn(v, s) && (old == null || !MyTurn(old, prev!) || old.HandNo != v.HandNo || old.Board.Count != v.Board.Count))
        {
            raiseTo = v.MinRaiseTo;                  // новое решение — с минимального повышения
            Sound.PlayLater(Sfx.YourTurn, 300);
        }
        // Fewer than four board cards means no turn or river, so any pending flip is dropped.
        if (v.Board.Count < 4) { turning = null; turningAt = -1; }
        if (historyPopup.IsOpen) historyPopup.Child = HistoryCard();
        Render();
    }

    double W => cards.ActualWidth;
    double H => cards.ActualHeight;
    Point PotAt() => new(W / 2, H * 0.42 - 92);

    // Места: ты внизу по центру, остальные по дуге стола.
    Point SeatAt(int seat)
    {
        // rel is the seat counted from you, 0 being you. Example: n=6, You=4, seat 1 → 3. Other
        // seats are laid out as n-1 places.
        int n = st!.Players.Count, rel = (seat - st.You + n) % n;
        return rel == 0 ? new Point(W / 2, H - Table.PokerRail.Bottom - 40) : Table.Seat(rel - 1, n - 1, W, H, false, out _);
    }

    bool MyTurn(PokerView pv, StateMsg s) =>
        pv.Turn == s.You && !pv.Reveal && !pv.RunOut && !pv.Paused && !pv.Waiting && !s.Finished && pv.TimeLeft >= 0;

    void Render()
    {
        if (st is not { } s || v is not { } pv) return;
        if (W < 50 || H < 50) return;
        int n = s.Players.Count;
        double cx = W / 2, cy = H * 0.42;
        labels.Children.Clear();
        var live = new HashSet<string>();

        void put(string key, Card? card, double x, double y, double angle, double scale, int z, Action? click = null, bool dim = false, bool glow = false)
        {
            // The deck mode is part of the key, so toggling four-colour cards builds fresh
            // sprites.
            key += Four;
            live.Add(key);
            if (!sprites.TryGetValue(key, out var sp))
            {
                sp = new Sprite(card, card != null);
                if (card is { } c && Four) { sp.Root.Children.Clear(); sp.Root.Children.Add(CardArt.Front(c, true)); }
                sprites.Add(key, sp); cards.Children.Add(sp.Root);
            }
            Panel.SetZIndex(sp.Root, z);
            sp.Root.IsHitTestVisible = click != null;
            sp.Root.Cursor = click != null ? Cursors.Hand : null;
            sp.Hoverable = click != null;
            sp.Click = click;
            sp.Root.Opacity = dim ? 0.45 : 1;
            sp.Root.Effect = glow ? CardArt.Glow : CardArt.Shadow;
            sp.Place(x, y, angle, scale);
        }

        // Общие карты; тёрн и ривер — через RiverTurn, пока тот не допереворачивался.
        for (int i = 0; i < pv.Board.Count; i++)
        {
            double x = cx + (i - 2) * 96, y = cy;
            if (i == turningAt && turning != null)
            {
                live.Add("turning");
                if (turning.Parent is Panel old) old.Children.Remove(turning);
                Canvas.SetLeft(turning, x - CardArt.W / 2); Canvas.SetTop(turning, y - CardArt.H / 2);
                labels.Children.Add(turning);
                continue;
            }
            put("board" + pv.Board[i], pv.Board[i], x, y, 0, 1, 10, glow: pv.Reveal && pv.WinCards.Contains(pv.Board[i]));
        }
        if (pv.Pot > 0) Put(labels, Table.Stack("Банк " + Amount(pv.Pot), 5), PotAt().X, PotAt().Y, 0.5, 0.5);
        var level = $"Раздача {pv.HandNo} · блайнды {Amount(pv.Sb)}/{Amount(pv.Bb)}" + (pv.Ante > 0 ? $" · анте {Amount(pv.Ante)}" : "")
            + $" · рост через {Words.Plural(pv.LevelIn, "раздачу", "раздачи", "раздач")}";
        Put(labels, Chip(level, 13), cx, Table.PokerRail.Top - 44, 0.5, 0);
        if (pv.Fox is { Count: > 0 } fox)
            Put(labels, Row("Лисёнок:", fox.Select(c => CardArt.Mini(c, Four))), cx, cy + 76, 0.5, 0);

        for (int p = 0; p < n; p++)
        {
            var at = SeatAt(p);
            bool mine = p == s.You;
            double scale = mine ? 1 : Table.OpponentCardScale;
            // закрытые карты того, кто в раздаче, — рубашкой
            if ((pv.Hole.ElementAtOrDefault(p) ?? (pv.InHand[p] ? [null, null] : null)) is { } hole)
                for (int i = 0; i < hole.Count; i++)
                {
                    // The loop variable is copied so each button's lambda sends its own card
                    // index, not the final value of i.
                    int card = i;
                    var face = hole[i];
                    Action? show = mine && pv.CanShow && !pv.MyShown.ElementAtOrDefault(i)
                        ? () => Send(new PokerMove { Kind = PKind.Show, Amount = card }) : null;
                    // Opponent face-up cards are rebuilt in labels on every render rather than
                    // kept as sprites.
                    if (!mine && face is { } c)
                    {
                        // открытые карты соперника — только угловой индекс
                        var corner = CardArt.CornerFace(c, Four);
                        corner.RenderTransform = new ScaleTransform(scale, scale);
                        corner.Opacity = pv.Folded[p] ? 0.45 : 1;
                        corner.Effect = pv.Reveal && pv.WinCards.Contains(c) ? CardArt.Glow : CardArt.Shadow;
                        Canvas.SetLeft(corner, at.X + (i - 0.5) * 40 * scale - CardArt.W * scale / 2);
                        Canvas.SetTop(corner, at.Y - 70 * scale - CardArt.H * scale / 2);
                        labels.Children.Add(corner);
                        continue;
                    }
                    put($"hole{p}.{i}.{face}", face, at.X + (i - 0.5) * 40 * scale, at.Y - 70 * scale, (i - 0.5) * 8, scale, 20 + i,
                        show, pv.Folded[p], face is { } w && pv.Reveal && pv.WinCards.Contains(w));
                }
            Put(labels, SeatBox(s.Players[p], mine, true, 130), at.X, at.Y, 0.5, 0);
            var tags = new List<string>();
            if (p == pv.SbSeat) tags.Add("МБ");
            if (p == pv.BbSeat) tags.Add("ББ");
            // Tag precedence: out, away, all-in, fold, then the last action.
            if (pv.Out[p]) tags.Add("выбыл");
            else if (pv.Away[p]) tags.Add("отошёл");
            else if (pv.AllIn[p]) tags.Add("ва-банк");
            else if (pv.Folded[p]) tags.Add("пас");
            else if (pv.Acts[p] is { Length: > 0 } act) tags.Add(act);
            if (pv.HandNames.ElementAtOrDefault(p) is { } handName) tags.Add(handName);
            // Equity is in hundredths of a percent: 4567 → "45.7%". Negative values are not shown.
            if (pv.RunOut && pv.Equity.ElementAtOrDefault(p) >= 0 && pv.InHand[p] && !pv.Folded[p]) tags.Add($"{pv.Equity[p] / 100.0:0.#}%");
            if (pv.Won[p] > 0) tags.Add("+" + Amount(pv.Won[p]));
            if (tags.Count > 0) Put(labels, Chip(string.Join(" · ", tags), 12, pv.Won[p] > 0 ? Theme.Accent : null), at.X, at.Y + 58, 0.5, 0);
            var outs = pv.Outs.ElementAtOrDefault(p) ?? [];
            var flush = pv.FlushOuts.ElementAtOrDefault(p) ?? [];
            if (pv.RunOut && outs.Count + flush.Count > 0)
            {
                var suits = flush.Select(c => c.Suit).Distinct();
                // Outs whose suit also appears among flush outs collapse into one blank card per
                // suit. The count still adds both lists.
                Put(labels, Row($"ауты {outs.Count + flush.Count}:", outs.Where(c => !suits.Contains(c.Suit)).Select(c => CardArt.Mini(c, Four))
                    .Concat(suits.Select(su => CardArt.Blank(su, Four)))), at.X, at.Y + 86, 0.5, 0);
            }
            // ставка — стопкой между местом и центром
            if (pv.Bets[p] > 0)
                Put(labels, Table.Stack(Amount(pv.Bets[p]), 1 + pv.Bets[p] * 4 / Math.Max(1, pv.Bb * 4)),
                    at.X + (cx - at.X) * 0.35, at.Y + (cy - at.Y) * 0.35 - 20, 0.5, 0.5);
            if (p == pv.Dealer) dealer.Put(labels, p, new Point(at.X + 92, at.Y - 40));
        }

        // торговля — над своими картами, как рука в «Дураке»
        bottom.Margin = new(0, 0, 0, H - (SeatAt(s.You).Y - 70 - CardArt.H / 2) + 4);

        // Sprites not placed in this render are removed. ToArray avoids changing the dictionary
        // while enumerating it.
        foreach (string key in sprites.Keys.Where(key => !live.Contains(key)).ToArray())
        {
            cards.Children.Remove(sprites[key].Root); sprites.Remove(key);
        }
        ShowClock();
        RenderControls(s, pv);
    }

    // Часы хода: досчитываем сами между снимками с сервера.
    void ShowClock()
    {
        if (st is null || v is not { } pv) return;
        labels.Children.Remove(clockBox);
        int left = pv.Paused ? pv.ResumeIn : pv.TimeLeft;
        if ((left < 0 && !pv.Paused) || W < 50) return;
        // The clock counts down locally from the last snapshot's value, floored at zero.
        left = Math.Max(0, left - (int)(DateTime.UtcNow - got).TotalMilliseconds);
        // The resume countdown rounds up and the turn clock rounds down. Example: 2300ms shows "3"
        // and "2".
        clock.Text = pv.Paused ? (pv.ResumeIn < 0 ? "⏸ Пауза" : $"Продолжаем через {left / 1000 + 1}") : $"⏱ {left / 1000}" + (pv.TimeBanks.ElementAtOrDefault(pv.Turn) is > 0 and var banks ? $" · запас {banks}" : "");
        var at = pv.Paused ? PotAt() : SeatAt(pv.Turn);
        Put(labels, clockBox, at.X, at.Y - (pv.Paused ? 40 : 150), 0.5, 0);
    }

    void RenderControls(StateMsg s, PokerView pv)
    {
        controls.Children.Clear();
        int me = s.You;
        bool myTurn = MyTurn(pv, s);
        hint.Text = s.Finished ? "" :
            pv.Paused ? (pv.ResumeIn >= 0 ? "Пауза кончается" : "Пауза — любой из вас может продолжить") :
            pv.PauseAsk >= 0 ? (pv.PauseAsk == me ? "Ждём ответа соперника на паузу" : $"{s.Players[pv.PauseAsk].Name} просит паузу") :
            pv.Waiting ? "Ждём, кто вернётся за стол" :
            pv.RunOut ? "Все ва-банк — открываем карты" :
            pv.Reveal ? s.Log :
            myTurn ? (pv.MyHand is { } hand ? "Твой ход · у тебя " + hand : "Твой ход") :
            pv.Turn >= 0 ? "Ходит " + s.Players[pv.Turn].Name + (pv.MyHand is { } mh ? " · у тебя " + mh : "") : "";
        hintBox.Visibility = Vis(hint.Text.Length > 0);
        SetMyTurn(hintBox, myTurn);

        void Add(string text, PokerMove move, string? style = null) =>
            controls.Children.Add(MakeButton(text, (_, _) => Send(move), style));
        if (pv.PauseAsk >= 0 && pv.PauseAsk != me && !pv.Out[me] && !pv.Paused)
        {
            Add("Пауза — да", new PokerMove { Kind = PKind.Pause });
            Add("Нет", new PokerMove { Kind = PKind.PauseNo }, "Secondary");
        }
        if (pv.Paused && pv.ResumeIn < 0 && !pv.Out[me]) Add("Продолжить", new PokerMove { Kind = PKind.PauseYes });
        if (myTurn)
        {
            if (pv.ToCall > 0) Add("Сбросить", new PokerMove { Kind = PKind.Fold }, "Secondary");
            Add(pv.ToCall > 0 ? "Ответить " + Amount(pv.ToCall) : "Чек", new PokerMove { Kind = PKind.Call });
            if (pv.CanRaise)
            {
                // The allowed range can change between snapshots, so the saved value is clamped
                // into it.
                raiseTo = Math.Clamp(raiseTo, pv.MinRaiseTo, pv.MaxRaiseTo);
                var slider = new Slider { Minimum = pv.MinRaiseTo, Maximum = pv.MaxRaiseTo, Value = raiseTo, Width = 180,
                    SmallChange = pv.Bb, LargeChange = pv.Bb * 4, VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 4, 0) };
                var raise = MakeButton("", (_, _) => Send(new PokerMove { Kind = PKind.Raise, Amount = raiseTo }));
                void Label() => raise.Content = (raiseTo == pv.MaxRaiseTo ? "Ва-банк " : pv.CurrentBet == 0 ? "Ставка " : "Поднять до ") + Amount(raiseTo);
                slider.ValueChanged += (_, e) => { raiseTo = (int)Math.Round(e.NewValue); Label(); };
                Label();
                controls.Children.Add(slider);
                controls.Children.Add(raise);
            }
            if (pv.TimeBanks[me] > 0) Add($"+время ({pv.TimeBanks[me]})", new PokerMove { Kind = PKind.Time }, "Quiet");
        }
        if (pv.CanShow)
            for (int i = 0; i < 2; i++)
                if (!pv.MyShown.ElementAtOrDefault(i))
                    Add(i == 0 ? "Показать первую" : "Показать вторую", new PokerMove { Kind = PKind.Show, Amount = i }, "Secondary");
        if (pv.CanFox && pv.Fox == null) Add("Лисёнок", new PokerMove { Kind = PKind.Fox }, "Quiet");
        if (!pv.Out[me] && !s.Finished)
            Add(pv.Away[me] ? "Вернуться за стол" : "Отойти", new PokerMove { Kind = pv.Away[me] ? PKind.Back : PKind.Away }, pv.Away[me] ? null : "Quiet");
    }

    // Пауза только один на один: попросить, согласиться, передумать или продолжить.
    public override void PauseClick()
    {
        // While paused this resumes; if you asked, it withdraws the request; otherwise it asks.
        if (st is not { } s || v is not { } pv) return;
        Send(new PokerMove
        {
            Kind = pv.Paused ? PKind.PauseYes : pv.PauseAsk == s.You ? PKind.PauseNo : PKind.Pause
        });
    }

    public override void AutoStep(Random rng)
    {
        if (st is not { } s || v is not { } pv || !MyTurn(pv, s)) return;
        var moves = new List<PokerMove> { new() { Kind = PKind.Call } };
        if (pv.ToCall > 0) moves.Add(new() { Kind = PKind.Fold });
        // The upper bound of Next is exclusive, hence +1 to allow the maximum.
        if (pv.CanRaise) moves.Add(new() { Kind = PKind.Raise, Amount = rng.Next(pv.MinRaiseTo, pv.MaxRaiseTo + 1) });
        Send(moves[rng.Next(moves.Count)]);
    }

    static StackPanel Row(string label, IEnumerable<FrameworkElement> items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, IsHitTestVisible = false };
        row.Children.Add(Chip(label, 12));
        // The margins of the passed elements are overwritten.
        foreach (var e in items) { e.Margin = new Thickness(2, 0, 0, 0); row.Children.Add(e); }
        return row;
    }

    // История раздач: доска, кто с чем был, кто сколько выиграл, и ход торговли.
    Border HistoryCard()
    {
        var list = new StackPanel();
        // Newest hand first; empty when there is no view.
        foreach (var hand in (v?.History ?? []).AsEnumerable().Reverse())
        {
            list.Children.Add(new TextBlock { Text = "Раздача " + hand.No, FontWeight = FontWeights.Bold, Foreground = Theme.Accent, Margin = new(0, 8, 0, 2) });
            list.Children.Add(Row("Стол:", hand.Board.Select(c => CardArt.Mini(c, Four))));
            foreach (var seat in hand.Seats)
                list.Children.Add(Row(seat.Name + (seat.Won > 0 ? " +" + Amount(seat.Won) : "") + (seat.Folded ? " · пас" : seat.Hand is { } h ? " · " + h : ""),
                    seat.Hole.Select(c => c is { } card ? CardArt.Mini(card, Four) : new Viewbox { Width = 26, Height = 36, Child = CardArt.Back() })));
            foreach (var a in hand.Actions)
                list.Children.Add(new TextBlock { Text = a, FontSize = 12, Foreground = Theme.Text2 });
        }
        return new Border
        {
            Background = Theme.Surface, BorderBrush = Theme.Border, BorderThickness = new(1), CornerRadius = Theme.RMd,
            Padding = new(16, 8, 16, 12), MaxHeight = 520, Width = 420,
            Child = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
    }
}
