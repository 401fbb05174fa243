/*
 * Plays two-player nardy in its long and short forms. Each player's checkers are stored in
 * relative coordinates: that player moves from 0 toward 23 and bears off at 24. Abs and Rel
 * convert between these and one shared board of 24 points. Target tests one die for one checker,
 * while Step and Unstep apply and exactly undo a move on the live board, so MaxUse, Legal and
 * Paths search by trying moves and reverting. Apply handles a roll, a single move, or a chain for
 * one checker, and it drops the Legal and Paths caches whenever the board or the dice change.
 */
using System.Linq;

namespace Sydatia.Core.Nardy;

public enum NKind
{
    Roll,
    Move
}

/// <summary>
/// From is absolute, with -1 for the bar. Path, when longer than one die, asks for a chain of dice
/// played by the same checker, and its first die must equal Die.
/// </summary>
public sealed class NardyMove
{
    public NKind Kind { get; set; }
    public int From { get; set; }
    public int Die { get; set; }

    /// Цепочка кубиков для хода одной шашкой.
    public List<int> Path { get; set; }
}

public sealed class NardyPath
{
    public int From { get; set; }
    public int To { get; set; } // -2 = вынос
    public List<int> Dice { get; set; } = [];
}

public sealed class NardyStep
{
    public int From { get; set; } // -1 = бар
    public int To { get; set; } // -2 = вынос
    public int Die { get; set; }
}

/// <summary>
/// Points is in absolute coordinates, holding player 0's counts as positive and player 1's as
/// negative.
/// </summary>
public sealed class NardyView
{
    public bool Long { get; set; }
    public int[] Points { get; set; } = new int[24];
    public int[] Bar { get; set; } = new int[2];
    public int[] Off { get; set; } = new int[2];
    public int Turn { get; set; }
    public bool Rolled { get; set; }
    public int[] Roll { get; set; } = [];
    public List<int> Dice { get; set; } = [];
    public int RollId { get; set; }
    public List<NardyStep> Legal { get; set; } = [];
    public List<NardyPath> Paths { get; set; } = [];
    /// <summary>
    /// -9 means no move to highlight yet.
    /// </summary>
    public int LastFrom { get; set; } = -9;
    public int LastTo { get; set; } = -9;
    public int Steps { get; set; }
}

public sealed class NardyGame : Game<NardyMove>
{
    public const int Checkers = 15;
    public readonly bool Long;
    readonly Random rng;
    int rollId;
    /// <summary>
    /// Counts checkers taken from the head, relative point 0, since the roll. Target refuses more
    /// once this reaches headLimit.
    /// </summary>
    int headMoved; // ходов с головы за этот бросок
    /// <summary>
    /// Apply sets this on every roll.
    /// </summary>
    int headLimit = 1; // сколько шашек можно снять с головы за бросок
    /// <summary>
    /// Moves made over the whole game, reported by View.
    /// </summary>
    int steps;

    public int Turn { get; private set; }
    public bool Rolled { get; private set; }

    // pts[p][rel] — относительная индексация.
    public int[][] Pts { get; } = [new int[24], new int[24]];
    /// <summary>
    /// Only hits fill the bar, and hits happen only in the short form.
    /// </summary>
    public int[] Bar { get; } = new int[2];
    public int[] Off { get; } = new int[2];

    /// <summary>
    /// The unplayed dice; doubles give four entries.
    /// </summary>
    public List<int> Dice { get; } = [];
    int[] roll = [];
    int lastFrom = -9, lastTo = -9;

    /// <summary>
    /// The long form stacks all 15 checkers on relative point 0. The short form spreads 2/5/3/5
    /// over relative points 0, 11, 16 and 18, which is also 15. Exactly two names are required.
    /// </summary>
    public NardyGame(string[] names, Random rng, bool isLong) : base(names)
    {
        if (N != 2) throw new ArgumentOutOfRangeException(nameof(names));
        Long = isLong;
        this.rng = rng;
        for (var p = 0; p < 2; p++)
            if (Long) Pts[p][0] = Checkers;
            else
            {
                Pts[p][0] = 2; Pts[p][11] = 5; Pts[p][16] = 3; Pts[p][18] = 5;
            }
        Turn = rng.Next(2);
        Log = (Long ? "Длинные" : "Короткие") + " нарды. Первым бросает " + Names[Turn];
        Pause = 900;
    }

