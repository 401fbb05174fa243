/*
 * Plays two-player chess on a 64-cell array where index 0 is a8 and 63 is h1, with white pieces
 * stored as positive codes and black as negative. Pseudo generates moves without regard to the
 * mover's own king. Legal filters them by applying each with Make, testing the mover's king with
 * Attacked, and restoring the board with Unmake from a full snapshot. Apply validates a player's
 * move against Legal, runs the clock, commits the move and writes the log. It then checks for
 * mate, stalemate, the fifty-move rule, repetition and insufficient material. Tick flags the side
 * to move between moves, and View and Seat expose the state to each seat.
 */
namespace Sydatia.Core.Boards;

/// <summary>Chess with castling, en passant, promotion, check, the fifty-move
/// rule, the three-fold repetition rule and an optional clock.</summary>
public sealed class ChessGame : Game<BoardMove>
{
    /// <summary>Clock in minutes (0 — untimed) and the Fischer increment
    /// in seconds applied from move 2 on.</summary>
    public ChessGame(string[] names, int minutes = 0, int increment = 0) : base(names)
    {
        // Minutes become milliseconds per side, e.g. 5 gives 300000; with 0 minutes left stays
        // null and every clock branch is skipped.
        if (minutes > 0) left = [minutes * 60000L, minutes * 60000L];
        inc = increment * 1000L;
        if (N != 2) throw new ArgumentOutOfRangeException(nameof(names));
        // Back-rank order from file a to h: black's copy goes on row 0 as negatives, black pawns
        // on row 1, white pawns on row 6, white pieces on row 7.
        int[] home = [R, Nn, B, Q, K, B, Nn, R];
        for (int c = 0; c < 8; c++)
        {
            Cells[c] = -home[c];
            Cells[8 + c] = -P;
            Cells[48 + c] = P;
            Cells[56 + c] = home[c];
        }
        // The start position counts as its first occurrence for the three-fold rule.
        seen[Key()] = 1;
        Log = "Белыми — " + names[0] + ", ходят первыми";
        Pause = 700;
    }

    /// <summary>
    /// Codes are magnitudes only; the sign gives the colour, so a black rook is -4.
    /// </summary>
    public const int P = 1, Nn = 2, B = 3, R = 4, Q = 5, K = 6;

    public int[] Cells { get; } = new int[64];
    public int Turn { get; private set; }

    private readonly bool[] castle = [true, true, true, true];   // W-K, W-Q, B-K, B-Q
    /// <summary>
    /// ep is the square a pawn may move into en passant, or -1; halfmove counts plies since the
    /// last pawn move or capture; moves counts committed plies and gates the clock.
    /// </summary>
    private int ep = -1, halfmove = 0, moves = 0, lastFrom = -1, lastTo = -1;
    /// <summary>
    /// Occurrences of each position key, used by the repetition draw.
    /// </summary>
    private readonly Dictionary<string, int> seen = new();
    private readonly long[]? left;
    private readonly long inc;
    private DateTime turnStart;
    /// <summary>
    /// Replaceable time source, so the clock can be driven without real waiting.
    /// </summary>
    public Func<DateTime> Now = () => DateTime.UtcNow;

    /// <summary>A bare position, e.g. for tests; castling is off.</summary>
    public ChessGame(int[] cells, int turn) : base(["W", "B"])
    {
        // A bare position starts untimed, and its start position is not counted in seen.
        Array.Copy(cells, Cells, 64);
        Turn = turn;
        Array.Fill(castle, false);
    }

    private static int Side(int piece) => piece > 0 ? 0 : 1;
    private static bool In(int r, int c) => r is >= 0 and < 8 && c is >= 0 and < 8;

    /// <summary>
    /// Turn, castling bits and ep are part of the key, so the same placement with different rights
    /// counts as a different position.
    /// </summary>
    private string Key() => string.Join(",", Cells) + Turn + string.Concat(castle.Select(x => x ? 1 : 0)) + ep;

