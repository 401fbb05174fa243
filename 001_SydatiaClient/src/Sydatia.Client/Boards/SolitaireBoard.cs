/*
 * Draws a solitaire table from the server's SolView and turns mouse gestures into SolMove
 * messages. ShowGame stores the new view, clears drag and waiting state, redraws and picks a
 * sound. Draw rebuilds the whole Layer and records each card's rectangle in cards and each pile's
 * rectangle in slots. Hit searches only those lists, so Down, Move and Up work against the
 * geometry of the last Draw. A move sets waiting, and the next ShowGame or OnError clears it.
 */
namespace Sydatia.Client.Boards;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Sydatia.Core;
using Sydatia.Core.Solo;

// Пасьянсы: колонки, колода, отбой, дома и ячейки. Места рисуем сами, поэтому
// они видны, даже когда пустые.
//
// Перетаскивание локальное: карта едет за мышью без единого сообщения на сервер.
// На сервер уходит только итоговый ход, а решает, можно ли его сделать, сервер.
// Клик без перетаскивания отправляет ход без цели: куда положить карту, выбирает сервер.
public sealed class SolitaireBoard : SoloBoard
{
    private SolView v;                                                                       // последний вид (НЕ View — это System.Windows.Controls.View)
    private double cw, ch;                                                                   // ширина и высота карты на экране
    /// <summary>
    /// Kept in drawing order, so Hit scans from the end to find the topmost card. Item3 is the
    /// card's index within its pile, which Move uses to pick up every card from dragIndex upward.
    /// </summary>
    private readonly List<(Rect, int, int, FrameworkElement)> cards = new();                  // прямоугольник, колонка, глубина, элемент
    /// <summary>
    /// Tab columns overwrite their entry after the cards are laid out, so the rectangle covers the
    /// whole fanned column.
    /// </summary>
    private readonly Dictionary<int, Rect> slots = new();
    private Point downAt;
    /// <summary>
    /// dragPile of -1 means nothing is pressed, and Move and Up return at once.
    /// </summary>
    private int dragPile = -1, dragIndex = -1;
    /// <summary>
    /// While waiting is set, Down and the press handling ignore input, so a second move is not sent
    /// before the reply.
    /// </summary>
    private bool dragging, waiting;                                                          // waiting: ждём ответ сервера

    public SolitaireBoard(MainWindow win) : base(win)
    {
        Layer.MouseLeftButtonDown += (_, e) => Down(e.GetPosition(Layer));
        Layer.MouseMove += (_, e) => Move(e.GetPosition(Layer));
        Layer.MouseLeftButtonUp += (_, e) => Up(e.GetPosition(Layer));
        // If capture is lost in the middle of a drag, redrawing puts the shifted cards back in
        // their places.
        Layer.LostMouseCapture += (_, _) => { if (dragging) { dragging = false; dragPile = -1; Draw(); } };
    }

    protected override void ShowGame(StateMsg s, StateMsg? prev)
    {
        // On the first snapshot prev is null, so before stays null and no sound plays.
        var before = prev is null ? null : v;
        v = ViewOf<SolView>(s);
        waiting = false;
        dragging = false; dragPile = -1;
        Draw();
        // Звук только тогда, когда число ходов изменилось.
        if (before is null || v.Moves == before.Moves) return;
        // Combo plays only when Home grew in a layout with eight foundations and no cells.
        // Otherwise a change in the stock count plays the deal sound, and anything else plays the
        // place sound.
        if (v.Home > before.Home && !v.Kinds.Contains("cell") && v.Kinds.Count(k => k == "found") == 8) Sound.Play(Sfx.Combo);
        else if (v.Stock != before.Stock) Sound.Play(Sfx.CardDeal);
        else Sound.Play(Sfx.CardPlace);
    }

    public override void OnError() { waiting = false; Draw(); }

    /// <summary>
    /// In the eight-foundation layout the deals left are Stock / 10, so a stock of 40 shows 4.
    /// </summary>
    protected override string Status()
        => v is null ? "" : v.Kinds.Count(k => k == "found") == 8 ? $"Собрано мастей: {v.Home} из 8 · раздач в колоде: {v.Stock / 10}" : $"Раздача № {v.Deal} · в доме {v.Home} из 52";