    /// <summary>
    /// Rolls taken per player, used to spot each player's first roll.
    /// </summary>
    readonly int[] turns = new int[2];

    /// <summary>
    /// Long form: player 1's relative 0 is absolute 12, so rel 5 → abs 17 and rel 15 → abs 3. Short
    /// form: player 1 is mirrored, so rel 5 → abs 18. Rel is the inverse of Abs.
    /// </summary>
    public int Abs(int p, int rel) => Long ? (rel + 12 * p) % 24 : p == 0 ? rel : 23 - rel;
    public int Rel(int p, int abs) => Long ? (abs - 12 * p + 24) % 24 : p == 0 ? abs : 23 - abs;
    /// <summary>
    /// The opponent's count on the point that player p calls rel.
    /// </summary>
    int Opp(int p, int rel) => Pts[1 - p][Rel(1 - p, Abs(p, rel))];

    /// <summary>
    /// Home is relative 18..23, and the bar must be empty as well.
    /// </summary>
    bool AllHome(int p) => Bar[p] == 0 && Enumerable.Range(0, 18).All(r => Pts[p][r] == 0);

    /// Куда уйдёт шашка, или -1 если нельзя.
    int Target(int p, int from, int die)
    {
        // While the bar holds checkers, only entry (from -1) is allowed; die 3 enters at relative
        // 2.
        if (Bar[p] > 0 && from != -1) return -1;
        if (from is -1 ? Bar[p] == 0 : Pts[p][from] == 0) return -1;
        // The head limit applies only in the long form.
        if (Long && from == 0 && headMoved >= headLimit) return -1;
        var to = from + die;
        if (to >= 24)
        {
            if (!AllHome(p)) return -1;
            // An exact bear-off is always allowed once every checker is home.
            if (to == 24) return 24;
            // Не выкинешь только если есть шашки дальше от выхода.
            for (var i = 18; i < from; i++)
                if (Pts[p][i] > 0) return -1;
            // With checkers on 21 and 22 and a die of 5, bearing off from 22 is refused because 21
            // is occupied, while 21 may bear off.
            return 24;
        }
        var op = Opp(p, to);
        // The long form blocks on any opponent checker. The short form blocks on two or more, and
        // a single checker there gets hit by Step.
        if (Long ? op > 0 : op > 1) return -1;
        if (Long && MakesBadFence(p, from, to)) return -1;
        return to;
    }

    /// Длинные нарды: нельзя строить заграждение из шести пунктов подряд,
    /// если впереди него нет ни одной шашки соперника.
    bool MakesBadFence(int p, int from, int to)
    {
        // A trial move is made on the real board and undone at the end, so the check leaves no
        // trace.
        Pts[p][from]--; Pts[p][to]++;
        var bad = false;
        var run = 0;
        for (var i = 0; i < 24 && !bad; i++)
        {
            // run counts consecutive occupied relative points, and every point that takes the run
            // to 6 or more is tested.
            run = Pts[p][i] > 0 ? run + 1 : 0;
            if (run < 6) continue;
            var op = 1 - p;
            var oi = Rel(op, Abs(p, i));
            // The run's end is converted to the opponent's relative index. If no opponent checker
            // lies further along the opponent's path, the fence is forbidden.
            if (!Enumerable.Range(oi + 1, Math.Max(0, 24 - oi - 1)).Any(x => Pts[op][x] > 0)) bad = true;
        }
        Pts[p][to]--; Pts[p][from]++;
        return bad;
    }

    /// Один ход, с взятием.
    (int from, int to, bool hit, bool head) Step(int p, int from, int die)
    {
        // The caller must already have checked the move; Target is recomputed here only to get the
        // destination.
        var to = Target(p, from, die);
        var head = Long && from == 0;
        if (from == -1) Bar[p]--; else Pts[p][from]--;
        var hit = false;
        if (to == 24) Off[p]++;
        else
        {
            if (!Long && Opp(p, to) == 1)
            {
                // The hit opponent checker goes to that player's bar.
                Pts[1 - p][Rel(1 - p, Abs(p, to))] = 0; Bar[1 - p]++; hit = true;
            }
            Pts[p][to]++;
        }
        if (head) headMoved++;
        // Removes one matching die, so doubles are spent one at a time.
        Dice.Remove(die);
        return (from, to, hit, head);
    }

