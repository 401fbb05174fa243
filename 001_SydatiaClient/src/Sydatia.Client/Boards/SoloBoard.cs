namespace Sydatia.Client.Boards;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Sydatia.Core;
using Sydatia.Core.Solo;

// Основа для одиночных игр: поле на весь стол, часы и статус сверху, кнопки снизу.
//
// Таймер между снимками с сервера досчитываем сами.
public abstract class SoloBoard : Board
{
    protected readonly Canvas Layer = new() { Background = Brushes.Transparent };   // поле игры; каждый потомок полностью перерисовывает его в Draw
    private readonly TextBlock clock = new();
    private readonly TextBlock status = new();
    private readonly Border statusPlate;                                     // бейдж статуса; прячем, когда status.Text пустой
    private readonly StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
                                                  VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 22) };
    /// <summary>
    /// The time this snapshot arrived, which ShowClock uses to count on between snapshots.
    /// </summary>
    private DateTime got;
    /// <summary>
    /// Each tick recomputes from got, so the displayed time does not drift however ticks are
    /// delayed.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    protected const double Top = 70, Bottom = 90;                                           // резерв полосок вверху и внизу, доску рисуем между ними
    /// <summary>
    /// Mapping is by position: the key at index i maps to the letter at index i of Jcuken, so both
    /// strings must keep the same length and order.
    /// </summary>
    private const string Qwerty = "qwertyuiop[]asdfghjkl;'zxcvbnm,.";
    private const string Jcuken = "йцукенгшщзхъфывапролджэячсмитьбю";
    protected StateMsg? St;                                                                  // полный снимок партии
    protected SoloView? Sv;                                                                  // общий вид одиночной игры: часы и ходы

    protected SoloBoard(MainWindow win) : base(win)
    {
        Background = Table.Room;
        Children.Add(Layer);
        var head = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                                    Margin = new Thickness(0, 18, 0, 0), IsHitTestVisible = false };
        var clockPlate = HintPlate(clock);
        clockPlate.Margin = new Thickness(0, 0, 10, 0);
        head.Children.Add(clockPlate);
        statusPlate = HintPlate(status);
        head.Children.Add(statusPlate);
        Children.Add(head);
        Children.Add(buttons);
        Layer.SizeChanged += (_, _) => Draw();                                               // при смене размера всё перерисовывается заново
        timer.Tick += (_, _) => ShowClock();
        // The timer runs only while the board is on screen.
        Loaded += (_, _) => timer.Start();
        Unloaded += (_, _) => timer.Stop();
    }

    public override bool ShowHistory => false;

    public sealed override void Show(StateMsg s, StateMsg? prev)
    {
        // St and Sv are set before ShowGame so subclasses read the new state. Status and Buttons
        // run afterwards for the same reason.
        St = s; Sv = ViewOf<SoloView>(s);
        got = DateTime.UtcNow;
        ShowGame(s, prev);
        ShowClock();
        status.Text = Status();
        statusPlate.Visibility = Vis(status.Text != "");
        // The buttons are rebuilt on every snapshot, because their set and enabled state follow
        // the state.
        buttons.Children.Clear();
        foreach (var b in Buttons()) { b.Margin = new Thickness(5, 0, 5, 0); buttons.Children.Add(b); }
        if (Restartable)
        {
            // After the game ends, the restart button gets the primary style instead of
            // "Secondary".
            var next = MakeButton(s.Finished ? "Ещё партия" : "Новая партия", (_, _) => Win.Restart(), s.Finished ? null : "Secondary");
            next.Margin = new Thickness(5, 0, 5, 0);
            buttons.Children.Add(next);
        }
        // Звук конца — только на переходе в законченную партию.
        if (s.Finished && prev is { Finished: false }) Sound.PlayLater(s.Outcome == Outcome.Win ? Sfx.Win : Sfx.Lose, 300);
    }

    protected virtual string Status() => "";
    protected virtual IEnumerable<Button> Buttons() => Array.Empty<Button>();
    protected abstract void ShowGame(StateMsg s, StateMsg? prev);
    protected abstract void Draw();
    protected virtual bool Restartable => true;

    // Латинскую букву приводим к кириллице по расположению клавиш: игрок мог
    // забыть переключить раскладку. Не одна буква — выходим сразу.
    protected static char? Letter(string text)
    {
        if (text.Length != 1) return null;
        var ch = char.ToLowerInvariant(text[0]);
        // This must come before the range check: ё lies outside 'а'..'я', so otherwise it would
        // fall through to the layout lookup and return null.
        if (ch == 'ё') return 'е';
        if (ch is >= 'а' and <= 'я') return ch;
        var i = Qwerty.IndexOf(ch);
        return i < 0 ? null : Jcuken[i];
    }

    // Кнопка сдачи, пока партия не закончилась.
    protected IEnumerable<Button> GiveUp(object move)
    {
        if (St is { Finished: false })
            yield return MakeButton("Сдаться", (_, _) => Send(move), "Secondary");
    }

    private void ShowClock()
    {
        var v = Sv;
        if (v is null) return;
        // While running, whole seconds since arrival are added: Secs 65 plus 2.7 s elapsed shows
        // 67.
        var pending = v.Secs + (v.Running ? (int)(DateTime.UtcNow - got).TotalSeconds : 0);
        // With a limit, the remaining time is clamped at 0. Otherwise elapsed time and the move
        // count are shown.
        clock.Text = v.Limit > 0 ? "Осталось " + Time(Math.Max(0, v.Limit - pending))
                                 : Time(pending) + "  ·  " + Words.Plural(v.Moves, "ход", "хода", "ходов");
    }

    /// <summary>
    /// 75 gives "1:15" and 3725 gives "1:02:05".
    /// </summary>
    public static string Time(int secs) => secs < 3600 ? $"{secs / 60}:{secs % 60:00}" : $"{secs / 3600}:{secs / 60 % 60:00}:{secs % 60:00}";
}
