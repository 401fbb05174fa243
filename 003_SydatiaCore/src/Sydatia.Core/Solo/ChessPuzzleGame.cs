/*
 * Loads mate-in-one and mate-in-two positions from an embedded text resource, picks one according
 * to the option, and plays it against the solver. Each solver move is checked by an exhaustive
 * search (Wins, MateWithin) against Left, the number of solver moves still allowed. A mating move
 * wins. Otherwise Left drops by one and Defend plays the reply that leaves the fewest winning
 * continuations. Giving up reveals the first winning move the search finds, and PuzzleView carries
 * the position, last move and legal moves to the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Sydatia.Core.Boards;

namespace Sydatia.Core.Solo;

public sealed class PuzzleView : SoloView
{
    public int[] Cells { get; set; } = [];
    public int Turn { get; set; }
    public int Side { get; set; }
    public int MateIn { get; set; }
    public int Left { get; set; }
    public List<BoardMove> Legal { get; set; } = [];
    /// <summary>
    /// -1 means no move has been shown yet, matching the game's initial lastFrom and lastTo.
    /// </summary>
    public int LastFrom { get; set; } = -1;
    public int LastTo { get; set; } = -1;
    public bool Check { get; set; }
    public string Answer { get; set; }
}

/// <summary>Шахматные задачи на мат в один или два хода.
/// Соперник отвечает ходом, после которого решить труднее всего.</summary>
public sealed class ChessPuzzleGame : SoloGame<BoardMove>
{
    public static readonly string[] Options = ["Задача дня", "Мат в 1 ход", "Мат в 2 хода"];
    public readonly ChessGame Pos;
    public int Left { get; private set; }
    public readonly int MateIn, Side;

    private string answer;
    /// <summary>
    /// A piece's index here is its cell code: 0 empty, 1 pawn through 6 king. White (uppercase)
    /// pieces are positive and black ones negative, so 'N' is 2 and 'q' is -5.
    /// </summary>
    private const string Letters = ".pnbrqk";
    private static List<(string Board, int Turn, int MateIn)> all;
    public static List<(string Board, int Turn, int MateIn)> All => all ??= Load();

    private static List<(string Board, int Turn, int MateIn)> Load()
    {
        using var s = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Sydatia.Core.Solo.puzzles.txt");
        using var r = new StreamReader(s);
        var list = new List<(string, int, int)>();
        // Each line is a 64-character board, a side ("w" gives 0, anything else gives 1) and a
        // mate count. Lines without three fields or without a 64-character board are skipped.
        while (r.ReadLine() is { } line)
        {
            var p = line.Split(' ');
            if (p.Length == 3 && p[0].Length == 64)
                list.Add((p[0], p[1] == "w" ? 0 : 1, int.Parse(p[2])));
        }
        return list;
    }

    public ChessPuzzleGame(string[] names, Random rng, int option) : this(names, DayOr(option, rng, 0), option) { }

    private ChessPuzzleGame(string[] names, (Random, string) d, int option) : this(names, Pick(d.Item1, option), d.Item2) { }

    private static (string, int, int) Pick(Random rng, int option)
    {
        // Option 0 draws from every puzzle; options 1 and 2 equal the mate count they filter on.
        var pool = option == 0 ? All : All.Where(p => p.MateIn == option).ToList();
        return pool[rng.Next(pool.Count)];
    }

    private int lastFrom = -1, lastTo = -1;

    public ChessPuzzleGame(string[] names, (string Board, int Turn, int MateIn) p, string daily = null) : base(names, daily)
    {
        Pos = new ChessGame(Parse(p.Board), p.Turn);
        Side = p.Turn;
        // Side stays the solver's colour for the whole game, while Left counts down.
        MateIn = Left = p.MateIn;
    }

    public static int[] Parse(string board)
    {
        return board.Select(c =>
            Letters.IndexOf(char.ToLowerInvariant(c)) * (char.IsUpper(c) ? 1 : -1)).ToArray();
    }

    public static string Write(int[] cells) => new(cells.Select(x =>
        x == 0 ? '.' : x > 0 ? char.ToUpperInvariant(Letters[x]) : Letters[-x]).ToArray());

    /// <summary>Есть ли ход, после которого мат ставится не более чем за n ходов.</summary>
    public static bool MateWithin(ChessGame g, int n)=>
        g.Legal().Any(m=>Wins(g,m,n));
    /// <summary>
    /// Plays m and returns whether the side to move is now mated or, for n greater than 1, whether
    /// every reply still leaves a mate within n-1.
    /// </summary>
    public static bool Wins(ChessGame g, BoardMove m, int n)
    {
        var u=g.Push(m);try{
        // Without check there can be no mate, so the move-list generation is skipped.
        if(n==1&&!g.InCheck(g.Turn))return false;   // не шах — не мат
        var l=g.Legal();
        // No replies: mate if in check, stalemate (false) otherwise.
        if(l.Count==0)return g.InCheck(g.Turn);
        if(n==1)return false;                       // иначе король ходит куда-нибудь
        foreach(var r in l) { 
            // Each reply is tried and undone. A single reply that escapes makes m fail.
            var u2=g.Push(r);var ok=MateWithin(g,n-1);g.Pop(u2);
            if(!ok)return false;
        }return true;
        }finally{g.Pop(u);}
    }

    /// <summary>Все ходы, после которых мат ставится не более чем за n ходов.</summary>
    public static List<BoardMove> Keys(ChessGame g, int n) =>
        g.Legal().Where(m => Wins(g, m, n)).ToList();

    // Ответ соперника: ход, после которого у решающего меньше всего выигрывающих продолжений.
    private BoardMove Defend()
    {
        // Tries every reply and counts the solver's winning moves against the already decremented
        // Left, keeping the first reply with the strictly smallest count. This is only reached
        // after a non-mating move, so at least one reply exists and r is set.
        BoardMove r = null; var m = int.MaxValue;
        foreach (var b in Pos.Legal())
        {
            var u = Pos.Push(b);
            var k = Keys(Pos, Left).Count;
            Pos.Pop(u);
            if (k < m) { m = k; r = b; }
        }
        return r;
    }

    protected override string Apply(int seat, BoardMove m)
    {
        // From == -1 marks giving up. The answer shown is the first key at the current Left, or
        // none if the search finds none.
        if (m.From == -1)       // сдался — показываем ответ
        {
            var k = Keys(Pos, Left).FirstOrDefault();
            this.answer = k == null ? null : ChessGame.Sq(k.From) + "–" + ChessGame.Sq(k.To);
            Log = "Сдался"; Finish(false, answer == null ? "Задача не решена" : "Верный ход: " + answer);
            return null;
        }
        // A request without a promotion piece defaults to 5, the queen's code.
        var me = Pos.Legal().FirstOrDefault(x => x.From == m.From && x.To == m.To
            && (x.Promo == 0 || x.Promo == (m.Promo == 0 ? 5 : m.Promo)));
        if (me == null) return "Так ходить нельзя";
        // A legal move that fails the search is refused without being counted or played.
        if (!Wins(Pos, me, Left))
            return Left == 1 ? "Это не мат — ищи дальше" : "Не то — так мат в " + Words.Plural(Left, "ход", "хода", "ходов") + " не поставить";
        Count(); Pos.Push(me);
        var (f, t) = (me.From, me.To);
        lastFrom = f; lastTo = t;
        // Wins rules out stalemate, so having no replies here means mate. Moves is 1 if the very
        // first move mated.
        if (Pos.Legal().Count == 0) { Log = "Мат!"; Finish(true, Moves == 1 ? "Мат с первого хода" : "Мат!"); return null; }
        // Decremented before Defend so that the reply is judged by the moves left. In a mate in 2,
        // a correct first move leaves Left at 1, and Defend picks the reply with the fewest
        // mate-in-one keys.
        Left--;
        var d = Defend();
        Pos.Push(d);
        (f, t) = (d.From, d.To);
        lastFrom = f; lastTo = t;
        Log = $"Соперник: {ChessGame.Sq(d.From)}–{ChessGame.Sq(d.To)}. Дожимай!";
        Pause = 600;
        return null;
    }

    /// <summary>Бот: обычно делает ключевой ход, изредка сдаётся.</summary>
    public override BoardMove Bot(int seat, Random rng) =>
        rng.Next(5) != 0 ? Keys(Pos, Left).FirstOrDefault() : new BoardMove { From = -1 };

    /// <summary>
    /// Legal is emptied once the game is over so the client offers no moves.
    /// </summary>
    public override object View(int me) => Fill(new PuzzleView
    {
        Cells = Pos.Cells.ToArray(),
        Turn = Pos.Turn,
        Side = Side,
        MateIn = MateIn,
        Left = Left,
        Legal = Finished ? [] : Pos.Legal(),
        LastFrom = lastFrom,
        LastTo = lastTo,
        Check = Pos.InCheck(Pos.Turn),
        Answer = answer,
    });
}
