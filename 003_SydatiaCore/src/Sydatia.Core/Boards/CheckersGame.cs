/*
 * Plays checkers on an 8×8 board, where Cells holds signed ints: positive for White (side 0),
 * negative for Black, magnitude 1 for a man and 2 for a king. Legal builds the move list from
 * Captures and Steps and offers plain steps only when no capture exists. Apply checks a move
 * against that list and moves the piece. During a multi-capture it keeps the turn through Chain,
 * while jumped pieces wait in Captured until the series ends. In giveaway mode, Bot rates moves
 * with Score, which replays each one on a copy.
 */
namespace Sydatia.Core.Boards;

/// Шашки 8×8 с обязательным боем и дамками; поддавки — те же правила,
/// но выигрывает тот, кто отдал все шашки или кому некуда ходить.
public sealed class CheckersGame : Game<BoardMove>
{
    /// <summary>
    /// The four diagonal steps as (row, column) deltas; both men and kings scan all four, and Steps
    /// keeps only the forward ones for men.
    /// </summary>
    private static readonly (int Dr, int Dc)[] Dirs = [(-1, -1), (-1, 1), (1, -1), (1, 1)];
    /// <summary>
    /// quiet counts consecutive king moves without a capture; a man move or any capture resets it,
    /// and 30 (15 per side) ends the game in a draw.
    /// </summary>
    private int quiet;
    private int moves;
    private int lastFrom = -1, lastTo = -1;

    public CheckersGame(string[] names, bool giveaway = false) : base(names)
    {
        Giveaway = giveaway;
        if (N != 2) throw new ArgumentOutOfRangeException(nameof(names));
        // Pieces stand only on squares with an odd row + column; rows 3 and 4 start empty.
        for (var r = 0; r < 8; r++)
            for (var c = 0; c < 8; c++)
                // Чёрные сверху — r < 3.
                if ((r + c) % 2 == 1) Cells[r * 8 + c] = r < 3 ? -1 : r > 4 ? 1 : 0;
        Log = $"Белыми — {Names[0]}, ходят первыми{(giveaway ? ". Поддавки: отдай все шашки!" : "")}";
        Pause = 700;
    }

    /// <summary>
    /// Builds a position directly, without the two-player check or the opening log; Score uses it
    /// to try moves on a copy.
    /// </summary>
    public CheckersGame(int[] cells, int turn, bool giveaway = false) : base(["W", "B"])
    {
        Giveaway = giveaway;
        Array.Copy(cells, Cells, 64);
        Turn = turn;
    }

    public int Turn { get; private set; }
    public bool Giveaway { get; }

    public int[] Cells { get; } = new int[64];

    /// Из какой клетки идёт серия взятий
    public int Chain { get; private set; } = -1;
    public HashSet<int> Captured { get; } = [];

    private static int Side(int piece) => piece > 0 ? 0 : 1;
    private static bool In(int r, int c) => r is >= 0 and < 8 && c is >= 0 and < 8;
    /// <summary>
    /// Direction of travel: White men move toward lower rows, Black men toward higher rows.
    /// </summary>
    private int Sign => Turn == 0 ? 1 : -1;

    /// <summary>
    /// Pieces already jumped in the current series stay on the board but are neither targets nor
    /// empty squares, so they block further jumps along that line.
    /// </summary>
    private bool Enemy(int sq) => Cells[sq] != 0 && Side(Cells[sq]) != Turn && !Captured.Contains(sq);

    /// Взятия фигурой: куда встать и кого бьёт. Дамка, если может бить дальше,
    /// встаёт только туда, откуда бой продолжается.
    private List<(int To, int Victim)> Captures(int from, int piece)
    {
        var result = new List<(int, int)>();
        var r0 = from / 8;
        var c0 = from % 8;
        foreach (var (dr, dc) in Dirs)
        {
            // A man captures in all four directions, backwards too, by jumping an adjacent enemy
            // onto the empty square right behind it.
            if (Math.Abs(piece) == 1)
            {
                var vr = r0 + dr;
                var vc = c0 + dc;
                var lr = r0 + 2 * dr;
                var lc = c0 + 2 * dc;
                if (In(lr, lc) && Enemy(vr * 8 + vc) && Cells[lr * 8 + lc] == 0)
                    result.Add((lr * 8 + lc, vr * 8 + vc));
                continue;
            }
            int rr = r0 + dr, rc = c0 + dc;
            // A king slides over empty squares to the first piece on the diagonal, and can take it
            // only if it is a live enemy.
            while (In(rr, rc) && Cells[rr * 8 + rc] == 0) { rr += dr; rc += dc; }
            if (!In(rr, rc) || !Enemy(rr * 8 + rc)) continue;
            var victim = rr * 8 + rc;
            var empties = new List<int>();
            for (rr += dr, rc += dc; In(rr, rc) && Cells[rr * 8 + rc] == 0; rr += dr, rc += dc)
                empties.Add(rr * 8 + rc);
            // If the king could land on three squares past the victim but only one of them allows
            // another capture, only that square is offered.
            var continuing = empties.Where(land => ContinuesFrom(from, land, victim, piece)).ToList();
            foreach (var land in continuing.Count > 0 ? continuing : empties)
                result.Add((land, victim));
        }
        return result;
    }

