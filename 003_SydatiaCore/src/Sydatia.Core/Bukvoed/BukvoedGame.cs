/*
 * Runs a crossword tile game over the Russian alphabet on a 15×15 board for N seats: the
 * constructor fills the bag from the tile table and deals racks, Apply checks whose turn it is and
 * handles a pass, an exchange or a placement, and EndTurn either moves the turn on or settles the
 * final scores. A placement goes through the static Evaluate, which checks and scores a trial
 * layout on copies of the board, so the live arrays change only after it succeeds. The bot's
 * BestMove walks the board with a backtracking search pruned by prefixes and reuses Evaluate to
 * score each candidate. The word list is loaded from an embedded resource on first use and shared
 * by every game.
 */
namespace Sydatia.Core.Bukvoed;

using System.Reflection;
using System.Text;

public sealed class BukvoedGame : Game<BukvoedMove>
{
    /// <summary>
    /// Cells are indexed row by row as row * Size + column, so Center 112 = 7 * 15 + 7 is the
    /// middle square; Bingo is added when all RackSize tiles go down in one move.
    /// </summary>
    public const int Size = 15, Center = 112, RackSize = 7, Bingo = 15;
    /// <summary>
    /// One character per cell in the same row-major order; Evaluate reads 'd' and 't' as double and
    /// triple letter value, 'D' and 'T' as double and triple word, and any other character as no
    /// bonus.
    /// </summary>
    private static readonly string Layout =
        "T..d...T...d..T" +
        ".D...t...t...D." +
        "..D...d.d...D.." +
        "d..D...d...D..d" +
        "....D.....D...." +
        ".t...t...t...t." +
        "..d...d.d...d.." +
        "T..d...D...d..T" +
        "..d...d.d...d.." +
        ".t...t...t...t." +
        "....D.....D...." +
        "d..D...d...D..d" +
        "..D...d.d...D.." +
        ".D...t...t...D." +
        "T..d...T...d..T";

    /// <summary>
    /// Each entry is the letter, how many copies go into the bag and the points per tile; '*' is
    /// the star, which can stand for any letter and scores 0.
    /// </summary>
    private static readonly (char L, int C, int P)[] Tiles = {
        ('а',8,1),('б',2,3),('в',4,1),('г',2,3),('д',4,2),('е',9,1),('ж',1,5),('з',2,5),
        ('и',5,1),('й',1,4),('к',4,2),('л',4,2),('м',3,2),('н',5,1),('о',10,1),('п',4,2),
        ('р',5,1),('с',5,1),('т',5,1),('у',4,2),('ф',1,10),('х',1,5),('ц',1,5),('ч',1,5),
        ('ш',1,8),('щ',1,10),('ъ',1,10),('ы',2,4),('ь',2,3),('э',1,8),('ю',1,8),('я',2,3),
        ('*',2,0)
    };

    public const string Letters = "абвгдежзийклмнопрстуфхцчшщъыьэюя";
    public static char Bonus(int cell) => Layout[cell];
    /// <summary>
    /// A character not in the table yields the default tuple, so it scores 0.
    /// </summary>
    public static int Points(char c) => Tiles.FirstOrDefault(t => t.L == c).P;

    /// <summary>
    /// Prefixes holds every leading substring of every word, the whole word included (lengths 1 to
    /// Length), so one lookup tells BestMove whether a partial string can still grow into a word.
    /// </summary>
    private static HashSet<string>? words, prefixes;
    /// <summary>
    /// Loaded once on first access and then shared by every game; Prefixes is built from it, so
    /// both stay fixed after the first call.
    /// </summary>
    public static HashSet<string> Words => words ??= Load();

    // «можно ли это ещё достроить» — спросить надо тысячи раз за перебор
    private static HashSet<string> Prefixes => prefixes ??= Words
        .SelectMany(w => Enumerable.Range(1, w.Length).Select(k => w[..k]))
        .ToHashSet();