    /// <summary>
    /// Reverses exactly one Step from its record. The die is appended, so Dice keeps the same
    /// values but may change order.
    /// </summary>
    void Unstep(int p, (int from, int to, bool hit, bool head) s, int die)
    {
        if (s.to == 24) Off[p]--;
        else
        {
            Pts[p][s.to]--;
            if (s.hit) { Bar[1 - p]--; Pts[1 - p][Rel(1 - p, Abs(p, s.to))] = 1; }
        }
        if (s.from == -1) Bar[p]++; else Pts[p][s.from]++;
        if (s.head) headMoved--;
        Dice.Add(die);
    }

    /// <summary>
    /// Candidate single moves that ignore the most-dice rule, trying each distinct die once. While
    /// the bar is occupied, only entries are offered.
    /// </summary>
    IEnumerable<(int from, int die)> Raw(int p)
    {
        foreach (var die in Dice.Distinct())
            if (Bar[p] > 0)
            {
                if (Target(p, -1, die) >= 0) yield return (-1, die);
            }
            else
                for (var r = 0; r < 24; r++)
                    if (Pts[p][r] > 0 && Target(p, r, die) >= 0) yield return (r, die);
    }

    /// <summary>
    /// Depth-first search for the most dice still playable from this position, stepping and undoing
    /// each move. It stops early once every die can be used.
    /// </summary>
    int MaxUse(int p)
    {
        if (Dice.Count == 0 || Off[p] == Checkers) return 0;
        var best = 0;
        // ToList is needed because Step changes Dice during the loop.
        foreach (var (f, d) in Raw(p).ToList())
        {
            var s = Step(p, f, d);
            best = Math.Max(best, 1 + MaxUse(p));
            Unstep(p, s, d);
            if (best == Dice.Count) break;
        }
        return best;
    }

    /// <summary>
    /// Kept until Apply, EndTurn or the Paths search clears it.
    /// </summary>
    List<NardyStep> legalCache;

    /// <summary>
    /// A candidate stays only if it lets the most dice be played in total. With 6-2, where either
    /// die fits alone but never both, the larger-die rule below leaves only the 6 moves.
    /// </summary>
    public List<NardyStep> Legal()
    {
        if (legalCache != null) return legalCache;
        List<NardyStep> res = [];
        if (!Finished && Rolled)
        {
            var p = Turn;
            var max = 0;
            List<(int from, int die, int n)> lines = [];
            foreach (var (f, d) in Raw(p).ToList())
            {
                var s = Step(p, f, d);
                var n = 1 + MaxUse(p);
                Unstep(p, s, d);
                lines.Add((f, d, n));
                max = Math.Max(max, n);
            }
            var ls = lines.Where(o => o.n == max).ToList();
            // This applies only with two different dice when at most one of them can be played.
            if (max == 1 && Dice.Count == 2 && Dice[0] != Dice[1]
                && ls.Any(o => o.die == Dice.Max()))
                ls = ls.Where(o => o.die == Dice.Max()).ToList();
            foreach (var (f, d, _) in ls)
            {
                var to = Target(p, f, d);
                // The bar is reported as From -1 and a bear-off as To -2.
                res.Add(new() { From = f == -1 ? -1 : Abs(p, f), To = to == 24 ? -2 : Abs(p, to), Die = d });
            }
        }
        return legalCache = res;
    }

