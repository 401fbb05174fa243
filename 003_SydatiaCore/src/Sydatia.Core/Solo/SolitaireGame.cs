/*
 * Provides the shared engine for patience games: a concrete game lays out Piles and the face-down
 * counts in Down, calls Dealt to snapshot that deal, and supplies the rules through CanPick,
 * CanDrop, Draw, After, Won and Home. Apply handles each SolMove in turn: surrender, undo from a
 * stack of snapshots, reset to the dealt snapshot, a draw from the stock, or moving the cards from
 * Index to the top of one pile onto another. Best chooses the target when the move names none. A
 * card move pushes a snapshot, then counts the move, turns up exposed cards, runs After and checks
 * for a win. SpiderGame applies these rules to Spider with two decks.
 */
using System.Linq;

namespace Sydatia.Core.Solo;

/// <summary>
/// Apply reads Kind as move, give, undo, reset or draw; From and Index select the cards from that
/// position to the top of a pile, and a negative To lets Apply choose the target.
/// </summary>
public sealed class SolMove
{
    public string Kind { get; set; } = "move";
    public int From { get; set; } = -1;
    public int Index { get; set; } = -1;
    public int To { get; set; } = -1;
}

/// <summary>
/// In Piles, every face-down card and every stock card is null, so the client sees only how many
/// there are.
/// </summary>
public sealed class SolView : SoloView
{
    public string[] Kinds { get; set; } = [];
    public List<Card?>[] Piles { get; set; } = [];
    public int Stock { get; set; }
    public bool CanUndo { get; set; }
    public int Deal { get; set; }
    /// <summary>Сколько стопок уже лежит в основании.</summary>
    public int Home { get; set; }
}

/// <summary>Пасьянсы. Куда какие карты класть – у каждой игры своё,
/// общее – ходы, пачка из колоды и отмена хода.</summary>
public abstract class SolitaireGame : SoloGame<SolMove>
{
    /// <summary>
    /// Kinds gives the role of each pile by index (tab, stock, found or cell), and Of looks piles
    /// up by these strings.
    /// </summary>
    public readonly string[] Kinds;
    public readonly int Deal;
    /// <summary>Стартовая раскладка: «начать раздачу» возвращает к ней.</summary>
    (List<Card>[] Piles, int[] Down) start;

    public List<Card>[] Piles { get; protected set; }
    /// <summary>
    /// Down[i] is the number of face-down cards at the bottom of pile i; only indexes from Down[i]
    /// upward can be picked or shown.
    /// </summary>
    public int[] Down { get; protected set; }

    /// <summary>
    /// Piles start empty with nothing face down; a subclass deals into them and then calls Dealt.
    /// </summary>
    protected SolitaireGame(string[] names, string[] kinds, int deal, string? daily = null) : base(names, daily)
    {
        Kinds = kinds;
        Deal = deal;
        Piles = kinds.Select(_ => new List<Card>()).ToArray();
        Down = new int[kinds.Length];
    }

    /// <summary>Старшинство карты в пасьянсе: туз – единица.</summary>
    public static int R(Card c) => c.Rank == Card.Ace ? 1 : c.Rank;

    /// <summary><c>decks</c> колод, перетасованных по номеру раздачи:
    /// один номер – одна и та же раздача.</summary>
    public static List<Card> Shuffled(int decks, int deal, int suits = 4)
    {
        var rng = new Random(deal);
        var d = new List<Card>();
        // Each pass of c adds 13 cards of ranks 2 to 14, so two decks give 104 cards; with 2 suits
        // the passes alternate between suits 0 and 3, and with any count other than 4 or 2 every
        // card gets suit 0.
        for (var c = 0; c < decks * 4; c++)
            for (var r = 2; r <= 14; r++) d.Add(new Card(r, suits == 4 ? c % 4 : suits == 2 ? (c % 2 == 0 ? 0 : 3) : 0));
        // A Fisher–Yates shuffle driven by a Random seeded with the deal number, so the same deal
        // number in the same runtime gives the same order.
        for (var i = d.Count - 1; i > 0; i--)
        {
            var j = rng.Next(i + 1);
            (d[i], d[j]) = (d[j], d[i]);
        }
        return d;
    }

