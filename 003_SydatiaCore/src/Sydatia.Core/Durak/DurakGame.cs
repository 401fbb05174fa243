namespace Sydatia.Core.Durak;

public sealed class DurakMove
{
    public MoveKind Kind { get; set; }
    public Card Card { get; set; }
    public int Pair { get; set; } = -1;   // какую пару на столе бить
}

public sealed class TablePair
{
    public Card Attack { get; set; }
    public Card? Defense { get; set; }
}

public sealed class DurakSeat
{
    public int Cards { get; set; }
    public bool Attacker { get; set; }
    public bool Defender { get; set; }
    public bool Passed { get; set; }
    public bool Out { get; set; }
}

public sealed class DurakView
{
    public List<Card> Hand { get; set; } = [];
    public List<TablePair> Table { get; set; } = [];
    public List<DurakSeat> Seats { get; set; } = [];
    public int Deck { get; set; }
    public Card? Trump { get; set; }
    public int Discard { get; set; }
    public bool Taking { get; set; }
    public int Limit { get; set; }   // сколько пар может быть на столе
    public int Bout { get; set; }
    public string? Loser { get; set; }
    public int[]? SeriesWins { get; set; }
}

/// <summary>
/// Durak for 2–6 seats on a 36-card deck.
/// </summary>
public sealed class DurakGame : Game<DurakMove>
{
    public const int HandSize = 6;

    public List<Card> Deck { get; } = [];
    public Card TrumpCard { get; }
    public int TrumpSuit => TrumpCard.Suit;
    public List<Card>[] Hands { get; }
    public List<TablePair> Table { get; } = [];
    public HashSet<int> Passed { get; } = [];
    public int Attacker { get; private set; }
    public int Defender { get; private set; }
    public bool Taking { get; private set; }
    public int Limit { get; private set; }
    public int Discard { get; private set; }
    public int? Loser { get; private set; }
    public int Bout { get; private set; }

    public DurakGame(string[] names, Random rng, int? prevLoser = null) : base(names)
    {
        if (N < 2 || N > 6) throw new ArgumentOutOfRangeException(nameof(names));
        // Ranks 6 to ace give 36 cards, enough for six hands of six.
        Deck.AddRange(Card.Deck(HandSize, rng));
        TrumpCard = Deck[0];                       // козырная — в конце колоды, вскрыта

        Hands = new List<Card>[N];
        // Draw takes from the end of Deck, so the face-up trump at Deck[0] is drawn last.
        for (int i = 0; i < N; i++) { Hands[i] = []; Draw(i); }

        // After a previous game its loser defends and the seat before it attacks.
        if (prevLoser is int l && l >= 0 && l < N) { Defender = l; Attacker = (l - 1 + N) % N; }
        else
        {
            Attacker = 0;                          // самый младший козырь ходит первым
            // If no seat holds a trump, seat 0 attacks.
            int best = int.MaxValue;
            for (int i = 0; i < N; i++)
                foreach (var c in Hands[i])
                    if (c.Suit == TrumpSuit && c.Rank < best) { best = c.Rank; Attacker = i; }
            Defender = (Attacker + 1) % N;
        }
        StartBout();
        Log = "Козырь " + TrumpCard.SuitText + ". Ходит " + Names[Attacker];
        Pause = 1500 + N * HandSize * 110;                // колоду раздают на игре
    }

    /// <summary>
    /// Builds an arbitrary position with names P0, P1…; Log and Pause keep their defaults, and the
    /// defender is the next seat holding cards.
    /// </summary>
    public DurakGame(List<Card>[] hands, List<Card> deck, Card trump, int attacker) : base(Enumerable.Range(0, hands.Length).Select(i => "P" + i).ToArray())
    {
        Hands = hands;
        Deck.AddRange(deck);
        TrumpCard = trump;
        Attacker = attacker;
        Defender = NextAlive(attacker);
        StartBout();
    }

    /// <summary>
    /// A higher card of the same suit, or any trump over a plain card; trump over lower trump falls
    /// under the first clause.
    /// </summary>
    public static bool Beats(Card attack, Card defense, int trump)
        => defense.Suit == attack.Suit && defense.Rank > attack.Rank ||
           defense.Suit == trump && attack.Suit != trump;

