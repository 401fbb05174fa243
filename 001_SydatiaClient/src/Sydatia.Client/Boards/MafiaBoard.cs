/*
 * Draws and drives the client's Mafia table: players sit on an ellipse around a centre panel
 * showing the phase, countdown, news, your role and a hint, with per-seat action buttons that send
 * MafiaMove messages. Show stores each new server state and view, fades the night overlay, plays
 * event sounds and redraws. Draw rebuilds the whole Layer from the stored state on every call. A
 * one-second timer redraws only when the whole-second countdown changes. AutoStep picks a random
 * legal move from the same stored view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Sydatia.Core;
using Sydatia.Core.Mafia;

namespace Sydatia.Client.Boards;

/// <summary>Мафия: стол-круг, тёмная ночь, голосования разными видами кнопок.</summary>
public sealed class MafiaBoard : Board
{
    /// <summary>
    /// Latest state and Mafia view from Show; Draw, AutoStep and the timer read only these, so
    /// nothing renders before the first Show.
    /// </summary>
    StateMsg? st;
    MafiaView? mv;
    /// <summary>
    /// Local UTC moment when the phase timer ends, set in Show from the view's remaining seconds.
    /// </summary>
    DateTime deadline;
    readonly Canvas Layer = new();
    /// <summary>
    /// Dark, partly transparent overlay for night; it ignores hit testing so the seat buttons
    /// beneath it stay clickable.
    /// </summary>
    readonly Border Night = new()
    {
        Background = new SolidColorBrush(Color.FromArgb(153, 5, 8, 24)),
        IsHitTestVisible = false, Opacity = 0
    };
    readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Last countdown value drawn; -1 never equals a real count, so the first tick always redraws.
    /// </summary>
    int shownLeft = -1;

    public MafiaBoard(MainWindow win) : base(win)
    {
        // Night is added before Layer, so Layer is drawn above the overlay and the seats are not
        // dimmed.
        Children.Add(Night);
        Children.Add(Layer);
        Layer.SizeChanged += (_, _) => Draw();
        clock.Tick += (_, _) =>
        {
            // The timer is stopped once the board leaves the visual tree, on top of the Unloaded
            // handler below.
            if (!IsLoaded)
            {
                clock.Stop();
                return;
            }
            int c = Left;
            // Ticks within the same whole second change nothing visible, so the redraw is skipped.
            if (c == shownLeft) return;
            shownLeft = c;
            // Последние секунды отсчёта — тиканье.
            if (c > 0 && c <= 5) Sound.Play(Sfx.ClockTick);
            Draw();
        };
        clock.Start();
        Unloaded += (_, _) => clock.Stop();
    }

    /// <summary>
    /// Whole seconds left, rounded up and floored at 0; 0 whenever the view reports no timer.
    /// Example: deadline 4.2 s away gives 5.
    /// </summary>
    int Left => mv is { Left: > 0 } ? Math.Max(0, (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalSeconds)) : 0;

    public override bool ShowHistory => true;
    public override string FinishTitle(StateMsg s) => s.Outcome == Outcome.Win ? "Твоя команда выиграла!" : "Твоя команда проиграла";

    public override void Show(StateMsg s, StateMsg? prev)
    {
        MafiaView v = ViewOf<MafiaView>(s);
        // The previous view is the one stored by the last Show, used only when the caller passes a
        // previous state.
        MafiaView? pv = prev is null ? null : mv;
        st = s; mv = v;
        deadline = DateTime.UtcNow.AddSeconds(v.Left);

        // True while the night overlay should be on: night phase of an unfinished game.
        bool dayNow = v.Phase == MPhase.Night && !s.Finished;
        // Comparisons run left to right, so this reads (previous phase was night) != dayNow; the
        // overlay fades only on a change or on first show, animating from its current opacity over
        // 900 ms.
        if (pv is null || pv.Phase == MPhase.Night != dayNow)
        {
            var a = new DoubleAnimation(dayNow ? 1 : 0, TimeSpan.FromMilliseconds(900));
            Night.BeginAnimation(OpacityProperty, a);
        }
        // Началось голосование — твой ход.
        if (pv is not null && pv.Phase != v.Phase && v.Phase == MPhase.Vote) Sound.Play(Sfx.YourTurn);
        // Кто-то выбыл.
        if (pv is not null && pv.Alive.Count(x => x) > v.Alive.Count(x => x)) Sound.Play(Sfx.RoundLost);
        // The win or lose sound plays only on the transition into a finished game, not on repeated
        // finished states.
        if (s.Finished && prev is { Finished: false })
            Sound.Play(s.Outcome == Outcome.Win ? Sfx.Win : Sfx.Lose);
        Draw();
    }

    public override void AutoStep(Random rng)
    {
        StateMsg? s = st;
        // Eliminated players and finished games make no automatic moves.
        if (s is null || s.Finished || mv is null || !mv.Alive[s.You]) return;
        MafiaView v = mv;

        // Кого бить: случайный живой чужой.
        List<int> others = [.. Enumerable.Range(0, v.Alive.Length).Where(i => v.Alive[i] && i != s.You)];
        // Random alive opponent, reused by the check and by a first-round vote.
        int target = others[rng.Next(others.Count)];

        switch (v.Phase)
        {
            case MPhase.Night:
                // At night a pending check is sent before the role action; each call sends at most
                // one move.
                if (v.NeedCheck && v.MyCheck < 0)
                {
                    Send(new MafiaMove { Kind = MKind.Check, Target = target });
                    break;
                }
                if (v.Action is not null && v.MyTarget < 0)
                {
                    // Своих мафия не трогает — как и кнопки под местами.
                    others.RemoveAll(i => MafiaGame.IsMafia(v.Me) && v.Roles[i] is Role x && MafiaGame.IsMafia(x));
                    // Draws again from the filtered list, so a mafia player never targets a player
                    // whose role shows as mafia.
                    Send(new MafiaMove { Kind = MKind.Act, Target = others[rng.Next(others.Count)] });
                    break;
                }
                break;

            case MPhase.Day:
                if (!v.Ready[s.You]) Send(new MafiaMove { Kind = MKind.Ready });
                break;

            // Vote phase: in a runoff the vote goes to the first listed candidate other than you,
            // or -1 (nobody) if there is none.
            default:
                if (!v.Voted[s.You])
                    Send(new MafiaMove
                    {
                        Kind = MKind.Vote,
                        Target = v.Between is not null ? v.Between.Where(i => i != s.You).DefaultIfEmpty(-1).First() : target,
                    });
                break;
        }
    }

    /// <summary>
    /// Minutes and zero-padded seconds, e.g. 75 gives "1:15".
    /// </summary>
    static string Clock(int sec) => $"{sec / 60}:{sec % 60:00}";

    void Draw()
    {
        StateMsg? s = st;
        MafiaView? v = mv;
        // Nothing is drawn until a state arrives or while the layer is smaller than 50 px in
        // either direction.
        if (s is null || v is null) return;
        double w = Layer.ActualWidth, h = Layer.ActualHeight;
        if (w < 50 || h < 50) return;
        Layer.Children.Clear();

        int n = v.Alive.Length, me = s.You;
        bool alive = v.Alive[me];
        bool done = s.Finished;
        Point c = new(w / 2, h * 0.44);
        // Ellipse radii scale with the layer but are capped at 470 by 270 px.
        double rx = Math.Min(w * 0.38, 470), ry = Math.Min(h * 0.33, 270);

        // Игроки по кругу, начиная с тебя внизу.
        for (int k = 0; k < n; k++)
        {
            // Seats are rotated so k = 0 is you; angle π/2 puts you at the bottom, since screen y
            // grows downward, and the next seat moves toward the left.
            int i = (me + k) % n;
            double ang = Math.PI / 2 + 2 * Math.PI * k / n;
            var p = new Point(c.X + rx * Math.Cos(ang), c.Y + ry * Math.Sin(ang));

            StackPanel card = new() { HorizontalAlignment = HorizontalAlignment.Center };
            FrameworkElement seat = SeatBox(s.Players[i], i == me, true);
            seat.HorizontalAlignment = HorizontalAlignment.Center;
            card.Children.Add(seat);

            // Свою роль живой видит в центре, здесь её не повторяем.
            List<string> tags = [];
            Role? vis = v.Roles[i];
            // Roles appear for seats whose role the view reveals; your own only once you are out
            // or the game is over, since a living player sees it in the centre.
            if (vis is Role r && ((i != me || !v.Alive[i]) || done)) tags.Add(MafiaGame.RoleName(r));
            if (v.Checks.TryGetValue(i, out string? chk)) tags.Add($"проверка: {chk}");
            if (v.MafiaVotes.Length > 0)
            {
                // Number of mafia night votes aimed at this seat.
                int aims = v.MafiaVotes.Count(t => t == i);
                if (aims > 0) tags.Add($"мафия целится ×{aims}");
            }
            if (v.Phase == MPhase.Vote && v.Votes.Length > 0)
            {
                // During a vote, names of everyone whose vote targets this seat.
                List<string> against = [.. Enumerable.Range(0, n).Where(j => v.Votes[j] == i).Select(j => s.Players[j].Name)];
                if (against.Count > 0) tags.Add("против: " + string.Join(", ", against));
            }
            if (tags.Count > 0)
            {
                // Chips of seats whose revealed role is mafia are tinted red.
                var chip = Chip(string.Join(" · ", tags), 12, v.Roles[i] is { } x && MafiaGame.IsMafia(x) ? Hex("#FF8A8A") : Theme.Text2);
                chip.HorizontalAlignment = HorizontalAlignment.Center;
                chip.Margin = new Thickness(0, 4, 0, 0);
                ((TextBlock)chip.Child).MaxWidth = 220;
                ((TextBlock)chip.Child).TextWrapping = TextWrapping.Wrap;
                card.Children.Add(chip);
            }

            // Кнопки действий — только под живыми игроками.
            if (!done && alive && v.Alive[i])
                foreach (Button b in SeatButtons(v, i, me))
                {
                    b.HorizontalAlignment = HorizontalAlignment.Center;
                    card.Children.Add(b);
                }

            // The card's anchor is lifted 26 px above its ellipse point.
            Put(Layer, card, p.X, p.Y - 26, 0.5, 0);
        }

        // Центр: фаза наверху, ниже — обратный отсчёт и главное событие ночи.
        StackPanel mid = new() { HorizontalAlignment = HorizontalAlignment.Center };
        // Title: game over, night or day with its number, or vote vs runoff depending on whether
        // Between lists candidates.
        string title = done ? "Партия окончена"
            : v.Phase switch
            {
                MPhase.Night => $"Ночь {v.Day}",
                MPhase.Day => $"День {v.Day} · обсуждение",
                _ => v.Between is not null ? "Переголосование" : "Голосование",
            };
        mid.Children.Add(new TextBlock
        {
            Text = title, FontSize = 26, FontWeight = FontWeights.Bold,
            Foreground = Theme.Text, HorizontalAlignment = HorizontalAlignment.Center,
        });
        int left = Left;
        // The countdown is shown only while time remains and turns red at 10 seconds or fewer.
        if (left > 0)
            mid.Children.Add(new TextBlock
            {
                Text = Clock(left), FontSize = 40, FontWeight = FontWeights.ExtraBold,
                Foreground = left <= 10 ? Theme.Bad : Theme.Accent,
                HorizontalAlignment = HorizontalAlignment.Center,
                Typography = { NumeralAlignment = FontNumeralAlignment.Tabular },
            });
        // News is hidden at night.
        if (v.News != "" && v.Phase != MPhase.Night)
            mid.Children.Add(new TextBlock
            {
                Text = v.News, FontSize = 15, Foreground = Theme.Text2, TextWrapping = TextWrapping.Wrap,
                MaxWidth = 380, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            });

        // Твоя роль — всегда на виду.
        var roleCard = new Border
        {
            Background = MafiaGame.IsMafia(v.Me) ? Hex("#5A1F24") : Theme.Surface2,
            BorderBrush = Theme.Border, BorderThickness = new Thickness(1),
            CornerRadius = Theme.RMd, Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = "Ты — " + MafiaGame.RoleName(v.Me) + (alive ? "" : " (выбыл)"),
                FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text,
            },
        };
        mid.Children.Add(roleCard);

        mid.Children.Add(new TextBlock
        {
            Text = Hint(s, v), FontSize = 14, Foreground = Theme.Text2,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 360, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0),
        });

        if (!done && alive && v.Phase == MPhase.Day)
        {
            // Button text and style reflect whether you are already ready; both send the same
            // Ready move.
            var ready = MakeButton(v.Ready[me] ? "Ещё поговорим" : "Готов голосовать",
                (_, _) => Send(new MafiaMove { Kind = MKind.Ready }), v.Ready[me] ? "Secondary" : null);
            ready.HorizontalAlignment = HorizontalAlignment.Center;
            mid.Children.Add(ready);
        }
        // Пока голос не отдан, можно никого не выгонять.
        if (!done && alive && v.Phase == MPhase.Vote && !v.Voted[me])
        {
            // Target -1 sends a vote for nobody.
            Button skip = MakeButton("Ни за кого",
                (_, _) => Send(new MafiaMove { Kind = MKind.Vote, Target = -1 }), "Secondary");
            skip.HorizontalAlignment = HorizontalAlignment.Center;
            mid.Children.Add(skip);
        }
        // The centre panel is anchored 110 px above the ellipse centre.
        Put(Layer, mid, c.X, c.Y - 110, 0.5, 0);
    }

    /// <summary>
    /// Builds the centre hint; checks run in order: finished, eliminated, then by phase.
    /// </summary>
    string Hint(StateMsg s, MafiaView v)
    {
        if (s.Finished) return "";
        if (!v.Alive[s.You]) return "Ты выбыл: видишь все роли, но молчи и не подсказывай";
        switch (v.Phase)
        {
            case MPhase.Night:
                // Night with neither an action nor a check for you is plain sleeping.
                if (v.Action is null && !v.NeedCheck) return "Город спит. Закрой глаза и не подглядывай";
                // Done once every task you have is made: an action chosen if you have one and a
                // check made if one is needed.
                if ((v.Action is null || v.MyTarget >= 0) && (!v.NeedCheck || v.MyCheck >= 0))
                    return "Выбор сделан — ждём остальных";
                // Извещение ведущего, как за настольной ширмой.
                return MafiaGame.IsMafia(v.Me) ? "Мафия выбирает жертву: договоритесь, иначе решает дон" + (v.NeedCheck ? ". Дон ещё ищет комиссара" : "")
                    : v.Me == Role.Commissar ? "Кого проверить? Узнаешь, мафия ли он"
                    : $"Кого {v.Action}?";
            case MPhase.Day:
                return v.Ready[s.You] ? "Ждём, когда все будут готовы голосовать" : "Обсуждайте голосом. Готов — жми кнопку";
            default:
                return v.Voted[s.You] ? "Голос принят — ждём остальных" : "Жми «Голос» под тем, кого выгоняем";
        }
    }

    IEnumerable<Button> SeatButtons(MafiaView v, int i, int me)
    {
        // Night action buttons show under other players, and under yourself only for the Doctor;
        // mafia get no action button under seats revealed as mafia.
        if (v.Phase == MPhase.Night)
        {
            bool self = i == me;
            if (v.Action is not null && (!self || v.Me == Role.Doctor) &&
                !(MafiaGame.IsMafia(v.Me) && v.Roles[i] is Role x && MafiaGame.IsMafia(x)))
                yield return Move(Cap(v.Action), new MafiaMove { Kind = MKind.Act, Target = i }, v.MyTarget == i);
            // Check buttons skip yourself and already checked seats.
            if (v.NeedCheck && !self && !v.Checks.ContainsKey(i))
                yield return Move("Проверить", new MafiaMove { Kind = MKind.Check, Target = i }, v.MyCheck == i);
        }
        else if (v.Phase == MPhase.Vote && i != me && !v.Voted[me])
        {
            // In a runoff only the listed candidates get a vote button; otherwise every other
            // living seat does, until you have voted.
            if (v.Between is not null && !v.Between.Contains(i)) yield break;
            yield return Move("Голос", new MafiaMove { Kind = MKind.Vote, Target = i }, false);
        }
    }

    /// <summary>
    /// Capitalises the first character of the action verb for the button label.
    /// </summary>
    static string Cap(string s) => char.ToUpper(s[0]) + s[1..];

    /// <summary>
    /// Small seat button sending a fixed move; the current choice uses the default style, all
    /// others use Secondary.
    /// </summary>
    Button Move(string text, MafiaMove m, bool on)
    {
        Button b = MakeButton(text, (_, _) => Send(m), on ? null : "Secondary");
        b.MinHeight = 30; b.FontSize = 13; b.Padding = new Thickness(10, 0, 10, 0);
        b.Margin = new Thickness(2, 4, 2, 0);
        return b;
    }
}