    /// <summary>
    /// Looks outward from sq for pieces of side that could reach it: pawns, knights and kings by
    /// single offsets, sliders along rays up to the first occupied cell.
    /// </summary>
    private bool Attacked(int sq, int side)
    {
        int r0 = sq / 8, c0 = sq % 8, s = side == 0 ? 1 : -1;
        // A pawn of `side` attacks forward in its own direction.
        int pr = r0 + (side == 0 ? 1 : -1);
        foreach (int dc in new[] { -1, 1 })
            if (In(pr, c0 + dc) && Cells[pr * 8 + c0 + dc] == P * s) return true;
        foreach (var (dr, dc) in Knight)
            if (In(r0 + dr, c0 + dc) && Cells[(r0 + dr) * 8 + c0 + dc] == Nn * s) return true;
        for (int dr = -1; dr <= 1; dr++)
            for (int dc = -1; dc <= 1; dc++)
                if ((dr != 0 || dc != 0) && In(r0 + dr, c0 + dc) && Cells[(r0 + dr) * 8 + c0 + dc] == K * s)
                    return true;

        // Only the first piece on each ray matters; it hits if it is either of the two given
        // kinds, e.g. bishop or queen on diagonals.
        bool Hits((int r, int c)[] dirs, int a, int b)
        {
            foreach (var (dr, dc) in dirs)
            {
                int r = r0 + dr, c = c0 + dc;
                while (In(r, c))
                {
                    int p = Cells[r * 8 + c];
                    if (p != 0) { if (p == a * s || p == b * s) return true; break; }
                    r += dr; c += dc;
                }
            }
            return false;
        }
        return Hits(Diag, B, Q) || Hits(Line, R, Q);
    }

    private int KingSq(int side) => Array.IndexOf(Cells, K * (side == 0 ? 1 : -1));
    public bool InCheck(int side)
    {
        int k = KingSq(side);
        return k >= 0 && Attacked(k, 1 - side);
    }

    /// <summary>
    /// Lazily yields moves for Turn, including ones that leave the own king in check; Legal removes
    /// those.
    /// </summary>
    private IEnumerable<BoardMove> Pseudo()
    {
        int s = Turn == 0 ? 1 : -1;
        for (int sq = 0; sq < 64; sq++)
        {
            int p = Cells[sq];
            if (p == 0 || Side(p) != Turn) continue;
            int r0 = sq / 8, c0 = sq % 8;
            bool lb(int to) => Cells[to] == 0 || Side(Cells[to]) != Turn;
            // Rays stop at the first piece and include its cell only if it belongs to the
            // opponent.
            IEnumerable<int> La((int, int)[] dirs)
            {
                foreach (var (dr, dc) in dirs)
                    for (int r = r0 + dr, c = c0 + dc; In(r, c); r += dr, c += dc)
                    {
                        int q = Cells[r * 8 + c];
                        if (q != 0) { if (Side(q) != Turn) yield return r * 8 + c; break; }
                        yield return r * 8 + c;
                    }
            }
            // Single-step offsets kept on the board and not landing on an own piece.
            IEnumerable<int> Lc((int, int)[] d) => d.Where(v => In(r0 + v.Item1, c0 + v.Item2))
                .Select(v => (r0 + v.Item1) * 8 + c0 + v.Item2).Where(lb);

            switch (Math.Abs(p))
            {
                case P:
                {
                    // For white d is -1, pawns start on row 6 and promote on row 0; black mirrors
                    // this.
                    int d = -s, last = Turn == 0 ? 0 : 7, start = Turn == 0 ? 6 : 1;
                    var targets = new List<int>();
                    int one = (r0 + d) * 8 + c0;
                    if (In(r0 + d, c0) && Cells[one] == 0)
                    {
                        targets.Add(one);
                        // A double push needs both cells empty.
                        if (r0 == start && Cells[one + d * 8] == 0) targets.Add(one + d * 8);
                    }
                    foreach (int dc in new[] { -1, 1 })
                        if (In(r0 + d, c0 + dc))
                        {
                            int t = (r0 + d) * 8 + c0 + dc;
                            // t == ep admits the diagonal step into the empty en passant square.
                            if ((Cells[t] != 0 && Side(Cells[t]) != Turn) || t == ep) targets.Add(t);
                        }
                    // A pawn reaching the last row yields four moves, one per promotion piece.
                    foreach (int to in targets)
                        if (to / 8 == last)
                            foreach (int k in new[] { Q, R, B, Nn })
                                yield return new BoardMove { From = sq, To = to, Promo = k };
                        else yield return new BoardMove { From = sq, To = to };
                    break;
                }
                case Nn:
                    foreach (int to in Lc(Knight)) yield return new BoardMove { From = sq, To = to };
                    break;
                case B:
                    foreach (int to in La(Diag)) yield return new BoardMove { From = sq, To = to };
                    break;
                case R:
                    foreach (int to in La(Line)) yield return new BoardMove { From = sq, To = to };
                    break;
                case Q:
                    foreach (int to in La([.. Diag, .. Line])) yield return new BoardMove { From = sq, To = to };
                    break;
                case K:
                {
                    foreach (int to in Lc([.. Diag, .. Line]))
                        yield return new BoardMove { From = sq, To = to };
                    int home = Turn == 0 ? 60 : 4;
                    // Castling needs the king on its home square, not in check, the right still
                    // set, the rook in place, and the squares the king crosses unattacked; on the
                    // queen side the b-file cell must be empty but may be attacked.
                    if (sq == home && !Attacked(home, 1 - Turn))
                    {
                        if (castle[Turn * 2] && Cells[home + 1] == 0 && Cells[home + 2] == 0
                            && Cells[home + 3] == R * s && !Attacked(home + 1, 1 - Turn) && !Attacked(home + 2, 1 - Turn))
                            yield return new BoardMove { From = sq, To = home + 2 };
                        if (castle[Turn * 2 + 1] && Cells[home - 1] == 0 && Cells[home - 2] == 0
                            && Cells[home - 3] == 0 && Cells[home - 4] == R * s
                            && !Attacked(home - 1, 1 - Turn) && !Attacked(home - 2, 1 - Turn))
                            yield return new BoardMove { From = sq, To = home - 2 };
                    }
                    break;
                }
            }
        }
    }