    /// <summary>
    /// Must run after the subclass has laid out its cards, because reset restores exactly this
    /// snapshot; Snap copies each pile into a new list and clones Down, so later moves cannot alter
    /// a stored snapshot.
    /// </summary>
    protected void Dealt() => start = Snap();
    (List<Card>[], int[]) Snap() => (Piles.Select(p => p.ToList()).ToArray(), (int[])Down.Clone());
    /// <summary>
    /// Copies the snapshot again instead of taking over its lists, so the start snapshot survives
    /// repeated resets.
    /// </summary>
    void Restore((List<Card>[] Piles, int[] Down) s)
    {
        Piles = s.Piles.Select(p => p.ToList()).ToArray();
        Down = (int[])s.Down.Clone();
    }

    /// <summary>
    /// Holds the state from before each successful draw or card move, newest on top; undo pops one
    /// and reset clears them all.
    /// </summary>
    readonly Stack<(List<Card>[] Piles, int[] Down)> undo = new();

    public IEnumerable<int> Of(string kind) => Enumerable.Range(0, Kinds.Length).Where(i => Kinds[i] == kind);
    protected abstract bool CanPick(int pile, int index);
    protected abstract bool CanDrop(List<Card> cards, int to);
    /// <summary>Взять новую пачку из колоды.</summary>
    protected virtual string? Draw() => "Колоды нет";
    protected virtual bool CanDraw => false;
    public abstract bool Won { get; }
    public abstract int Home { get; }
    protected virtual void After() { }

    protected override string? Apply(int seat, SolMove m)
    {
        if (m.Kind == "give") { Log = "Сдался"; Finish(false, "Пасьянс не сошёлся"); return null; }
        if (m.Kind == "undo")
        {
            if (undo.Count == 0) return "Отменять нечего";
            Restore(undo.Pop());
            // An undo also counts as a move.
            Count();
            return null;
        }
        if (m.Kind == "reset")
        {
            // An empty undo stack means nothing has changed since the deal, so reset refuses.
            if (undo.Count == 0) return "Это и так начало раздачи";
            undo.Clear();
            Restore(start);
            Count();
            return null;
        }
        if (m.Kind == "draw")
        {
            // The snapshot is taken before Draw because Draw changes the piles, and it is pushed
            // only when Draw returns no error.
            var prev = Snap();
            var e = Draw();
            if (e is not null) return e;
            undo.Push(prev);
            Count();
            CheckWon();
            return null;
        }
        // Index must point at a face-up card in an existing pile; the cards taken run from Index
        // to the top.
        if (m.From < 0 || m.From >= Piles.Length || m.Index < Down[m.From] || m.Index >= Piles[m.From].Count)
            return "Отсюда не взять";
        if (!CanPick(m.From, m.Index)) return "Эти карты вместе не взять";
        // GetRange returns a separate list, so removing the cards from the source below leaves
        // this list intact for AddRange.
        var cards = Piles[m.From].GetRange(m.Index, Piles[m.From].Count - m.Index);
        var to = m.To;
        if (to < 0) to = Best(m.From, cards);  // ход без цели: ищем, куда карты лягут
        if (to < 0 || to >= Piles.Length || to == m.From || !CanDrop(cards, to))
            return m.To >= 0 ? "Сюда нельзя" : "Этим картам некуда пойти";
        undo.Push(Snap());
        Piles[m.From].RemoveRange(m.Index, cards.Count);
        Piles[to].AddRange(cards);
        Count();
        // Flip turns up the new top card of a tableau pile left with only face-down cards, before
        // After looks for completed runs.
        Flip();
        After();
        CheckWon();
        return null;
    }