    private bool ContinuesFrom(int from, int land, int victim, int piece)
    {
        // Temporarily plays the capture on the shared Cells and Captured, asks Captures from the
        // landing square, then undoes each change in reverse order; the victim is only marked, not
        // removed.
        var saved = Cells[from];
        Cells[from] = 0;
        Cells[land] = piece;
        Captured.Add(victim);
        var more = Captures(land, piece).Count > 0;
        Captured.Remove(victim);
        Cells[land] = 0;
        Cells[from] = saved;
        return more;
    }

    private List<int> Steps(int from, int piece)
    {
        var result = new List<int>();
        var r0 = from / 8;
        var c0 = from % 8;
        foreach (var (dr, dc) in Dirs)
        {
            if (Math.Abs(piece) == 1)
            {
                // Men step only forward, so dr must equal -Sign: -1 for White, +1 for Black.
                if (dr != -Sign) continue;
                var r = r0 + dr;
                var c = c0 + dc;
                if (In(r, c) && Cells[r * 8 + c] == 0) result.Add(r * 8 + c);
                continue;
            }
            int rr = r0 + dr, rc = c0 + dc;
            while (In(rr, rc) && Cells[rr * 8 + rc] == 0) { result.Add(rr * 8 + rc); rr += dr; rc += dc; }
        }
        return result;
    }

    public List<BoardMove> Legal()
    {
        var list = new List<BoardMove>();
        if (Finished) return list;
        // In the middle of a series, only the piece that just captured may move, and only by
        // capturing again.
        if (Chain >= 0)
        {
            foreach (var (to, _) in Captures(Chain, Cells[Chain])) list.Add(new BoardMove { From = Chain, To = to });
            return list;
        }
        for (var sq = 0; sq < 64; sq++)
            if (Cells[sq] != 0 && Side(Cells[sq]) == Turn)
                foreach (var (to, _) in Captures(sq, Cells[sq])) list.Add(new BoardMove { From = sq, To = to });
        // Captures are compulsory: plain steps are listed only when no piece can capture.
        if (list.Count > 0) return list;
        for (var sq = 0; sq < 64; sq++)
            if (Cells[sq] != 0 && Side(Cells[sq]) == Turn)
                foreach (var to in Steps(sq, Cells[sq])) list.Add(new BoardMove { From = sq, To = to });
        return list;
    }