    public List<BoardMove> Legal()
    {
        var result = new List<BoardMove>();
        if (Finished) return result;
        // ToList is needed because Pseudo reads Cells lazily while Make changes them.
        foreach (var m in Pseudo().ToList())
        {
            var u = Make(m);
            // Make has already flipped Turn, so 1 - Turn is the side that just moved.
            if (!InCheck(1 - Turn)) result.Add(m);
            Unmake(u);
        }
        return result;
    }

    /// <summary>The number of move paths to a depth — the textbook check
    /// of a move generator.</summary>
    public long Perft(int depth)
    {
        // From the start position Perft(1) is 20.
        if (depth == 0) return 1;
        long n = 0;
        foreach (var m in Legal())
        {
            var u = Make(m);
            n += Perft(depth - 1);
            Unmake(u);
        }
        return n;
    }

    /// <summary>
    /// A full snapshot; moves, lastFrom, lastTo and seen are not in it, so searching with Make and
    /// Unmake leaves them untouched.
    /// </summary>
    private sealed record Undo(int[] Cells, int Turn, bool[] Castle, int Ep, int Halfmove);

    /// <summary>
    /// Push returns an opaque token; Pop with it restores the state from just before that Push.
    /// </summary>
    public object Push(BoardMove m) => Make(m);
    public void Pop(object u) => Unmake((Undo)u);

