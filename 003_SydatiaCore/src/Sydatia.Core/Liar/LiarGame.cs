/*
 * Runs Liar's Dice for 2 to 6 players. Each round rerolls every remaining die, and players raise
 * bids on a face from 2 to 6, with ones counting as any face. A challenge reveals the table and
 * costs the loser one die. The game then waits in the Reveal phase until a Next move starts a
 * round led by that loser. Apply checks and applies moves, Bot picks moves from an estimate, and
 * View and Seat expose the state to each seat.
 */
namespace Sydatia.Core.Liar;

public sealed class LiarGame : Game<LiarMove>
{
    public const int Start = 5;

    public List<int>[] Dice { get; }
    public LPhase Phase { get; private set; }
    public int Turn { get; private set; }
    public int BidCount { get; private set; }
    public int BidFace { get; private set; }
    public int Bidder { get; private set; } = -1;
    private readonly Random rng;
    private int round;
    private int challenger = -1, actual, roundLoser = -1;
    private List<List<int>>? shown;                // кубики, какими их застало «Не верю!»

    public LiarGame(string[] names, Random rng) : base(names)
    {
        if (N < 2 || N > 6) throw new ArgumentOutOfRangeException(nameof(names));
        this.rng = rng;
        Dice = Enumerable.Range(0, N).Select(_ => new List<int>()).ToArray();
        // Only the length matters here: NewRound overwrites every zero with a roll before any move
        // is made.
        for (int i = 0; i < N; i++) Dice[i].AddRange(new int[Start]);
        NewRound(rng.Next(N));                     // первый раунд начинает случайный
        Log = "Кости лжеца! Единицы — за любую грань. Начинает " + Names[Turn];
    }

    public int Total => Dice.Sum(d => d.Count);
    private bool Alive(int p) => Dice[p].Count > 0;

    private int NextAlive(int p)
    {
        // Checks the seats after p in order, wrapping round; with N=4 and p=3 it tries 0, 1, 2,
        // then 3 itself.
        for (int k = 1; k <= N; k++) if (Alive((p + k) % N)) return (p + k) % N;
        return p;                                  // в одиночку остался
    }

    private void NewRound(int starter)
    {
        round++;
        // Rolls in place, so each list keeps its length and dice lost earlier stay lost.
        foreach (var d in Dice) for (int i = 0; i < d.Count; i++) d[i] = rng.Next(1, 7);
        Phase = LPhase.Bidding;
        BidCount = BidFace = 0;
        challenger = roundLoser = -1;
        Bidder = -1;
        shown = null;
        Turn = Alive(starter) ? starter : NextAlive(starter);
        Pause = 1800;
    }

    // новая ставка должна быть выше старой
    public static bool Higher(int count, int face, int prevCount, int prevFace)
        => count > prevCount || (count == prevCount && face > prevFace);

    /// <summary>
    /// Ones are added to every face's count; dice 1,4,4,6 give CountOf(4)=3 and CountOf(6)=2.
    /// </summary>
    public int CountOf(int face) => Dice.Sum(d => d.Count(x => x == face || x == 1));   // 1 — джокер

    protected override string? Apply(int p, LiarMove m)
    {
        switch (m.Kind)
        {
            case LKind.Next:
                if (Phase != LPhase.Reveal) return "Раунд ещё идёт";
                // roundLoser was set by the challenge that opened Reveal; if that player has no
                // dice left, NewRound passes the start on.
                NewRound(roundLoser);                       // начинает проигравший раунд
                Log = "Новый раунд. Начинает " + Names[Turn];
                return null;

            case LKind.Bid:
                if (Phase != LPhase.Bidding) return "Сейчас вскрываемся";
                if (p != Turn) return "Ставит " + Names[Turn];
                if (m.Face is < 2 or > 6) return "Ставят на грани 2–6, единицы — джокеры";
                if (m.Count < 1 || m.Count > Total) return $"Кубиков на столе всего {Total}";
                // Since BidCount starts at 0, any first bid passes; after 3×«4», both 3×«5» and
                // 4×«2» pass but 3×«3» fails.
                if (!Higher(m.Count, m.Face, BidCount, BidFace)) return "Ставка должна быть выше: больше кубиков или та же цифра, но грань старше";
                BidCount = m.Count; BidFace = m.Face; Bidder = p;
                Log = $"{Names[p]}: {m.Count} × «{m.Face}»";
                Turn = NextAlive(p);
                Pause = 1200;
                return null;

            case LKind.Liar:
                if (Phase != LPhase.Bidding) return "Сейчас вскрываемся";
                if (p != Turn) return "Ходит " + Names[Turn];
                if (Bidder < 0) return "Ставок ещё не было — сделай первую";
                // With a bid of 4×«5» and four fives or ones on the table, the bid holds and the
                // challenger loses the die.
                actual = CountOf(BidFace);
                challenger = p;
                bool bluff = actual >= BidCount;                              // ставка оказалась честной — вскрывший ошибся
                roundLoser = bluff ? p : Bidder;
                // Copies the dice before a die is removed, so View shows the hands the challenge
                // was judged on.
                shown = Dice.Select(d => d.ToList()).ToList();
                Dice[roundLoser].RemoveAt(0);
                Phase = LPhase.Reveal;
                Log = $"{Names[p]}: «Не верю!» На столе {actual} × «{BidFace}» — " +
                      (bluff ? $"ставка честная, {Names[p]} теряет кубик" : $"{Names[Bidder]} соврал и теряет кубик");
                Pause = 4500;
                var alive = Enumerable.Range(0, N).Where(Alive).ToList();
                if (alive.Count == 1) Win(Names[alive[0]] + " — последний с кубиками!", alive[0]);
                return null;
        }
        return "Непонятный ход";
    }