    public bool AllBeaten => Table.All(t => t.Defense != null);
    public bool RankOnTable(int rank) => Table.Any(t => t.Attack.Rank == rank || t.Defense?.Rank == rank);

    protected override string? Apply(int p, DurakMove m)
    {
        int bout = Bout;
        string? err = m.Kind switch
        {
            MoveKind.Attack => Attack(p, m.Card),
            MoveKind.Defend => Defend(p, m.Pair, m.Card),
            MoveKind.Take   => Take(p),
            _               => Pass(p),
        };
        if (err == null && Bout != bout) Pause = 2300;      // бои разбирают
        else if (err == null) Pause = 1100;
        return err;
    }

    public string? Attack(int p, Card c)
    {
        if (Finished) return "Партия окончена";
        if (p == Defender) return "Ты отбиваешься";
        if (!Hands[p].Contains(c)) return "Нет такой карты";
        // Throw-ins must match a rank already on the table, attacking or defending.
        if (Table.Count == 0) { if (p != Attacker) return "Первым ходит " + Names[Attacker]; }
        else if (!RankOnTable(c.Rank)) return "Подкидывать можно только достоинства, что есть на столе";
        // Limit is the most pairs one bout may hold.
        if (Table.Count >= Limit) return "Больше подкидывать нельзя";
        Hands[p].Remove(c);
        Table.Add(new TablePair { Attack = c });
        // Any new card resets passes, so every attacker must pass again before the bout can end.
        Passed.Clear();
        Log = $"{Names[p]}: {c}";
        CheckBoutEnd();
        return null;
    }

    public string? Defend(int p, int pair, Card c)
    {
        if (Finished) return "Партия окончена";
        if (p != Defender) return "Отбивается не ты";
        if (Taking) return "Ты уже берёшь";
        // Also rejects an index outside the table.
        if (pair < 0 || pair >= Table.Count || Table[pair].Defense != null) return "Эта карта уже побита";
        if (!Hands[p].Contains(c)) return "Нет такой карты";
        if (!Beats(Table[pair].Attack, c, TrumpSuit)) return "Этой картой не побить";
        Hands[p].Remove(c);
        Table[pair].Defense = c;
        Passed.Clear();
        Log = $"{Names[p]} бьёт {Table[pair].Attack} → {c}";
        CheckBoutEnd();
        return null;
    }

    public string? Take(int p)
    {
        if (Finished) return "Партия окончена";
        if (p != Defender) return "Брать может только отбивающийся";
        if (Taking) return "Ты уже берёшь";
        if (AllBeaten) return "Всё побито, брать нечего";
        Taking = true;
        Passed.Clear();
        Log = Names[p] + " берёт";
        CheckBoutEnd();
        return null;
    }

    public string? Pass(int p)
    {
        if (Finished) return "Партия окончена";
        if (p == Defender) return "Ты отбиваешься";
        if (Table.Count == 0) return "Сначала надо сходить";
        // Attackers may pass only when nothing is left unbeaten or the defender is taking.
        if (!AllBeaten && !Taking) return "Подожди, пока отобьются";
        Passed.Add(p);
        CheckBoutEnd();
        return null;
    }

    // Бой окончен: все отбились и пасовали, или отбивающийся забирает
    void CheckBoutEnd()
    {
        // A bout ends only when every attack is beaten or the defender takes, and then either the
        // limit is reached or every non-defender with cards has passed; empty-handed seats never
        // hold it open.
        if (Table.Count == 0 || (!AllBeaten && !Taking)) return;
        bool mayStillAdd = Table.Count < Limit;
        bool othersDone = Enumerable.Range(0, N)
            .Where(i => i != Defender && Hands[i].Count > 0).All(Passed.Contains);
        if (mayStillAdd && !othersDone) return;
        EndBout();
    }