    protected override IEnumerable<Button> Buttons()
    {
        if (St is null || St.Finished) yield break;
        if (v is null) yield break;
        var undo = MakeButton("Отменить", (_, _) => Send(new SolMove { Kind = "undo" }), "Secondary"); undo.IsEnabled = v.CanUndo; yield return undo;
        // Reset shares the CanUndo flag, so it is disabled whenever there is nothing to undo.
        var re = MakeButton("Заново", (_, _) => Send(new SolMove { Kind = "reset" }), "Secondary"); re.IsEnabled = v.CanUndo; re.ToolTip = "Эта же раздача с самого начала"; yield return re;
        foreach (var b in GiveUp(new SolMove { Kind = "give" })) yield return b;
    }

    /// <summary>
    /// Sends a move without a target for the top card of a random tab, waste or cell pile whose top
    /// card is face up. If there are no such piles or the roll is 0, it draws when a stock exists
    /// and otherwise does nothing.
    /// </summary>
    public override void AutoStep(Random rng)
    {
        if (St is null || St.Finished || v is null || waiting) return;
        var from = Enumerable.Range(0, v.Piles.Length)
                             .Where(i => v.Kinds[i] is "tab" or "waste" or "cell" && v.Piles[i].Count > 0
                                         && v.Piles[i][^1].HasValue).ToList();
        if (from.Count > 0 && rng.Next(3) > 0)                                               // в две трети случаев — стопка, в остальных — колода
        {
            var i = from[rng.Next(from.Count)];
            Send(new SolMove { From = i, Index = v.Piles[i].Count - 1 });
        }
        else if (v.Kinds.Contains("stock")) Send(new SolMove { Kind = "draw" });
    }

    // ---------- рисование ----------

    private int Cols => v.Kinds.Count(k => k == "tab");

    protected override void Draw()
    {
        var width = Layer.ActualWidth; var height = Layer.ActualHeight;
        // A layer under 50 px or a missing view returns before clearing, so the previous frame
        // stays on screen.
        if (width < 50 || height < 50 || v is null) return;
        Layer.Children.Clear(); cards.Clear(); slots.Clear();
        var cols = Cols;
        var gap = 0.14;                                 // доля ширины карты между колонками
        // The card width is the smallest of 110, the width that fits cols columns with gaps, and
        // the width that fits 4.6 card heights between the top and bottom reserves, converted by
        // 88/124. For example, at 1000×800 with 10 columns the three limits are 110, 83.5 and
        // 98.7, so cw is 83, ch is 117, step is 12 and ox is 31.
        cw = Math.Floor(Math.Min(Math.Min(110, (width - 60) / (cols + (cols - 1) * gap)), (height - 70 - 90) / 4.6 * 88 / 124));
        ch = Math.Round(cw * 124.0 / 88);
        var step = Math.Round(cw * gap);
        var ox = Math.Round((width - cols * cw - (cols - 1) * step) / 2);
        double rowY = 76;                               // верхний ряд: колода, отбой, дома, ячейки
        var tabY = rowY + ch + step * 1.6;              // колонки под ним
        double x(int col) => ox + col * (cw + step);

        for (var i = 0; i < v.Piles.Length; i++)
        {
            var pile = v.Piles[i];
            var kind = v.Kinds[i];
            if (kind == "tab")
            {
                // The column number counts only tab piles before i, so other piles in the list do
                // not shift the columns.
                var col = v.Kinds.Take(i).Count(s => s == "tab");
                Slot(i, x(col), tabY, null);
                double down = ch * 0.11, up = ch * 0.27;                                      // шаг закрытых и открытых карт
                var closed = pile.Count(c => !c.HasValue); var open = pile.Count - closed;
                var room = height - 90 - 10 - tabY - ch;
                // If the fan is taller than the room, both steps shrink by the same factor. For
                // example, room 300 and span 400 scale both by 0.75.
                var span = closed * down + Math.Max(0, open - 1) * up;
                // Высокая колонка сжимается, чтобы не уйти под кнопки внизу.
                if (span > room && span > 0) { var f = room / span; down *= f; up *= f; }
                var y = tabY;
                for (var k = 0; k < pile.Count; k++)
                {
                    Card(i, k, pile[k], x(col), y);
                    // Face-down cards are null, so the gap after each card depends on whether that
                    // card is open.
                    y += pile[k].HasValue ? up : down;
                }
                // The rectangle runs down to the bottom of the last card and is never shorter than
                // one card.
                slots[i] = new Rect(x(col), tabY, cw, Math.Max(ch, y - tabY + ch));
            }
            else
            {
                var left = x(TopCol(i));
                // A foundation shows "A". The stock shows ↻ only while some waste pile has cards.
                // Other kinds get null and show no mark.
                var mark = kind switch
                {
                    "found" => "A",
                    "stock" => v.Piles.Where((q, j) => v.Kinds[j] == "waste" && q.Count > 0).Any() ? "↻" : "",
                    _ => null
                };
                Slot(i, left, rowY, mark);
                // Only the last three stock cards are drawn, always as backs. With 10 cards, k =
                // 7, 8 and 9 sit 0, 2 and 4 px right and up.
                if (kind == "stock")
                {
                    // Колода — небольшой стопкой из трёх рубашек со сдвигом.
                    for (var k = Math.Max(0, pile.Count - 3); k < pile.Count; k++)
                        Card(i, k, null, left + (k - pile.Count + 3) * 2, rowY - (k - pile.Count + 3) * 2);
                }
                else if (kind == "waste")
                {
                    var extra = Math.Max(0, pile.Count - 3);                                  // видны только три верхние карты отбоя
                    // Waste cards below the top three are neither drawn nor hittable. The visible
                    // ones are spaced 0.32 of a card width apart.
                    for (var k = extra; k < pile.Count; k++) Card(i, k, pile[k], left + (k - extra) * cw * 0.32, rowY);
                }
                else if (pile.Count > 0) Card(i, pile.Count - 1, pile[^1], left, rowY);       // дома и ячейки
            }
        }
    }