    private static HashSet<string> Load()
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Sydatia.Core.Bukvoed.nouns.txt")!;
        using var r = new StreamReader(s);
        // Lines of one character are dropped, so a single letter never counts as a word.
        var set = new HashSet<string>();
        while (r.ReadLine() is { } w) if (w.Length > 1) set.Add(w);
        return set;
    }

    /// <summary>
    /// Lowercases the word and folds ё into е before the lookup; Evaluate and BestMove look words
    /// up directly, without this step.
    /// </summary>
    public static bool IsWord(string w)
        => Words.Contains(w.ToLowerInvariant().Replace('ё', 'е'));

    /// <summary>
    /// A space marks an empty cell throughout; StarAt flags the cells whose letter came from a star
    /// tile, so they score 0.
    /// </summary>
    public char[] Cells { get; } = new char[Size * Size];
    public bool[] StarAt { get; } = new bool[Size * Size];
    public List<char> Bag { get; } = new();
    public List<char>[] Racks { get; }
    public int[] Scores { get; }
    public int Turn { get; private set; }
    private readonly Random rng;
    private List<int> lastMove = new();
    private string lastWords = "";
    /// <summary>
    /// Counts consecutive turns without a placement (passes and exchanges); any accepted placement
    /// resets it.
    /// </summary>
    private int scoreless;

    public BukvoedGame(string[] names, Random rng) : base(names)
    {
        this.rng = rng;
        // Empty cells must be ' ' before anything else, since Evaluate and BestMove test for that
        // exact character.
        Array.Fill(Cells, ' ');
        // The bag gets C copies of each letter, e.g. eight 'а' and two stars.
        foreach (var (l, c, _) in Tiles) for (int i = 0; i < c; i++) Bag.Add(l);
        Racks = Enumerable.Range(0, N).Select(_ => new List<char>()).ToArray();
        Scores = new int[N];
        // Every seat is dealt up to RackSize tiles in seat order before a random seat is picked to
        // start.
        for (int p = 0; p < N; p++) Draw(p);
        Turn = rng.Next(N);
        Log = $"Первым ходит {Names[Turn]}. Первое слово — через центр";
        Pause = 900;
    }

    /// <summary>
    /// Draws uniformly at random from the bag until the rack holds RackSize tiles or the bag runs
    /// out, so late in the game racks can stay short.
    /// </summary>
    private void Draw(int p)
    {
        while (Racks[p].Count < RackSize && Bag.Count > 0)
        {
            int i = rng.Next(Bag.Count);
            Racks[p].Add(Bag[i]);
            Bag.RemoveAt(i);
        }
    }

    /// <summary>
    /// Проверяет выложенное и подсчитывает очки. Cells и StarAt не меняются.
    /// Слово считается от одной фишки до другой, и каждое из них должно быть
    /// в словаре; бонус клетки действует только под новой фишкой. Семь фишек
    /// за ход дают Bingo.
    /// </summary>
    public sealed record Result(string? Error, int Score, List<string> Words);

    /// <summary>
    /// The cheaper checks run first, and the first failure returns with score 0 and no words;
    /// inside the loop the bounds check has to stay ahead of the cells lookup.
    /// </summary>
    public static Result Evaluate(char[] cells, bool[] stars, IReadOnlyList<PlacedTile> placed)
    {
        Result Err(string e) => new(e, 0, new());
        if (placed.Count == 0) return Err("Выложи хотя бы одну фишку");
        if (placed.Select(t => t.Cell).Distinct().Count() != placed.Count) return Err("Две фишки в одну клетку");
        foreach (var t in placed)
        {
            if (t.Cell is < 0 or >= Size * Size) return Err("Мимо поля");
            if (cells[t.Cell] != ' ') return Err("Клетка занята");
            // A star tile must arrive with a real letter chosen, so a raw '*' or any character
            // outside Letters is refused.
            if (!Letters.Contains(t.Letter)) return Err("Звёздочке нужна буква");
        }
        // A single tile satisfies both row and col and is then treated as a row; comparing by
        // division and remainder keeps a row line from wrapping into the next row.
        bool row = placed.All(t => t.Cell / Size == placed[0].Cell / Size);
        bool col = placed.All(t => t.Cell % Size == placed[0].Cell % Size);
        if (!row && !col) return Err("Фишки — в одну линию");

        // Working on copies leaves the caller's arrays untouched when a layout is rejected; map
        // holds old and new letters together for the gap and word scans.
        var map = cells.ToArray();
        var st = stars.ToArray();
        var fresh = new HashSet<int>();
        foreach (var t in placed) { map[t.Cell] = t.Letter; st[t.Cell] = t.Star; fresh.Add(t.Cell); }

        // Между фишками не должно быть пустых клеток
        int step = row ? 1 : Size;
        int from = placed.Min(t => t.Cell), to = placed.Max(t => t.Cell);
        // The scan runs over map, so existing letters may fill the gaps: tiles at 110 and 113 pass
        // if 111 and 112 are already occupied.
        if (placed.Count > 1) for (int c = from; c <= to; c += step)
            if (map[c] == ' ') return Err("Между фишками не должно быть пустых клеток");

        bool empty = cells.All(c => c == ' ');
        if (empty && !fresh.Contains(Center)) return Err("Первое слово — через центральную клетку");
        // Adjacency is tested against the original cells, so a new tile that touches only another
        // new tile does not count.
        if (!empty && !placed.Any(t => Neighbors(t.Cell).Any(n => cells[n] != ' ')))
            return Err("Слово должно примыкать к уже выложенным");

        // Все слова, которые ложатся на выложенные буквы: каждая фишка может
        // ещё продолжить старое слово в другую сторону. Новое слово — то, где
        // хотя бы одна клетка теперь занята.
        var found = new List<(int c, int d)>();
        // With one tile the main direction is unknown, so both directions are tried; with several
        // tiles, each one is tried along the main direction and across it.
        int dir = placed.Count > 1 ? step : 0;
        foreach (var t in placed)
        {
            if (dir == 0) { Add(t.Cell, 1); Add(t.Cell, Size); }
            else { Add(t.Cell, dir); Add(t.Cell, dir == 1 ? Size : 1); }
        }
        // Walks back to the first and forward to the last occupied cell through the given cell; a
        // run of one letter is not a word, and keying on start and direction stops the shared main
        // word from being added once per tile.
        void Add(int cell, int d)
        {
            int a = cell;
            while (Prev(a, d) is { } p && map[p] != ' ') a = p;
            int b = cell;
            while (Next(b, d) is { } n && map[n] != ' ') b = n;
            if (a != b && !found.Contains((a, d))) found.Add((a, d));
        }
        // Reached when a single tile has no occupied neighbour on map, which can only happen on
        // the first move, e.g. one lone tile on the centre.
        if (found.Count == 0) return Err("Нужно слово хотя бы из двух букв");

        int score = 0;
        var ws = new List<string>();
        foreach (var (start, d) in found)
        {
            var w = new StringBuilder();
            int sum = 0, mul = 1;
            int c = start;
            while (true)
            {
                w.Append(map[c]);
                // Star tiles score 0 even on a bonus square; bonuses apply only to cells placed in
                // this move, so old letters keep their face value.
                int pts = st[c] ? 0 : Points(map[c]);
                if (fresh.Contains(c)) switch (Bonus(c))
                {
                    case 'd': pts *= 2; break;
                    case 't': pts *= 3; break;
                    // Word multipliers compound, so a word covering a fresh D and a fresh T scores
                    // ×6; e.g. letters worth 1, 2 and 1, with the 2 on a fresh 'd' and a fresh 'T'
                    // elsewhere, give (1 + 4 + 1) * 3 = 18.
                    case 'D': mul *= 2; break;
                    case 'T': mul *= 3; break;
                }
                sum += pts;
                if (Next(c, d) is not { } n || map[n] == ' ') break;
                c = n;
            }
            string word = w.ToString();
            // One invalid word, main or crossing, rejects the whole move.
            if (!Words.Contains(word)) return Err("Нет такого слова: " + word.ToUpperInvariant());
            ws.Add(word);
            score += sum * mul;
        }
        // Bingo is added once per move, not once per word.
        if (placed.Count == RackSize) score += Bingo;
        return new(null, score, ws);
    }

    /// <summary>
    /// dir 1 moves along a row and any other value moves along a column; null means the step would
    /// leave the board, e.g. Prev(15, 1) is null because 15 starts row 1.
    /// </summary>
    private static int? Prev(int c, int dir)
        => dir == 1 ? (c % Size > 0 ? c - 1 : null) : (c >= Size ? c - Size : null);

    private static int? Next(int c, int dir)
        => dir == 1 ? (c % Size < Size - 1 ? c + 1 : null) : (c < Size * (Size - 1) ? c + Size : null);

    /// <summary>
    /// Yields only on-board orthogonal neighbours, so a corner cell has two and an edge cell three.
    /// </summary>
    private static IEnumerable<int> Neighbors(int c)
    {
        foreach (int d in new[] { 1, Size })
        {
            if (Prev(c, d) is { } a) yield return a;
            if (Next(c, d) is { } b) yield return b;
        }
    }

    protected override string? Apply(int p, BukvoedMove m)
    {
        // An off-turn move is refused with a message and changes nothing; a non-null return is an
        // error text, and null means the move was taken.
        if (p != Turn) return $"Ходит {Names[Turn]}";
        var rack = Racks[p];
        switch (m.Kind)
        {
            case BKind.Pass:
                Log = $"{Names[p]} пропускает ход";
                lastMove = new List<int>();
                return EndTurn(p, false);

            case BKind.Exchange:
                // Exchange needs at least RackSize tiles in the bag, the same threshold Bot checks
                // before choosing to exchange.
                if (Bag.Count < RackSize) return $"В мешке меньше {RackSize} фишек — менять нельзя";
                var swap = m.Swap.ToList();
                if (swap.Count == 0) return "Выбери фишки на обмен";
                var copy = rack.ToList();
                // Removing from a copy counts duplicates, so swapping two 'а' needs two on the
                // rack, and a failure leaves the real rack as it was.
                foreach (var l in swap) if (!copy.Remove(l)) return "Таких фишек у тебя нет";
                rack.Clear(); rack.AddRange(copy);
                // Drawing before the swapped tiles go back means the player cannot redraw the
                // tiles they just gave up.
                Draw(p);
                Bag.AddRange(swap);
                Log = $"{Names[p]} меняет {Sydatia.Core.Words.Plural(swap.Count, "фишку", "фишки", "фишек")}";
                lastMove = new List<int>();
                return EndTurn(p, false);
        }

        var left = rack.ToList();
        // A star tile uses up a '*' from the rack whatever letter it was given; this runs before
        // Evaluate, so an invalid move costs nothing.
        foreach (var t in m.Tiles)
            if (!left.Remove(t.Star ? '*' : t.Letter))
                return t.Star ? "У тебя нет звёздочки" : $"У тебя нет буквы {char.ToUpperInvariant(t.Letter)}";

        var res = Evaluate(Cells, StarAt, m.Tiles);
        if (res.Error != null) return res.Error;
        // Only now, after Evaluate has succeeded, do the live board and rack change.
        foreach (var t in m.Tiles) { Cells[t.Cell] = t.Letter; StarAt[t.Cell] = t.Star; }
        rack.Clear(); rack.AddRange(left);
        Scores[p] += res.Score;
        Draw(p);
        lastMove = m.Tiles.Select(t => t.Cell).ToList();
        lastWords = string.Join(", ", res.Words.Select(w => w.ToUpperInvariant()));
        Log = $"{Names[p]}: {lastWords} +{res.Score}" + (m.Tiles.Count == RackSize ? " — все семь фишек!" : "");
        Pause = 1200;
        // Any accepted placement counts as scoring even if it earned 0 points, so it resets the
        // scoreless counter.
        return EndTurn(p, true);
    }

    private string? EndTurn(int p, bool scored)
    {
        // The game ends when the mover has emptied their rack with the bag empty, or after 2 * N
        // scoreless turns in a row, e.g. four passes or exchanges with two players.
        scoreless = scored ? 0 : scoreless + 1;
        bool empty = Bag.Count == 0 && Racks[p].Count == 0;
        if (!empty && scoreless < 2 * N) { Turn = (p + 1) % N; return null; }
        // Every seat loses the points left on its rack, and the player who went out loses nothing;
        // scores can go negative, and all seats tied at the top are passed to Win.
        for (int q = 0; q < N; q++) Scores[q] -= Racks[q].Sum(Points);
        int best = Scores.Max();
        Win((empty ? $"{Names[p]} выложил последние фишки. " : "Все дважды пропустили ход. ")
            + "Итог: " + string.Join(", ", Enumerable.Range(0, N).OrderByDescending(q => Scores[q]).Select(q => $"{Names[q]} {Scores[q]}")),
            Enumerable.Range(0, N).Where(q => Scores[q] == best).ToArray());
        return null;
    }

    public override BukvoedMove? Bot(int p, Random rng)
    {
        if (p != Turn) return null;
        // The search is capped at about 700 ms of wall-clock time, but only once some move has
        // been found.
        var best = BestMove(Cells, StarAt, Racks[p], DateTime.UtcNow.AddMilliseconds(700));
        if (best != null) return new() { Kind = BKind.Place, Tiles = best };
        if (Bag.Count >= RackSize)
        {
            // Without a move, the bot trades its letters worth 4 or more points (stars excluded),
            // or its first tile if there are none, and passes when the bag is too small to
            // exchange.
            var junk = Racks[p].Where(c => c != '*' && Points(c) >= 4).ToList();
            return new() { Kind = BKind.Exchange, Swap = new string((junk.Count > 0 ? junk : [Racks[p][0]]).ToArray()) };
        }
        return new() { Kind = BKind.Pass };
    }

    /// <summary>
    /// Перебирает слова, начинающиеся в каждой клетке, перед которой пусто, и
    /// идёт по префиксам: достроить можно только то, что есть в Prefixes.
    /// Слово проверяется по словарю, только если хоть одна фишка в нём новая.
    /// Между старой буквой и новыми пустых клеток быть не может — так слово и
    /// пишется.
    /// </summary>
    public static List<PlacedTile>? BestMove(char[] Cells, bool[] StarAt, List<char> rack, DateTime until)
    {
        // The parameters named Cells and StarAt shadow the instance properties, so the search
        // reads only the arrays passed in; bestScore starts at -1 so a 0-point move can still be
        // chosen.
        bool empty = Cells.All(c => c == ' ');
        int bestScore = -1;
        List<PlacedTile>? best = null;
        var placed = new List<PlacedTile>();
        var left = rack.ToList();

        // Extends word from cell along dir, where a cell of -1 means the word ran off the board;
        // placed and left are shared and changed in place, and each addition is undone after the
        // recursive call, so they always match the current path.
        void Go(int cell, int dir, string word, bool touches)
        {
            if (cell < 0) { Check(word, touches); return; }
            // An existing letter is taken as it stands and makes the word touch the board, since
            // it joins an old tile.
            if (Cells[cell] != ' ')
            {
                var w = word + Cells[cell];
                if (!Prefixes.Contains(w)) return;
                Go(Next(cell, dir) ?? -1, dir, w, true);
                return;
            }
            // An empty cell ends the word here if no tile goes on it, so the word so far is
            // checked before trying to extend it.
            Check(word, touches);
            if (left.Count == 0) return;
            // The new tile counts as touching if it has an occupied neighbour, or if it sits on
            // the centre of an empty board, which is the first-move rule.
            bool touch = touches || Neighbors(cell).Any(n => Cells[n] != ' ') || empty && cell == Center;
            // Distinct avoids retrying identical tiles, and the ToList snapshot lets the loop body
            // remove and re-add entries of left; a star fans out into all 32 letters.
            foreach (char l in left.Distinct().ToList())
                foreach (char ch in l == '*' ? Letters.AsEnumerable() : new[] { l })
                {
                    var w = word + ch;
                    if (!Prefixes.Contains(w)) continue;
                    left.Remove(l);
                    placed.Add(new() { Cell = cell, Letter = ch, Star = l == '*' });
                    Go(Next(cell, dir) ?? -1, dir, w, touch);
                    placed.RemoveAt(placed.Count - 1);
                    left.Add(l);
                }
        }

        void Check(string word, bool touches)
        {
            // The cheap checks come first; only a full Evaluate catches crossing words, gaps and
            // the first-move rule, and the strict > keeps the earliest of moves with equal scores.
            if (placed.Count == 0 || word.Length < 2 || !touches || !Words.Contains(word)) return;
            var res = Evaluate(Cells, StarAt, placed);
            if (res.Error != null || res.Score <= bestScore) return;
            bestScore = res.Score;
            // placed keeps changing after this, so the best layout is copied tile by tile.
            best = placed.Select(t => new PlacedTile { Cell = t.Cell, Letter = t.Letter, Star = t.Star }).ToList();
        }

        foreach (int dir in new[] { 1, Size })
            for (int r = 0; r < Size; r++)
                for (int c = 0; c < Size; c++)
                {
                    // Past the deadline the search stops only if it has something to return;
                    // otherwise it runs to the end.
                    if (DateTime.UtcNow > until && best != null) return best;
                    // For dir 1, r is the row and c the column; vertically, r is the column and c
                    // the row, so each column is walked from top to bottom.
                    int cell = dir == 1 ? r * Size + c : c * Size + r;
                    // A word may only start where the previous cell is empty or off the board;
                    // otherwise it would be the tail of a longer run.
                    if (Prev(cell, dir) is { } prev && Cells[prev] != ' ') continue;
                    Go(cell, dir, "", false);
                }
        return best;
    }

    /// <summary>
    /// Each viewer sees only their own rack letters, and other seats show only tile counts; Stars
    /// lists the indices of the cells that hold star tiles.
    /// </summary>
    public override object View(int me) => new BukvoedView()
    {
        Cells = new string(Cells),
        Stars = Enumerable.Range(0, Cells.Length).Where(i => StarAt[i]).ToList(),
        Rack = new string(Racks[me].ToArray()),
        RackCounts = Racks.Select(r => r.Count).ToArray(),
        Bag = Bag.Count,
        Turn = Turn,
        Scores = Scores.ToArray(),
        LastMove = lastMove,
        LastWords = lastWords,
    };

    public override SeatInfo Seat(int i)
    {
        // Active is false for everyone once the game is finished, so then no seat shows the turn
        // badge.
        bool active = !Finished && Turn == i;
        return new SeatInfo
        {
            Sub = $"{Scores[i]} очк. · фишек {Racks[i].Count}",
            Badge = active ? "ходит" : null,
            BadgeColor = "#E9A93A",
            Active = active,
        };
    }

}