    void CheckWon()
    {
        if (!Won) return;
        Log = "Пасьянс сошёлся!";
        Finish(true, "Пасьянс сошёлся");
    }

    /// <summary>Куда класть карты, если игрок не выбрал: основание, непустые стопки,
    /// ячейки, пустые стопки.</summary>
    int Best(int from, List<Card> cards)
    {
        // Targets are tried in this order: foundations, non-empty tableau piles, cells, then empty
        // tableau piles; the first pile other than the source that accepts the cards is used.
        foreach (var i in Of("found").Concat(Of("tab").Where(t => Piles[t].Count > 0)).Concat(Of("cell")).Concat(Of("tab").Where(t => Piles[t].Count == 0)))
            if (i != from && CanDrop(cards, i)) return i;
        return -1;
    }

    protected void Flip()
    {
        // A tableau pile whose face-down count has reached its size gets its top card turned up: a
        // pile of 3 cards with Down 3 ends with Down 2.
        for (var i = 0; i < Piles.Length; i++)
            if (Kinds[i] == "tab" && Down[i] > 0 && Down[i] >= Piles[i].Count) Down[i] = Piles[i].Count - 1;
    }

    public override SolMove Bot(int seat, Random rng)
    {
        // Больше 600 ходов – сдаётся.
        if (Moves > 600) return new SolMove { Kind = "give" };
        // Candidate moves come from every pile except the stock and the foundations; a move onto a
        // foundation is returned at once.
        var moves = new List<SolMove>();
        for (var p = 0; p < Piles.Length; p++)
        {
            if (Kinds[p] is "stock" or "found" || Piles[p].Count == 0) continue;
            // Scans from the top card down through the face-up cards and stops at the first index
            // from which the cards cannot be lifted together.
            for (var i = Piles[p].Count - 1; i >= Down[p]; i--)
            {
                if (!CanPick(p, i)) break;  // выше по стопке вместе уже не взять
                var cards = Piles[p].GetRange(i, Piles[p].Count - i);
                for (var to = 0; to < Piles.Length; to++)
                {
                    if (to == p || !CanDrop(cards, to)) continue;
                    if (Kinds[to] == "found") return new SolMove { From = p, Index = i, To = to };
                    // flips is true when the move takes the lowest face-up card and so uncovers a
                    // face-down card beneath it.
                    var flips = i > 0 && i == Down[p];
                    var empties = i == 0 && Kinds[p] != "tab";  // освобождает стопку, что не в раскладке
                    // A tableau-to-tableau move that neither uncovers a card nor empties a
                    // non-tableau pile is kept only one time in six.
                    if (Kinds[to] is "tab" or "cell" && (flips || empties || Kinds[p] != "tab" || rng.Next(6) == 0))
                        moves.Add(new SolMove { From = p, Index = i, To = to });
                }
            }
        }
        // Three times in four a random candidate is played; otherwise the bot draws when the game
        // allows it, and gives up only when it has neither a move nor a draw.
        if (moves.Count > 0 && rng.Next(4) > 0) return moves[rng.Next(moves.Count)];
        if (CanDraw) return new SolMove { Kind = "draw" };
        return moves.Count > 0 ? moves[rng.Next(moves.Count)] : new SolMove { Kind = "give" };
    }

    /// <summary>
    /// Cards below Down and all stock cards become null, and CanUndo turns false once the game is
    /// finished.
    /// </summary>
    public override object View(int me) => Fill(new SolView
    {
        Kinds = Kinds,
        Piles = Piles.Select((p, i) => p.Select((c, k) => k >= Down[i] && Kinds[i] != "stock" ? (Card?)c : null).ToList()).ToArray(),
        Stock = Of("stock").Sum(s => Piles[s].Count),
        CanUndo = undo.Count > 0 && !Finished,
        Deal = Deal, Home = Home,
    });
}