    // Под какой колонкой доски сидит дом/колода/ячейка. Дома прижаты вправо,
    // колода, отбой и ячейки идут по порядку слева.
    private int TopCol(int pile)
    {
        var homes = Enumerable.Range(0, v.Kinds.Length).Where(i => v.Kinds[i] == "found").ToList();
        // Foundations are right-aligned: with 10 columns and 8 foundations, the j-th one sits in
        // column 2 + j. Other top-row piles take the count of stock, waste and cell piles before
        // them, so the first goes to column 0.
        return v.Kinds[pile] == "found" ? Cols - homes.Count + homes.IndexOf(pile)
                                        : Enumerable.Range(0, pile).Count(i => v.Kinds[i] is "stock" or "waste" or "cell");
    }

    private void Slot(int pile, double x, double y, string? mark)
    {
        // The frame is not hit-testable. Clicks on it are found through the slots rectangle
        // recorded below.
        var r = new Rectangle { Width = cw, Height = ch, RadiusX = cw * 0.08, RadiusY = cw * 0.08, Stroke = Hex("#38FFFFFF"), StrokeThickness = 1.5,
                                Fill = Hex("#14000000"), IsHitTestVisible = false };
        Canvas.SetLeft(r, x); Canvas.SetTop(r, y); Layer.Children.Add(r);
        if (!string.IsNullOrEmpty(mark))
        {
            var t = new TextBlock { Text = mark, FontSize = cw * 0.34, FontWeight = FontWeights.Bold, Foreground = Hex("#40FFFFFF"), IsHitTestVisible = false };
            Put(Layer, t, x + cw / 2, y + ch / 2, 0.5, 0.5);
        }
        slots[pile] = new Rect(x, y, cw, ch);
    }