    /// Все цепочки ходов одной шашкой (fromAbs, toAbs, кубики) — на каждую цель
    /// самая короткая.
    public List<NardyPath> Paths()
    {
        // Each intermediate board is checked with Legal again, so every step of a chain obeys the
        // most-dice rule.
        if (pathsCache != null) return pathsCache;
        var best = new Dictionary<(int, int), NardyPath>();
        var p = Turn;
        // Walk moves the checker forward with each legal die and recurses from where it lands.
        // Each reached target keeps the shortest dice chain, or, at equal length, the chain whose
        // first die is smaller.
        void Walk(int start, int at, List<int> dice)
        {
            foreach (var x in Legal().Where(x => x.From == at).ToList())
            {
                List<int> d = [.. dice, x.Die];
                if (!best.TryGetValue((start, x.To), out var found) || found.Dice.Count > d.Count
                    || (found.Dice.Count == d.Count && found.Dice[0] > d[0]))
                    best[(start, x.To)] = new() { From = start, To = x.To, Dice = d };
                // A checker that has borne off can't move again.
                if (x.To != -2)
                {
                    // The board changes here, so legalCache is dropped before the next Legal call
                    // and again after undoing.
                    var s = Step(p, at == -1 ? -1 : Rel(p, at), x.Die);
                    legalCache = null;
                    if (Dice.Count > 0) Walk(start, x.To, d);
                    Unstep(p, s, x.Die);
                    legalCache = null;
                }
            }
        }
        // The cache for the real board is restored after the search.
        var savedLegal = legalCache;
        if (!Finished && Rolled)
            foreach (var s in Legal().Select(x => x.From).Distinct().ToList())
                Walk(s, s, []);
        legalCache = savedLegal;
        return pathsCache = [.. best.Values];
    }

    List<NardyPath> pathsCache;

    protected override string Apply(int p, NardyMove m)
    {
        if (p != Turn) return "Ходит " + Names[Turn];
        // Any request may change the board or the dice, so both caches are dropped first.
        legalCache = null; pathsCache = null;
        if (m.Kind == NKind.Roll)
        {
            if (Rolled) return "Кубики уже брошены — ходи";
            var a = rng.Next(1, 7);
            var b = rng.Next(1, 7);
            roll = [a, b];
            Dice.Clear();
            // Doubles play four times: 5-5 gives [5,5,5,5].
            Dice.AddRange(a == b ? (int[])[a, a, a, a] : [a, b]);
            Rolled = true;
            rollId++;
            turns[p]++;
            headMoved = 0;
            // Первый бросок 3-3, 4-4 или 6-6 в длинных нардах: с головы можно снять две шашки.
            var dume = Long && turns[p] == 1 && a == b && a is 3 or 4 or 6;
            // Otherwise only one head checker may move per roll.
            headLimit = dume ? 2 : 1;
            Log = $"{Names[p]} бросил {a}:{b}";
            Pause = 1700;
            // With no legal move, the turn passes right after the roll.
            if (Legal().Count == 0) { Log += " — ходов нет"; EndTurn(); Pause = 2400; }
            return null;
        }
        if (!Rolled) return "Сначала брось кубики";
        // Цепочка ходов одной шашкой.
        if (m.Path != null && m.Path.Count > 1)
        {
            // The chain must appear in Paths for this start with exactly these dice.
            if (m.Path[0] != m.Die || !Paths().Any(x => x.From == m.From && x.Dice.SequenceEqual(m.Path)))
            { pathsCache = null; return "Так пойти нельзя"; }
            var f = m.From;
            foreach (var d in m.Path)
            {
                // Each die is played as a single-move Apply, continuing from where the previous
                // step landed.
                var r = Apply(p, new NardyMove { Kind = NKind.Move, From = f, Die = d });
                if (r != null) return r;
                f = lastTo;
                if (!Rolled) break; // ход закрылся — дальше некуда
                if (Finished) break;
            }
            // The highlight covers the whole chain from its starting point.
            if (lastFrom != -9) lastFrom = m.From;
            return null;
        }
        // -9 marks a From that is neither the bar nor a point, so no candidate matches it.
        var rel = m.From == -1 ? -1 : (m.From is >= 0 and < 24 ? Rel(p, m.From) : -9);
        if (!Legal().Any(x => x.From == m.From && x.Die == m.Die))
        {
            // Дай причину, а не общее «так нельзя».
            legalCache = null; pathsCache = null;
            // Reasons are tried in order, from the bar, to the head limit, to the basic move, and
            // the first that explains the refusal is returned.
            if (Bar[p] > 0 && m.From != -1) return "Сначала введи шашку с бара";
            if (rel >= 0 && Long && rel == 0 && headMoved >= headLimit) return "С головы — одну шашку за ход";
            if (!Raw(p).Any(x => x.from == rel && x.die == m.Die))
                return "Так пойти нельзя";
            // The move works alone but would leave fewer dice played than another choice.
            return "Надо сыграть оба кубика (или больший) — этот ход не даёт";
        }
        var s = Step(p, rel, m.Die);
        legalCache = null; pathsCache = null;
        steps++;
        lastFrom = m.From;
        lastTo = s.to == 24 ? -2 : Abs(p, s.to);
        Pause = 600;
        Log = s.to == 24 ? Names[p] + " выбросил шашку"
            : s.hit ? Names[p] + " бьёт!" : $"{Names[p]} ходит на {m.Die}";
        if (Off[p] == Checkers)
        {
            // Mars: the loser has borne off nothing.
            var mars = Off[1 - p] == 0;
            // Кокс: у соперника ничего не выброшено, а шашки ещё на баре или в доме победителя.
            // Только в коротких нардах.
            var kok = mars && !Long && (Bar[1 - p] > 0
                || Enumerable.Range(18, 6).Any(r => Pts[1 - p][Rel(1 - p, Abs(p, r))] > 0));
            Win(Names[p] + " выбросил все шашки"
                + (kok ? " — кокс!" : mars ? " — марс!" : "!"), [p]);
            // Clearing Rolled stops any further moves after the win.
            Rolled = false;
            return null;
        }
        // The turn ends when every die is used or none of the rest can be played.
        if (Dice.Count == 0 || Legal().Count == 0)
        {
            if (Dice.Count > 0) Log += " — больше ходов нет";
            EndTurn();
        }
        return null;
    }