    protected override string? Apply(int p, BoardMove m)
    {
        if (p != Turn) return "Ходит " + Names[Turn];
        var legal = Legal();
        if (!legal.Any(x => x.From == m.From && x.To == m.To))
        {
            // When legal[0] is a capture, every listed move is a capture, so that case reports a
            // missed compulsory capture.
            if (m.From is < 0 or > 63 || Cells[m.From] == 0 || Side(Cells[m.From]) != p) return "Это не твоя шашка";
            if (Chain >= 0) return "Бей дальше той же шашкой";
            return legal.Count > 0 && Captures(legal[0].From, Cells[legal[0].From]).Count > 0
                ? "Бить обязательно!"
                : "Так ходить нельзя";
        }

        var piece = Cells[m.From];
        var takes = Captures(m.From, piece);
        // For a plain step takes has no match, so step stays default and capture is false.
        var step = takes.FirstOrDefault(x => x.To == m.To);
        var capture = takes.Any(x => x.To == m.To);
        Cells[m.From] = 0;
        var row = m.To / 8;
        var man = Math.Abs(piece) == 1;
        // Promotion doubles the value and keeps its sign: 1 on row 0 becomes 2, and -1 on row 7
        // becomes -2. It also happens mid-series, so the series continues as a king.
        if (man && row == (p == 0 ? 0 : 7)) piece *= 2;
        Cells[m.To] = piece;
        lastFrom = m.From;
        lastTo = m.To;
        moves++;
        Pause = 650;

        if (capture)
        {
            Captured.Add(step.Victim);
            quiet = 0;
            // While more captures are available, the turn is kept and Chain pins the piece;
            // nothing is removed yet.
            if (Captures(m.To, piece).Count > 0) { Chain = m.To; Log = $"{Names[p]} бьёт и бьёт дальше"; return null; }
            // The series is over, so all jumped pieces leave the board at once.
            foreach (var sq in Captured) Cells[sq] = 0;
            Log = $"{Names[p]} бьёт {Words.Plural(Captured.Count, "шашку", "шашки", "шашек")}";
            Captured.Clear();
        }
        else
        {
            quiet = man ? 0 : quiet + 1;
            Log = $"{Names[p]}: {Sq(m.From)}–{Sq(m.To)}";
        }

        Chain = -1;
        Turn = 1 - Turn;
        // Turn already points at the next side, so an empty move list judges that side: it loses
        // normally and wins in giveaway.
        if (Legal().Count == 0)
        {
            var wiped = !Cells.Any(c => c != 0 && Side(c) == Turn);
            var reason = Giveaway
                ? (wiped ? "отдал все шашки" : "ходить больше некуда")
                : (wiped ? "все шашки соперника сбиты" : "сопернику некуда ходить");
            if (Giveaway) Win($"{Names[Turn]} победил: {reason}", Turn);
            else Win($"{Names[1 - Turn]} победил: {reason}", 1 - Turn);
        }
        else if (quiet >= 30)
            Draw("Ничья: 15 ходов дамками без взятий");
        return null;
    }

    /// <summary>
    /// Column letter plus rank counted from the bottom: square 0 is a8 and square 63 is h1.
    /// </summary>
    public static string Sq(int sq) => $"{(char)('a' + sq % 8)}{8 - sq / 8}";

    public override BoardMove? Bot(int p, Random rng)
    {
        if (p != Turn) return null;
        var legal = Legal();
        if (Giveaway)
        {
            var scored = legal.Select(m => (Move: m, Score: Score(p, m))).ToList();
            var best = scored.Max(x => x.Score);
            return Pick(scored.Where(x => x.Score == best).Select(x => x.Move).ToList(), rng);
        }
        // Outside giveaway, the bot prefers moves that crown a man and otherwise takes any legal
        // move.
        var forcing = legal.Where(m => Math.Abs(Cells[m.From]) == 1 && m.To / 8 == (Turn == 0 ? 0 : 7)).ToList();
        return Pick(forcing.Count > 0 ? forcing : legal, rng);
    }

    private int Score(int p, BoardMove m)
    {
        // The copy always uses giveaway rules and receives this game's Chain and Captured, so a
        // series in progress is replayed correctly.
        var copy = new CheckersGame((int[])Cells.Clone(), Turn, true);
        if (Chain >= 0) copy.Chain = Chain;
        foreach (var sq in Captured) copy.Captured.Add(sq);
        copy.Do(p, m);
        if (copy.Finished) return copy.OutcomeOf(p) == Outcome.Win ? 1000 : -1000;
        // The score counts 10 for each capture the opponent is then forced into, or 5 when the
        // move keeps this player in a series; crowning a man subtracts 8, so two forced replies
        // plus a crowning give 20 - 8 = 12.
        var jump = copy.Turn != p ? copy.Legal().Count(x => copy.Captures(x.From, copy.Cells[x.From]).Count > 0) * 10 : 5;
        var gift = Math.Abs(copy.Cells[m.To]) == 2 && Math.Abs(Cells[m.From]) == 1 ? 8 : 0;
        return jump - gift;
    }

    /// <summary>
    /// Only the viewer whose turn it is receives the legal list; Captured lists jumped pieces that
    /// are still on the board during a series.
    /// </summary>
    public override object View(int me) => new BoardView
    {
        Cells = (int[])Cells.Clone(),
        Turn = Turn,
        Me = me,
        Legal = me == Turn ? Legal() : [],
        LastFrom = lastFrom,
        LastTo = lastTo,
        Moves = moves,
        Captured = [.. Captured],
        Chain = Chain,
    };

    public override SeatInfo Seat(int i)
    {
        // The count includes pieces jumped in a series that is not yet finished.
        var n = Cells.Count(c => c != 0 && Side(c) == i);
        var on = !Finished && Turn == i;
        return new SeatInfo { Sub = $"{(i == 0 ? "белые" : "чёрные")} · {n} шаш.", Badge = on ? "ходит" : null, BadgeColor = "#E9A93A", Active = on };
    }
}