    private void Card(int pile, int index, Card? c, double x, double y)
    {
        var face = new Viewbox { Width = cw, Height = ch };
        face.Child = c is { } card ? CardArt.Front(card) : CardArt.Back();
        // Card visuals are not hit-testable either, so mouse events reach Layer and are resolved
        // through the cards list.
        face.Effect = CardArt.Shadow; face.IsHitTestVisible = false;
        Canvas.SetLeft(face, x); Canvas.SetTop(face, y); Layer.Children.Add(face);
        cards.Add((new Rect(x, y, cw, ch), pile, index, face));
    }

    // ---------- тащим ----------

    // Сначала ищем среди карт, начиная с нарисованной последней (она сверху),
    // и лишь потом среди мест: по пустым местам тоже надо уметь нажимать.
    private (int Pile, int Index)? Hit(Point p)
    {
        for (var k = cards.Count - 1; k >= 0; k--)
            if (cards[k].Item1.Contains(p)) return (cards[k].Item2, cards[k].Item3);
        // Slots are checked only after all cards, and an index of -1 means an empty place was hit.
        foreach (var (i, r) in slots) if (r.Contains(p)) return (i, -1);
        return null;
    }

    private void Down(Point p)
    {
        if (St is null || St.Finished || v is null || waiting) return;
        var hit = Hit(p); if (hit is not { } h) return;
        var (pile, index) = h;
        // A press on the stock sends a draw at once and never starts a drag.
        if (v.Kinds[pile] == "stock") { waiting = true; Send(new SolMove { Kind = "draw" }); return; }
        if (index < 0 || v.Piles[pile][index] is null) return;       // пустое место и закрытую карту не тащим
        // A press on a lower card of the waste fan still grabs the top card. Capturing the mouse
        // keeps Move and Up arriving outside the layer.
        if (v.Kinds[pile] != "tab") index = v.Piles[pile].Count - 1; // не из колонки берётся только верхняя карта
        (dragPile, dragIndex, downAt) = (pile, index, p); Layer.CaptureMouse();
    }

    private void Move(Point p)
    {
        if (dragPile < 0) return;
        var d = p - downAt;
        // Movement under 5 px does not start a drag, so the release still counts as a click.
        if (!dragging && d.Length < 5) return;
        if (!dragging) { dragging = true; Sound.Play(Sfx.CardPlace); }
        // Z-index 1000 + index lifts the dragged cards above the rest while keeping their order.
        foreach (var (_, pile, index, face) in cards.Where(c => c.Item2 == dragPile && c.Item3 >= dragIndex))
        {
            face.RenderTransform = new TranslateTransform(d.X, d.Y);
            Panel.SetZIndex(face, 1000 + index);
            face.Effect = CardArt.Glow;
        }
    }

    private void Up(Point p)
    {
        if (dragPile < 0) return;
        // dragging is cleared before ReleaseMouseCapture, so the LostMouseCapture handler does not
        // redraw here.
        var (from, index, dragged) = (dragPile, dragIndex, dragging);
        dragPile = -1; dragging = false; Layer.ReleaseMouseCapture();
        if (!dragged) { waiting = true; Send(new SolMove { From = from, Index = index }); return; }   // это был клик: куда положить, решает сервер
        // The grabbed card's rectangle from the last Draw, shifted by the drag offset, stands for
        // the dropped stack.
        var top = cards.First(c => c.Item2 == from && c.Item3 == index).Item1;
        top.Offset(p - downAt);
        // Цель — место, с которым карта пересекается больше всего; в колоду класть нельзя.
        int to = slots.Where(s => s.Key != from && s.Value.IntersectsWith(top) && v.Kinds[s.Key] != "stock")
                      .OrderByDescending(s => Overlap(s.Value, top)).Select(s => s.Key).DefaultIfEmpty(-1).First();
        // If no slot overlaps, nothing is sent and redrawing snaps the cards back.
        if (to < 0) { Draw(); return; }
        waiting = true; Send(new SolMove { From = from, Index = index, To = to });
    }

    /// <summary>
    /// Intersect changes only the local copy a. Rectangles that do not overlap leave it Empty,
    /// which gives 0.
    /// </summary>
    private static double Overlap(Rect a, Rect b) { a.Intersect(b); return a.IsEmpty ? 0 : a.Width * a.Height; }
}