    void EndBout()
    {
        int att = Attacker, def = Defender;
        bool took = Taking;
        string log = Log;

        if (took)
        {
            foreach (var t in Table)
            {
                Hands[def].Add(t.Attack);
                if (t.Defense is Card d) Hands[def].Add(d);
            }
            // Attack cards plus defences: 3 pairs with one unbeaten gives 5.
            Log = $"{Names[def]} забирает " + Words.CardsAcc(Table.Count * 2 - Table.Count(t => t.Defense is null));
        }
        else
        {
            // Every pair was beaten, so each adds two cards.
            Discard += Table.Count * 2;
            Log = "Бито";
        }

        Bout++;
        // сначала добирает атакующий, по кругу, последним — отбивающийся
        Draw(att);
        for (int k = 1; k < N; k++)
        {
            int i = (att + k) % N;
            if (i != def) Draw(i);
        }
        Draw(def);

        var alive = Enumerable.Range(0, N).Where(i => Hands[i].Count > 0).ToList();
        // Hands were just refilled, so at most one hand with cards means the deck is empty. The
        // last holder loses; if nobody holds cards it is a draw.
        if (alive.Count <= 1)
        {
            Loser = alive.Count == 1 ? alive[0] : null;
            string text = Loser is int l ? Names[l] + " — дурак!" : "Ничья!";
            if (!took) finalTable = Table.ToList();    // отбой — после уборки стол пуст, а смотреть надо
            Table.Clear();
            Log = took ? text : log + " · " + text;
            if (Loser is int lo) Win(text, Enumerable.Range(0, N).Where(i => i != lo).ToArray());
            else Draw(text);
            return;
        }

        // A defender who took is skipped and the next seat with cards attacks; after a beaten bout
        // the defender attacks unless out of cards.
        int next = took ? NextAlive(def) : (Hands[def].Count > 0 ? def : NextAlive(def));
        Attacker = next;
        Defender = NextAlive(next);
        StartBout();
    }

    void StartBout()
    {
        Table.Clear();
        Taking = false;
        Passed.Clear();
        // A bout never holds more pairs than the defender has at its start, nor more than 6.
        Limit = Math.Min(HandSize, Hands[Defender].Count);
    }

    void Draw(int p)
    {
        while (Hands[p].Count < HandSize && Deck.Count > 0)
        {
            Hands[p].Add(Deck[^1]);
            Deck.RemoveAt(Deck.Count - 1);
        }
    }

    int NextAlive(int i)
    {
        for (int k = 1; k <= N; k++) { int j = (i + k) % N; if (Hands[j].Count > 0) return j; }
        // Returns i itself when no other seat holds cards.
        return i;
    }

    public override DurakMove? Bot(int p, Random rng) => DurakBot.Decide(this, p);

    /// <summary>
    /// Set only when the game ends; View then shows it instead of the cleared Table.
    /// </summary>
    List<TablePair>? finalTable;

    public override object View(int me) => new DurakView
    {
        Hand = Hands[me].ToList(),
        Table = finalTable ?? Table,
        Seats = Enumerable.Range(0, N).Select(i => new DurakSeat
        {
            Cards = Hands[i].Count,
            Attacker = !Finished && Attacker == i,
            Defender = !Finished && Defender == i,
            Passed = Passed.Contains(i),
            Out = Deck.Count == 0 && Hands[i].Count == 0,
        }).ToList(),
        Deck = Deck.Count, Trump = TrumpCard, Discard = Discard, Taking = Taking,
        Limit = Limit, Bout = Bout, Loser = Loser is int l ? Names[l] : null,
    };

    public override SeatInfo Seat(int i)
    {
        bool att = !Finished && Attacker == i, def = !Finished && Defender == i;
        bool isOut = Deck.Count == 0 && Hands[i].Count == 0;
        string? badge = null, col = null;
        if (isOut) { badge = "вышел"; col = "#55606A"; }
        else if (att) { badge = "ходит"; col = "#E9A93A"; }
        else if (def) { badge = Taking ? "берёт" : "отбивается"; col = "#D9534F"; }
        else if (Passed.Contains(i)) { badge = "бито ✓"; col = "#3E9C6B"; }
        return new SeatInfo { Sub = Words.Cards(Hands[i].Count), Badge = badge, BadgeColor = col, Active = att || def, Out = isOut };
    }
}