    private Undo Make(BoardMove m)
    {
        var u = new Undo([.. Cells], Turn, [.. castle], ep, halfmove);
        int p = Cells[m.From], kind = Math.Abs(p), s = Turn == 0 ? 1 : -1;
        bool capture = Cells[m.To] != 0;
        // The pawn taken en passant sits one row behind the target toward the mover, e.g. white to
        // 19 removes 27.
        if (kind == P && m.To == ep) { Cells[m.To + (8 * s)] = 0; capture = true; }
        // Any pawn reaching row 0 or 7 promotes, and a Promo outside knight to queen becomes a
        // queen.
        Cells[m.To] = (kind == P && (m.To / 8 == 0 || m.To / 8 == 7))
            ? (m.Promo is >= Nn and <= Q ? m.Promo : Q) * s : p;
        Cells[m.From] = 0;
        // A king moving two files is castling: the rook jumps from +3 to +1 or from -4 to -1, e.g.
        // king 60 to 62 moves the rook 63 to 61.
        if (kind == K && Math.Abs(m.To - m.From) == 2)
        {
            bool ks = m.To > m.From;
            int rook = ks ? m.From + 3 : m.From - 4, to = ks ? m.From + 1 : m.From - 1;
            Cells[to] = Cells[rook]; Cells[rook] = 0;
        }
        // After a double push the passed square becomes ep, e.g. 52 to 36 gives 44.
        ep = kind == P && Math.Abs(m.To - m.From) == 16 ? (m.From + m.To) / 2 : -1;
        if (kind == K) castle[Turn * 2] = castle[Turn * 2 + 1] = false;
        // Moving from or capturing on a rook's home square clears that castling right.
        foreach (int sq in new[] { m.From, m.To })
            switch (sq) { case 63: castle[0] = false; break; case 56: castle[1] = false; break;
                case 7: castle[2] = false; break; case 0: castle[3] = false; break; }
        halfmove = kind == P || capture ? 0 : halfmove + 1;
        Turn = 1 - Turn;
        return u;
    }

    private void Unmake(Undo u)
    {
        Array.Copy(u.Cells, Cells, 64); Turn = u.Turn; Array.Copy(u.Castle, castle, 4); ep = u.Ep; halfmove = u.Halfmove;
    }

    protected override string? Apply(int p, BoardMove m)
    {
        if (p != Turn) return "Ходит " + Names[Turn];
        if (m.From is < 0 or > 63 || Cells[m.From] == 0 || Side(Cells[m.From]) != p) return "Это не твоя фигура";
        // A request with Promo 0 matches the queen promotion.
        var move = Legal().FirstOrDefault(x => x.From == m.From && x.To == m.To
            && (x.Promo == 0 || x.Promo == (m.Promo == 0 ? Q : m.Promo)));
        if (move is null) return InCheck(p) ? "Тебе шах — так нельзя" : "Так ходить нельзя";

        int kind = Math.Abs(Cells[m.From]);
        // Read before Make so the log can still show a capture.
        bool capture = Cells[m.To] != 0 || (kind == P && m.To == ep);

        // The clock: the thinking is taken off, the increment added from move 2.
        if (left != null)
        {
            // Thinking time is deducted only once ClockRuns, so the first two plies are free.
            if (ClockRuns) left[p] -= (long)(Now() - turnStart).TotalMilliseconds;
            // Out of time: the game ends on the flag.
            if (left[p] <= 0) { Flag(p); return null; }
            if (moves >= 2) left[p] += inc;
            turnStart = Now();
        }

        // The matched legal move is made, so its Promo is the one used.
        Make(move);
        lastFrom = m.From; lastTo = m.To;
        moves++;
        // With a clock, the pause is a fortieth of the next mover's time within 150 to 800 ms,
        // e.g. 20000 ms gives 500.
        Pause = left == null ? 800 : (int)Math.Clamp(left[Turn] / 40, 150, 800);

        string mv = kind == K && Math.Abs(m.To - m.From) == 2 ? "рокировка"
            : $"{PieceNames[kind]} {Sq(m.From)}{(capture ? "×" : "–")}{Sq(m.To)}";
        if (move.Promo != 0) mv += " → " + PieceNames[move.Promo];

        bool check = InCheck(Turn);
        Log = Names[p] + ": " + mv + (check ? ", шах!" : "");

        string key = Key();
        seen[key] = seen.GetValueOrDefault(key) + 1;
        // Mate and stalemate are tested first; halfmove 100 means fifty moves by each side.
        if (Legal().Count == 0)
        {
            if (check) Win("Мат! " + Names[p] + " победил", p);
            else Draw("Пат — ничья");
        }
        else if (halfmove >= 100) Draw("Ничья: 50 ходов без взятий и ходов пешками");
        else if (seen[key] >= 3) Draw("Ничья: позиция повторилась трижды");
        else if (NotEnough()) Draw("Ничья: матовать нечем");
        return null;
    }

