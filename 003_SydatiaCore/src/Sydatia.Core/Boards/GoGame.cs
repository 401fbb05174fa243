/*
 * Plays two-seat Go on a square board stored as a flat cell array, with neighbour lists built once
 * per board. Apply takes resign, play and pass moves in normal play. Two passes in a row start a
 * scoring phase, where either seat may toggle dead groups, agree, or resume play. Try builds a
 * candidate board with captures and rejects suicide or any board position already reached, and Why
 * turns each rejection into a player message. Once both seats agree, Finish scores stones plus
 * enclosed empty regions, adds 7.5 komi for white and declares the winner. A heuristic bot, View
 * and Seat expose the game to callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydatia.Core.Boards;

/// <summary>
/// Play and Pass are accepted only outside scoring; Dead, Agree and Resume only while Scoring is
/// true; Resign in either phase.
/// </summary>
public enum GKind { Play, Pass, Resign, Dead, Agree, Resume }

/// <summary>
/// Seats are 0 and 1, while board colours are 1 for black and 2 for white, so 3 - color is always
/// the opponent's colour.
/// </summary>
public sealed class GoGame : Game<GoMove> {
    public int Size { get; }
    public int[] Cells { get; }          // 0 пусто, 1 чёрный, 2 белый
    public int Turn { get; private set; }
    public int Black { get; }            // seat чёрных — меняется через рематч
    public const double KomiPoints = 7.5;
    public bool Scoring { get; private set; }

    /// <summary>
    /// Orthogonal neighbour indices per cell; edge cells get three entries and corners two, e.g.
    /// cell 0 on a 9×9 board gets {9, 1}.
    /// </summary>
    private readonly int[][] adj;
    /// <summary>
    /// Keys of every board position reached, starting with the empty board; only Play adds to it,
    /// and nothing clears it, Resume included.
    /// </summary>
    private readonly HashSet<string> seen = new();
    private readonly HashSet<int> dead = new();  // камни, помеченные в подсчёте
    /// <summary>
    /// Indexed by seat; Dead edits and Resume reset both entries.
    /// </summary>
    private readonly bool[] agreed = new bool[2];
    /// <summary>
    /// Per seat, the number of opponent stones that seat's plays have removed.
    /// </summary>
    private readonly int[] captures = new int[2];
    /// <summary>
    /// Cell of the latest play, or -1 at the start and after a pass; only View reads it.
    /// </summary>
    private int last = -1;
    /// <summary>
    /// Consecutive passes; a play or Resume resets it, and reaching 2 switches to Scoring.
    /// </summary>
    private int passes;
    /// <summary>
    /// Count of plays and passes, which the bot uses to judge how far the game has gone.
    /// </summary>
    private int moves;

    public GoGame(string[] names, int size, GoGame? prev = null) : base(names) {
        if (N != 2) throw new ArgumentOutOfRangeException(nameof(names));
        Size = size; Cells = new int[size * size];
        adj = Enumerable.Range(0, size * size).Select(i => {
            int r = i / size, c = i % size;
            var a = new List<int>(4);
            if (r > 0) a.Add(i - size);
            if (r < size - 1) a.Add(i + size);
            if (c > 0) a.Add(i - 1);
            if (c < size - 1) a.Add(i + 1);
            return a.ToArray();
        }).ToArray();
        // A rematch swaps colours: if prev.Black was seat 0, seat 1 takes black here, and because
        // black moves first, Turn starts on that seat.
        Black = prev == null ? 0 : 1 - prev.Black;
        Turn = Black;
        seen.Add(Key(Cells));
        Log = "Чёрными — " + Names[Black] + ", ходит первым";
        Pause = 500;
    }

    /// <summary>
    /// Example with Black = 1: seat 1 plays colour 1 and seat 0 plays colour 2, so SeatOf(2)
    /// returns 0.
    /// </summary>
    int Color(int seat) => seat == Black ? 1 : 2;
    int SeatOf(int color) => color == 1 ? Black : 1 - Black;
    /// <summary>
    /// Every cell holds a single digit 0–2, so for a fixed board size the concatenated string
    /// identifies the position exactly.
    /// </summary>
    static string Key(int[] cells) => string.Concat(cells);

    // группа цвета и её дамэ (число разных пустых соседей)
    (List<int> stones, int liberties) Group(int[] cells, int at) {
        // Grows the stones list while iterating over it (a breadth-first flood fill) and gathers
        // empty neighbours in a set, so an empty point shared by two stones counts as one liberty;
        // it works on any array, including a hypothetical board.
        var col = cells[at];
        var stones = new List<int> { at };
        var seen = new HashSet<int> { at };
        var libs = new HashSet<int>();
        for (int i = 0; i < stones.Count; i++)
            foreach (int n in adj[stones[i]]) {
                if (cells[n] == 0) libs.Add(n);
                else if (cells[n] == col && seen.Add(n)) stones.Add(n);
            }
        return (stones, libs.Count);
    }

    // поставить и снять, возвращает новую доску или null, если ход запрещён
    int[]? Try(int cell, int color, out int taken) {
        // Captures are removed before the suicide check, so a move that leaves its own stone
        // without liberties is still legal if it captures.
        taken = 0;
        if (cell < 0 || cell >= Cells.Length || Cells[cell] != 0) return null;
        var next = (int[])Cells.Clone();
        next[cell] = color;
        foreach (int n in adj[cell])
            if (next[n] == 3 - color) {
                var (stones, libs) = Group(next, n);
                if (libs == 0) foreach (int s in stones) { next[s] = 0; taken++; }
            }
        if (Group(next, cell).liberties == 0) return null;    // самоубийство
        return seen.Contains(Key(next)) ? null : next;        // ко
    }

    // почему ход нельзя — текст для игрока
    string? Why(int cell, int color) {
        if (cell < 0 || cell >= Cells.Length) return "Нет такого пункта";
        if (Cells[cell] != 0) return "Пункт занят";
        // A null from Try on an empty, in-range point means suicide or repetition; if the stone
        // would capture, suicide is impossible, so the rejection must be the repeat rule.
        if (Try(cell, color, out _) != null) return null;
        int[] test = (int[])Cells.Clone();
        test[cell] = color;
        bool captures = adj[cell].Any(n => test[n] == 3 - color && Group(test, n).liberties == 0);
        return captures ? "Ко: так позиция повторится — сходи в другом месте"
            : "Самоубийство: у камня не останется дамэ";
    }

    /// <summary>
    /// Returns null when the move is accepted, otherwise a message for the player; resignation is
    /// handled first, from either seat, regardless of whose turn it is.
    /// </summary>
    protected override string? Apply(int p, GoMove m) {
        if (m.Kind == GKind.Resign) {
            Win(Names[p] + " сдался — победил " + Names[1 - p], 1 - p);
            return null;
        }
        // During scoring neither seat waits for a turn, and any kind other than Dead, Agree or
        // Resume is refused.
        if (Scoring) switch (m.Kind) {
            case GKind.Dead:                        // кликом помечаем/снимаем группу
                if (m.Cell < 0 || m.Cell >= Cells.Length || Cells[m.Cell] == 0) return "Кликни по камню";
                var group = Group(Cells, m.Cell).stones;
                // The clicked stone decides the direction, and the whole connected group is then
                // set to match it.
                bool on = !dead.Contains(m.Cell);
                foreach (int s in group) if (on) dead.Add(s); else dead.Remove(s);
                // любая правка сбрасывает согласие — пересчитывать заново надо обоим
                agreed[0] = agreed[1] = false;
                Log = $"{Names[p]} {(on ? "отмечает мёртвыми" : "оживляет")} {Words.Plural(group.Count, "камень", "камня", "камней")}";
                return null;
            case GKind.Agree:
                if (agreed[p]) return "Ты уже согласился — ждём соперника";
                agreed[p] = true;
                Log = Names[p] + " согласен со счётом";
                // Only the second of the two agreements triggers scoring.
                if (agreed[1 - p]) Finish();
                return null;
            case GKind.Resume:                      // кто-то всё-таки хочет доиграть
                // Scoring ends and the marks are cleared, so two fresh passes are needed to score
                // again; the opponent of the seat that resumed moves next.
                Scoring = false; dead.Clear(); agreed[0] = agreed[1] = false;
                passes = 0; Turn = 1 - p;
                Log = Names[p] + " хочет доиграть — ходит " + Names[Turn];
                return null;
            default: return "Идёт подсчёт: отметь мёртвые камни или согласись";
        }
        if (p != Turn) return "Ходит " + Names[Turn];
        switch (m.Kind) {
            case GKind.Play: {
                string? reason = Why(m.Cell, Color(p));
                if (reason != null) return reason;
                // Why has just confirmed the move is legal, so this second Try cannot return null;
                // copying into the existing array keeps the same Cells instance, which has no
                // setter.
                Array.Copy(Try(m.Cell, Color(p), out int taken)!, Cells, Cells.Length);
                // Recording the new position is what lets later Try calls refuse a repeat of it.
                seen.Add(Key(Cells));
                this.captures[p] += taken;
                last = m.Cell; passes = 0; moves++; Turn = 1 - p;
                Log = taken > 0 ? Names[p] + " снимает " + Words.Plural(taken, "камень", "камня", "камней")
                    : Names[p] + " ставит камень";
                return null;
            }
            case GKind.Pass:
                passes++; moves++; last = -1; Turn = 1 - p;
                // The turn still passes to the opponent, though during Scoring only the seat-free
                // moves count.
                if (passes >= 2) {
                    Scoring = true;
                    Log = Names[p] + " тоже пасует — подсчёт";
                } else Log = Names[p] + " пасует";
                return null;
            // Dead, Agree or Resume sent outside scoring end up here.
            default: return "Сейчас не подсчёт";
        }
    }

    // территория по стенам; мёртвые камни считаются пустыми
    int[] Area() {
        // Dead stones become empty, so they merge into the surrounding region and count as the
        // enclosing side's territory.
        var cells = Cells.Select((c, i) => dead.Contains(i) ? 0 : c).ToArray();
        // Live stones keep their colour in owner, so each one scores a point for its own side.
        int[] owner = (int[])cells.Clone();
        var seen = new bool[cells.Length];
        for (int i = 0; i < cells.Length; i++) {
            if (cells[i] != 0 || seen[i]) continue;
            var region = new List<int> { i };
            seen[i] = true;
            int touched = 0;
            for (int k = 0; k < region.Count; k++)
                foreach (int n in adj[region[k]]) {
                    // touched ORs the colours bordering the region: 1 means only black, 2 means
                    // only white, 3 means both (neutral), and 0 means no stones at all (an empty
                    // board); only 1 or 2 assigns the points.
                    if (cells[n] != 0) touched |= cells[n];
                    else if (!seen[n]) { seen[n] = true; region.Add(n); }
                }
            if (touched is 1 or 2) foreach (int r in region) owner[r] = touched;
        }
        return owner;
    }

    double[] Score(int[] area) {
        var s = new double[2];
        foreach (int o in area) if (o != 0) s[SeatOf(o)] += 1;
        // Example: black seat 0 owns 40 points and white seat 1 owns 41, giving 40 against 48.5.
        s[SeatOf(2)] += KomiPoints;
        return s;
    }

    void Finish() {
        var score = Score(Area());
        // Point totals are whole numbers and komi adds a half, so the two scores can never be
        // equal and the tie branch never decides.
        int w = score[0] > score[1] ? 0 : 1;
        Win($"Победил {Names[w]}: {score[w]:0.#} против {score[1 - w]:0.#}", w);
    }

    // есть ли на доске камень, у группы которого нет дамэ
    public bool HasDeadGroup() => Enumerable.Range(0, Cells.Length)
        .Any(i => Cells[i] != 0 && Group(Cells, i).liberties == 0);

    // свой глаз нельзя заполнять — иначе бот играет сам себя в смерть
    bool OwnEye(int cell, int color) {
        // Off-board neighbours are absent from adj, so edge and corner points need only their
        // three or two in-board neighbours to be the bot's colour.
        if (adj[cell].Any(n => Cells[n] != color)) return false;
        int r = cell / Size, c = cell % Size;
        int off = 0, diag = 0;
        foreach (var (dr, dc) in new[] { (-1, -1), (-1, 1), (1, -1), (1, 1) }) {
            int rr = r + dr, cc = c + dc;
            if (rr < 0 || cc < 0 || rr >= Size || cc >= Size) continue;
            diag++;
            if (Cells[rr * Size + cc] == 3 - color) off++;
        }
        // A centre point tolerates one opposing diagonal; an edge or corner point, with fewer than
        // four diagonals on the board, tolerates none.
        return diag < 4 ? off == 0 : off <= 1;    // на краю и в углу строже
    }

    public override GoMove? Bot(int p, Random rng) {
        if (Scoring) {
            // в подсчёте бот просто соглашается
            return agreed[p] ? null : new GoMove { Kind = GKind.Agree };
        }
        if (p != Turn) return null;
        int me = Color(p);
        // On a 9×9 board the bot answers a pass with a pass once more than 40 moves have been
        // made, and always passes after 243.
        if (passes == 1 && moves > Cells.Length / 2) return new GoMove { Kind = GKind.Pass };
        if (moves > Cells.Length * 3) return new GoMove { Kind = GKind.Pass };
        // Excludes its own eyes, then shuffles by random keys and keeps at most 40 points;
        // legality is checked later by Try.
        var cand = Enumerable.Range(0, Cells.Length).Where(i => Cells[i] == 0 && !OwnEye(i, me))
            .OrderBy(_ => rng.Next()).Take(40).ToList();
        // Opens at the centre point; above 9×9 it may shift along the row by Size/4, e.g. on 19×19
        // cell 180 becomes 176, 180 or 184.
        if (moves == 0) return new GoMove { Kind = GKind.Play,
            Cell = (Size / 2) * Size + Size / 2 + (Size > 9 ? rng.Next(-1, 2) * (Size / 4) : 0) };
        GoMove? best = null;
        double bestScore = double.MinValue;
        foreach (int i in cand) {
            var next = Try(i, me, out int taken);
            if (next == null) continue;
            int libs = Group(next, i).liberties;
            // A single capture is worth 10, more than any positional bonus below; the random part
            // in [0,1) breaks ties.
            double s = (taken * 10) + rng.NextDouble();          // снятый камень перебивает позиционку
            // Penalises a move that leaves its own group with one liberty and captures nothing.
            if (libs == 1 && taken == 0) s -= 8;                 // кинуть камень под удар — плохо
            foreach (int n in adj[i]) {
                if (Cells[n] == me && Group(Cells, n).liberties == 1 && libs > 1) s += 6;  // отбить дамэ
                if (Cells[n] == 3 - me && Group(next, n).liberties == 1) s += 2;           // зажать чужое
                if (Cells[n] != 0) s += 0.5;                                               // контакт с камнями
            }
            // line is the distance to the nearest edge; e.g. cell (2,5) on 9×9 gives min(2,5,6,3)
            // = 2, so it earns +0.7.
            int r = i / Size, c = i % Size, line = Math.Min(Math.Min(r, c), Math.Min(Size - 1 - r, Size - 1 - c));
            if (line == 0) s -= 1;          // первая линия — почти всегда мимо
            else if (line is 2 or 3) s += 0.7;   // между краем и центром
            if (s > bestScore) { bestScore = s; best = new GoMove { Kind = GKind.Play, Cell = i }; }
        }
        // Passes when no candidate turned out to be legal.
        return best ?? new GoMove { Kind = GKind.Pass };
    }

    public override object View(int me) {
        bool done = Scoring || Finished;
        // Territory and scores are computed only during scoring or after the end; otherwise the
        // view sends an empty area and zero scores.
        var area = done ? Area() : Array.Empty<int>();
        return new GoView {
            Size = Size, Cells = Cells.ToArray(), Turn = Turn, Black = Black, Last = last,
            Captures = captures.ToArray(), Komi = KomiPoints, Scoring = Scoring,
            Dead = dead.ToArray(), Agreed = agreed.ToArray(), Area = area,
            Score = done ? Score(area) : new double[2] };
    }

    public override SeatInfo Seat(int i) {
        // During scoring, each seat that has not yet agreed is active; otherwise only the seat to
        // move.
        bool active = !Finished && (Scoring ? !agreed[i] : Turn == i);
        string sub = (i == Black ? "чёрные ●" : "белые ○")
            + (captures[i] > 0 ? $" · снял {captures[i]}" : "");
        return new() { Sub = sub, Badge = active ? (Scoring ? "считает" : "ходит") : (Scoring && agreed[i] ? "согласен" : null),
            BadgeColor = "#E9A93A", Active = active };
    }
}

/// <summary>
/// Cell is read only for Play and Dead.
/// </summary>
public sealed class GoMove {
    public GKind Kind { get; set; }
    public int Cell { get; set; }
}

/// <summary>
/// A snapshot for one client; the arrays are fresh copies, Area holds the owning colour per cell (0
/// for neutral), and Score is indexed by seat.
/// </summary>
public sealed class GoView {
    public int Size { get; set; }
    public int[] Cells { get; set; } = Array.Empty<int>();
    public int Turn { get; set; }
    public int Black { get; set; }
    public int Last { get; set; } = -1;
    public int[] Captures { get; set; } = Array.Empty<int>();
    public double Komi { get; set; }
    public bool Scoring { get; set; }
    public int[] Dead { get; set; } = Array.Empty<int>();     // камни, помеченные в подсчёте
    public bool[] Agreed { get; set; } = Array.Empty<bool>();
    public int[] Area { get; set; } = Array.Empty<int>();     // хозяин пункта
    public double[] Score { get; set; } = new double[2]; // по индексу seat
}