    /// <summary>
    /// The next player must roll before moving.
    /// </summary>
    void EndTurn()
    {
        Turn = 1 - Turn;
        Rolled = false;
        Dice.Clear();
        legalCache = null; pathsCache = null;
    }

    /// <summary>
    /// Rolls when needed; otherwise it takes the highest-scored legal single move.
    /// </summary>
    public override NardyMove Bot(int p, Random rng)
    {
        if (p != Turn || Finished) return null;
        if (!Rolled) return new NardyMove { Kind = NKind.Roll };
        var pick = Legal().OrderByDescending(s =>
        {
            // Bearing off outranks every other score.
            if (s.To == -2) return 100;
            var tr = Rel(p, s.To);
            var fr = s.From == -1 ? -1 : Rel(p, s.From);
            // The score is random 0..2 plus 0.1 per relative point reached. It gains 4 for landing
            // on its own occupied point and 3 for hitting in the short form, and loses 2 for
            // leaving a point that holds exactly two.
            var v = rng.NextDouble() * 2 + tr * .1;
            if (Pts[p][tr] > 0) v += 4;
            if (!Long && Pts[1 - p][Rel(1 - p, s.To)] == 1) v += 3;
            if (fr >= 0 && Pts[p][fr] == 2) v -= 2;
            return v;
        }).FirstOrDefault();
        return pick == null ? null : new NardyMove { Kind = NKind.Move, From = pick.From, Die = pick.Die };
    }

    public override object View(int me)
    {
        var v = new NardyView
        {
            Long = Long,
            Bar = [.. Bar],
            Off = [.. Off],
            Turn = Turn,
            Rolled = Rolled,
            Roll = roll,
            Dice = [.. Dice],
            RollId = rollId,
            Legal = me == Turn ? Legal() : [],
            Paths = me == Turn ? Paths() : [],
            LastFrom = lastFrom,
            LastTo = lastTo,
            Steps = steps
        };
        for (var p = 0; p < 2; p++)
            for (var r = 0; r < 24; r++)
                if (Pts[p][r] > 0)
                    v.Points[Abs(p, r)] = p == 0 ? Pts[p][r] : -Pts[p][r];
        return v;
    }

    public override SeatInfo Seat(int i)
    {
        var turn = !Finished && Turn == i;
        return new()
        {
            Sub = (i == 0 ? "белые" : "чёрные")
                + (Off[i] > 0 ? $" · выброшено {Off[i]}" : "")
                + (Bar[i] > 0 ? $" · на баре {Bar[i]}" : ""),
            Badge = turn ? (Rolled ? "ходит" : "бросает") : null,
            BadgeColor = "#E9A93A",
            Active = turn
        };
    }

    /// <summary>
    /// Starts at 15 in both forms, and every Step and Unstep keeps the total.
    /// </summary>
    public int Count(int p) => Pts[p].Sum() + Bar[p] + Off[p];
}