/// <summary>Паук: масть, собранная от короля до туза, уходит в основание.</summary>
public sealed class SpiderGame : SolitaireGame
{
    public static readonly string[] Options = ["1 масть", "2 масти", "4 масти"];
    /// <summary>
    /// Piles 0 to 9 are the tableau, pile 10 is the stock and piles 11 to 18 are the eight
    /// foundations.
    /// </summary>
    static readonly string[] Layout = Enumerable.Repeat("tab", 10).Append("stock").Concat(Enumerable.Repeat("found", 8)).ToArray();
    const int StockPile = 10;

    public SpiderGame(string[] names, int deal, int option)
        : base(names, Layout, deal, null)
    {
        // Two decks make 104 cards; option 0 uses one suit, option 1 two suits and any other
        // option four.
        var decks = SolitaireGame.Shuffled(2, deal, option switch { 0 => 1, 1 => 2, _ => 4 });
        var at = 0;
        for (var i = 0; i < StockPile; i++)
        {
            // The first four piles get 6 cards and the other six get 5, 54 in all, each with only
            // its top card face up; the remaining 50 cards go to the stock.
            var n = i < 4 ? 6 : 5;
            Piles[i].AddRange(decks.GetRange(at, n));
            Down[i] = n - 1;
            at += n;
        }
        Piles[StockPile].AddRange(decks.Skip(at));
        Dealt();
    }

    // Пачку сдают, только когда в колоде есть карты и пустых стопок нет.
    protected override bool CanDraw => Piles[StockPile].Count > 0 && Of("tab").All(t => Piles[t].Count > 0);

    protected override string? Draw()
    {
        var stock = Piles[StockPile];
        if (stock.Count == 0) return "Колода кончилась";
        if (Of("tab").Any(t => Piles[t].Count == 0)) return "Сначала заполни пустые стопки";
        // One card goes from the end of the stock onto each of the 10 tableau piles, so a full
        // stock lasts five draws.
        foreach (var t in Of("tab"))
        {
            Piles[t].Add(stock[^1]);
            stock.RemoveAt(stock.Count - 1);
        }
        // After runs here as well, because a dealt card can complete a run from king to ace.
        After();
        return null;
    }

    static bool Run(List<Card> p, int index)
    {
        // Every card from index upward must share the suit of the card above it and be exactly one
        // rank higher; a single card always counts as a run.
        for (var i = index; i + 1 < p.Count; i++)
            if (p[i].Suit != p[i + 1].Suit || SolitaireGame.R(p[i]) != SolitaireGame.R(p[i + 1]) + 1) return false;
        return true;
    }

    protected override bool CanPick(int pile, int index) => Kinds[pile] == "tab" && Run(Piles[pile], index);

    /// <summary>
    /// Cards can be dropped only on tableau piles, either an empty one or one whose top card is one
    /// rank above the moved base card, whatever its suit.
    /// </summary>
    protected override bool CanDrop(List<Card> cards, int to) =>
        Kinds[to] == "tab" && (Piles[to].Count == 0 || SolitaireGame.R(Piles[to][^1]) == SolitaireGame.R(cards[0]) + 1);

    protected override void After()
    {
        foreach (var t in Of("tab"))
        {
            var p = Piles[t];
            // A run qualifies only if all 13 of its cards are face up, its lowest card is a king
            // (rank 13) and Run holds from there.
            var i = p.Count - 13;
            if (i < Down[t] || SolitaireGame.R(p[i]) != 13 || !Run(p, i)) continue;
            // The run fills the first empty foundation.
            var f = Of("found").First(k => Piles[k].Count == 0);
            Piles[f].AddRange(p.GetRange(i, 13).AsEnumerable().Reverse());  // стопка – тузом вниз
            p.RemoveRange(i, 13);
            Log = "Масть собрана";
        }
        // Flip turns up a card left exposed when a run is removed.
        Flip();
    }

    /// <summary>
    /// The game is won once all eight foundations hold a suit; Home counts the foundations in use.
    /// </summary>
    public override bool Won => Home == 8;
    public override int Home => Of("found").Count(f => Piles[f].Count > 0);
}