    private bool ClockRuns => left != null && moves >= 2 && !Finished;
    /// <summary>
    /// Remaining milliseconds, with the running turn deducted only for the side to move and floored
    /// at 0.
    /// </summary>
    private long LeftNow(int side) => left == null ? 0
        : Math.Max(0, left[side] - ((ClockRuns && side == Turn) ? (long)(Now() - turnStart).TotalMilliseconds : 0));
    /// <summary>
    /// The opponent wins on time unless its own remaining pieces could not mate.
    /// </summary>
    private void Flag(int side)
    {
        left![side] = 0;
        Log = "У " + Names[side] + " кончилось время";
        if (NotEnough(1 - side)) Draw("Время вышло, но матовать нечем — ничья");
        else Win("Время! " + Names[1 - side] + " победил", 1 - side);
    }

    /// <summary>Flags the side to move once its clock has run out.</summary>
    public override bool Tick()
    {
        if (ClockRuns && LeftNow(Turn) <= 0) { Flag(Turn); return true; }
        return false;
    }
    /// <summary>Dead position: nobody can deliver mate. With a side given,
    /// only that side's pieces are counted.</summary>
    private bool NotEnough(int side = -1)
    {
        // Counts non-king pieces, e.g. king and bishop against a bare king leaves one bishop and
        // returns true, while one knight each leaves two and returns false.
        var here = Cells.Where(c => c != 0 && Math.Abs(c) != K && (side < 0 || Side(c) == side)).Select(Math.Abs).ToList();
        return here.Count == 0 || (here.Count == 1 && here[0] is Nn or B);
    }

    /// <summary>
    /// e.g. 60 gives e1 and 0 gives a8.
    /// </summary>
    public static string Sq(int sq) => $"{(char)('a' + sq % 8)}{8 - sq / 8}";

    public override BoardMove? Bot(int p, Random rng)
    {
        if (p != Turn) return null;
        var legal = Legal();
        // Captures rank by victim value minus a tenth of the attacker's, so pawn takes queen (8.9)
        // beats queen takes queen (8.1).
        var best = legal.Where(m => Cells[m.To] != 0).OrderByDescending(m => Value[Math.Abs(Cells[m.To])] - Value[Math.Abs(Cells[m.From])] / 10d)
            .FirstOrDefault();
        // rng.Next(3) > 0 takes the best capture two times in three; otherwise Pick chooses from
        // all legal moves.
        return best != null && rng.Next(3) > 0 ? best : Pick(legal, rng);
    }

    private static readonly (int, int)[] Knight = [(-2, -1), (-2, 1), (-1, -2), (-1, 2), (1, -2), (1, 2), (2, -1), (2, 1)];
    private static readonly (int, int)[] Diag = [(-1, -1), (-1, 1), (1, -1), (1, 1)];
    private static readonly (int, int)[] Line = [(-1, 0), (1, 0), (0, -1), (0, 1)];
    private static readonly string[] PieceNames = ["", "пешка", "конь", "слон", "ладья", "ферзь", "король"];
    private static readonly int[] Value = [0, 1, 3, 3, 5, 9, 0];

    /// <summary>
    /// Only the side to move receives its legal moves; other seats get an empty list.
    /// </summary>
    public override object View(int me) => new BoardView
    {
        Cells = [.. Cells], Turn = Turn, Me = me,
        Legal = me == Turn ? Legal() : new(),
        LastFrom = lastFrom, LastTo = lastTo, Moves = moves,
        Check = !Finished && InCheck(Turn),
        Clock = left == null ? null : [LeftNow(0), LeftNow(1)], ClockRuns = ClockRuns,
    };

    public override SeatInfo Seat(int i)
    {
        // Only the seat to move gets a badge, and shows check instead of the turn marker when its
        // king is attacked.
        bool mine = !Finished && Turn == i, check = mine && InCheck(i);
        return new SeatInfo
        {
            Sub = i == 0 ? "белые" : "чёрные",
            Badge = check ? "шах!" : mine ? "ходит" : null,
            BadgeColor = check ? "#D9534F" : "#E9A93A",
            Active = mine,
        };
    }
}