    // Бот: ставит грань, которой по его прикидке на столе больше всего.
    // Если ставка выше его оценки — вскрывает.
    public override LiarMove? Bot(int p, Random rng)
    {
        if (Phase == LPhase.Reveal) return new LiarMove { Kind = LKind.Next };
        if (p != Turn) return null;
        int others = Total - Dice[p].Count;
        // A face's estimate is own matches plus a third of the other dice, since a face or a one
        // turns up on 2 of 6 sides; own 4,1,6 with 9 other dice gives Have(4)=5.
        double Have(int f) => Dice[p].Count(x => x == f || x == 1) + others / 3.0;
        // Picks the face with the highest estimate, with ties going to the higher face.
        int top = Enumerable.Range(2, 5).OrderByDescending(Have).ThenByDescending(f => f).First();

        // Challenges when the bid exceeds the estimate by more than a random margin between 1 and
        // 2.
        if (Bidder >= 0 && BidCount > Have(BidFace) + 1.0 + rng.NextDouble())
            return new LiarMove { Kind = LKind.Liar };

        int face = top;
        // An opening bid is the floor of the estimate, sometimes one less, and at least 1. A later
        // bid keeps the count on a higher face, or else adds one, so it passes Higher. After
        // 3×«4», top face 5 bids 3×«5» and top face 4 bids 4×«4».
        int count = Bidder < 0 ? Math.Max(1, (int)Math.Floor(Have(face)) - rng.Next(2))
            : (face > BidFace ? BidCount : BidCount + 1);
        if (count > Total || count > Have(face) + 0.8 + rng.NextDouble())
        {
            if (Bidder >= 0) return new LiarMove { Kind = LKind.Liar };
            count = 1;                          // даже первый ход — и тот маловато: берём то, что точно есть
        }
        return new LiarMove { Kind = LKind.Bid, Count = count, Face = face };
    }

    public override object View(int me) => new LiarView
    {
        Phase = Phase, Round = round, Turn = Turn,
        MyDice = Dice[me].ToList(),
        Counts = Dice.Select(d => d.Count).ToArray(),
        Total = Total, BidCount = BidCount, BidFace = BidFace, Bidder = Bidder,
        All = (Phase == LPhase.Reveal || Finished) ? shown ?? Dice.Select(d => d.ToList()).ToList() : null,
        Actual = actual, Challenger = challenger, RoundLoser = roundLoser,
    };

    public override SeatInfo Seat(int i)
    {
        bool turn = !Finished && Phase == LPhase.Bidding && Turn == i;
        string? badge = null, col = null;
        // The first case that applies sets the badge: out, to move, current bidder, then round
        // loser.
        if (!Alive(i)) { badge = "выбыл"; col = "#55606A"; }
        else if (turn) { badge = "ходит"; col = "#E9A93A"; }
        else if (Bidder == i && Phase == LPhase.Bidding) { badge = $"{BidCount} × «{BidFace}»"; col = "#3E7FC1"; }
        else if (Phase == LPhase.Reveal && roundLoser == i) { badge = "−1 кубик"; col = "#D9534F"; }
        return new SeatInfo { Sub = Words.Plural(Dice[i].Count, "кубик", "кубика", "кубиков"), Badge = badge, BadgeColor = col, Active = turn, Out = !Alive(i) };
    }
}
