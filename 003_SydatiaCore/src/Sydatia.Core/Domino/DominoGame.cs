using Sydatia.Core;

namespace Sydatia.Core.Domino;

public sealed class DominoGame : Game<DominoMove>
{
  public const int Limit = 101;
  public const int HandSize = 7;

  private readonly Random rng;
  private Tile must;              // первый класть костью N-N
  private int passes;
  private int round;
  private int steps;              // счётчик ходов за всю игру
  private int starter;            // кто получил право на первый ход следующего раунда
  private int origin;             // сколько костей приставлено к цепочке слева
  private int lastBy = -1;        // кто положил последнюю кость раунда (-1 — ещё не клали)
  private bool lastRight;         // на правый ли конец последняя
  private string roundResult = "";   // итог раунда для показа

  public DominoGame(string[] names, Random rng) : base(names)
  {
    // The set has 28 tiles and HandSize is 7, so four players take every tile and leave the bazaar
    // empty.
    if (N is < 2 or > 4) throw new ArgumentOutOfRangeException(nameof(names));
    this.rng = rng;
    Hands = Enumerable.Range(0, N).Select(_ => new List<Tile>()).ToArray();
    // In team mode there are two scores, one per side. Otherwise there is one score per player.
    Scores = new int[Teams ? 2 : N];
    Deal(first: true);
  }

  public List<Tile>[] Hands { get; }
  public List<Tile> Bazaar { get; } = [];
  public List<Tile> Chain { get; } = [];     // цепочка; пустая — первый ход
  public int[] Scores { get; }               // одно на сторону
  public bool Teams => N == 4;
  public int Turn { get; private set; }
  public bool RoundOver { get; private set; }

  // 2×2 сидят напротив
  private int SideOf(int p) => Teams ? p % 2 : p;

  /// <summary>
  /// Side is 0 or 1 in team mode, and the partner sits at side + 2.
  /// </summary>
  private string SideName(int side) => Teams ? Names[side] + " и " + Names[side + 2] : Names[side];

  // --- круг ---------------------------------------------------------------

  private void Deal(bool first)
  {
    // Incremented once per call, even when the first deal is reshuffled.
    round++;
    // В первом раунде начинают с дубля; если дублей ни у кого нет —
    // раздача неудачная, тасуем заново.
    do
    {
      var bones = new List<Tile>();
      // a ≤ b yields each tile once, 28 in all.
      for (int a = 0; a <= 6; a++)
        for (int b = a; b <= 6; b++) bones.Add(new Tile(a, b));
      // Fisher-Yates
      for (int i = bones.Count - 1; i > 0; i--)
      {
        int j = rng.Next(i + 1);
        (bones[i], bones[j]) = (bones[j], bones[i]);
      }

      foreach (var h in Hands) h.Clear();
      for (int p = 0; p < N; p++)
        Hands[p].AddRange(bones.Skip(p * HandSize).Take(HandSize));
      Bazaar.Clear();
      // The rest goes to the bazaar: 14 tiles for two players, 7 for three, none for four.
      Bazaar.AddRange(bones.Skip(N * HandSize));

      Chain.Clear();
      origin = 0;
      passes = 0;
      RoundOver = false;

      if (first)
      {
        // Младший из дублей на руках: 1-1, 2-2, …, 6-6, а 0-0 — последним.
        must = new[] { 1, 2, 3, 4, 5, 6, 0 }.Select(v => new Tile(v, v))
          .FirstOrDefault(t => Hands.Any(h => h.Contains(t)));
      }
      else
      {
        must = null;
        Turn = starter;         // определён в конце прошлого раунда
        break;
      }
    } while (must == null);
    // must is null only in later rounds. Those rounds set Turn from starter above.
    if (must != null)
      Turn = Array.FindIndex(Hands, h => h.Contains(must));

    Log = must != null ? $"{Names[Turn]} начинает с {must}" : $"Раунд {round}: начинает {Names[Turn]}";
  }

  // --- цепочка -------------------------------------------------------------

  private int Left => Chain[0].A;
  /// <summary>
  /// Tiles are stored so neighbours match, which makes Chain[0].A and Chain[^1].B the open ends.
  /// This is only valid on a non-empty chain.
  /// </summary>
  private int Right => Chain[^1].B;

  public bool Fits(Tile t)
  {
    // On an empty chain, only the required double fits. If there is none, any tile fits.
    if (Chain.Count == 0) return must == null || t.Same(must);
    return t.Has(Left) || t.Has(Right);
  }

  public bool CanPlay(int p) => Hands[p].Any(Fits);

  // --- ходы ----------------------------------------------------------------

  protected override string? Apply(int p, DominoMove m)
  {
    // Next is accepted from any seat, before the turn check.
    if (m.Kind == DKind.Next)
    {
      if (!RoundOver) return "Раунд ещё идёт";
      Deal(first: false);
      return null;
    }
    if (RoundOver) return "Раунд окончен — жми «Дальше»";
    if (p != Turn) return "Ходит " + Names[Turn];

    switch (m.Kind)
    {
      case DKind.Draw:
        if (CanPlay(p)) return "Есть чем ходить";
        if (Bazaar.Count == 0) return "Базар пуст";
        // Turn is not advanced, so the same player may draw again until a tile fits.
        Hands[p].Add(Bazaar[^1]);
        Bazaar.RemoveAt(Bazaar.Count - 1);
        Log = Names[p] + " берёт с базара";
        Pause = 450;    // успеть увидеть, что взял с базара
        steps++;
        return null;

      case DKind.Pass:
        if (CanPlay(p)) return "Есть чем ходить";
        if (Bazaar.Count > 0) return "Сначала возьми с базара";
        Log = Names[p] + ": пас";
        steps++;
        // passes is reset by every play. N passes in a row mean nobody can move (a "fish").
        if (++passes >= N) EndRound(-1);
        else Turn = (Turn + 1) % N;
        return null;

      default:  // сыграть кость
        var t = Hands[p].FirstOrDefault(t => t.Same(new Tile(m.A, m.B)));
        if (t == null) return "Такой кости у тебя нет";
        if (!Fits(t))
          return must != null && Chain.Count == 0 ? $"Начинают с {must}" : "Не подходит ни к одному концу";

        // К выбранному концу не подходит — кладём к другому.
        bool right = m.Right;
        // Fits guaranteed at least one end matches, so switching always lands on a matching end.
        if (Chain.Count > 0 && !(right ? t.Has(Right) : t.Has(Left))) right = !right;

        Hands[p].Remove(t);
        if (Chain.Count == 0) Chain.Add(t);
        else if (right)
          Chain.Add(t.A == Right ? t : new Tile(t.B, t.A));     // левый конец к правому
        else
        {
          Chain.Insert(0, t.B == Left ? t : new Tile(t.B, t.A)); // правый конец к левому
          // origin is the index of the round's first tile within Chain.
          origin++;             // приставили слева
        }
        must = null;
        passes = 0;
        lastBy = p;
        lastRight = right;
        Log = $"{Names[p]} кладёт {t}";
        steps++;
        Pause = 900;    // ход нужно успеть увидеть
        if (Hands[p].Count == 0) EndRound(p);
        else Turn = (Turn + 1) % N;
        return null;
    }
  }

  // Очки на руках; одинокий 0-0 стоит 25.
  private int HandPoints(IEnumerable<int> seats)
  {
    var tiles = seats.SelectMany(s => Hands[s]).ToList();
    // A side holding only 0-0 scores 25 instead of 0.
    return tiles.Count == 1 && tiles[0].Pips == 0 ? 25 : tiles.Sum(t => t.Pips);
  }

  // Места одной стороны.
  private IEnumerable<int> SeatsOf(int side) => Enumerable.Range(0, N).Where(p => SideOf(p) == side);

  private void EndRound(int winner)
  {
    RoundOver = true;
    int sides = Scores.Length;
    var total = Enumerable.Range(0, sides).Select(s => HandPoints(SeatsOf(s))).ToArray();

    int winSide;
    if (winner >= 0)
    {
      // Вышел — соперники записывают очки со своих рук
      winSide = SideOf(winner);
      roundResult = SideName(winSide) + (Teams ? " выходят" : " выходит") + "!";
    }
    else
    {
      // Рыба: выигрывает сторона с наименьшими очками (при равенстве — никто).
      int min = total.Min();
      // Example: totals [12, 12] give winSide -1, so nobody scores.
      winSide = total.Count(x => x == min) == 1 ? Array.IndexOf(total, min) : -1;
      roundResult = winSide >= 0 ? $"Рыба! Меньше всех у {SideName(winSide)}" : "Рыба! Поровну — никто не пишет";
    }

    // Что записали — отдельной строкой, чтобы было видно и при победе, и при рыбе
    var scored = new List<string>();
    for (int s = 0; s < sides; s++)
      if (winSide >= 0 && s != winSide) { Scores[s] += total[s]; scored.Add($"{SideName(s)} +{total[s]}"); }
    if (scored.Count > 0) roundResult += " · " + string.Join(", ", scored);

    // Следующий раунд начинает вышедший, а при рыбе — у кого меньше очков на руках.
    starter = winner >= 0 ? winner : Enumerable.Range(0, N).OrderBy(p => HandPoints([p])).First();

    Log = roundResult;
    Pause = 4000;
    // Any side reaching Limit (101) ends the game. If every side reached it, the result is a draw.
    var goats = Enumerable.Range(0, sides).Where(s => Scores[s] >= Limit).ToList();
    if (goats.Count == 0) return;

    // Набравшие Limit — козлы, игра окончена.
    int[] survivors = Enumerable.Range(0, N).Where(p => !goats.Contains(SideOf(p))).ToArray();
    string names = string.Join(", ", goats.Select(SideName));
    if (survivors.Length == 0) Draw($"Все перевалили за {Limit} — все козлы!");
    else Win(names + " — " + (goats.Count > 1 || Teams ? "козлы" : "козёл") + "! 🐐", survivors);
  }

  // --- бот -----------------------------------------------------------------

  public override DominoMove? Bot(int p, Random r)
  {
    if (RoundOver) return new DominoMove { Kind = DKind.Next };
    if (p != Turn) return null;

    var legal = Hands[p].Where(Fits).ToList();
    if (legal.Count == 0) return new DominoMove { Kind = Bazaar.Count > 0 ? DKind.Draw : DKind.Pass };

    // Сначала сбрасываем дубли и тяжёлые — с руки.
    var t = legal.OrderByDescending(x => (x.Double ? 10 : 0) + x.Pips + r.NextDouble()).First();
    // Plays right only when the tile fits there. If it fits both ends, a coin flip decides.
    bool side = Chain.Count > 0 && t.Has(Right) && (!t.Has(Left) || r.Next(2) == 0);
    return new DominoMove { Kind = DKind.Play, A = t.A, B = t.B, Right = side };
  }

  // --- представление -------------------------------------------------------

  public override object View(int me) => new DominoView
  {
    Hand = Hands[me].ToList(),
    Counts = Hands.Select(h => h.Count).ToArray(),
    Chain = Chain.ToList(),
    Bazaar = Bazaar.Count,
    Turn = Turn,
    RoundOver = RoundOver,
    Scores = Scores.ToArray(),
    Teams = Teams,
    Must = Chain.Count == 0 ? must : null,
    Hands = RoundOver ? Hands.Select(h => h.ToList()).ToArray() : null,
    RoundResult = RoundOver ? roundResult : "",
    Round = round,
    Steps = steps,
    LastBy = lastBy,
    LastRight = lastRight,
    Origin = origin,
  };

  public override SeatInfo Seat(int i)
  {
    // No seat is shown as moving between rounds or after the game.
    bool active = !Finished && !RoundOver && Turn == i;
    string sub = Teams ? $"команда: {Scores[SideOf(i)]}" : $"очки: {Scores[i]}";
    return new SeatInfo { Sub = sub, Badge = active ? "ходит" : null, BadgeColor = "#E9A93A", Active = active };
  }

  // --- диагностика ---------------------------------------------------------

  public int TilesInPlay => Hands.Sum(h => h.Count) + Bazaar.Count + Chain.Count;

  // Сколько разных костей в игре — должно быть 28.
  public int DistinctTiles => Hands.SelectMany(h => h).Concat(Bazaar).Concat(Chain)
                              .Select(t => Math.Min(t.A, t.B) * 7 + Math.Max(t.A, t.B))
                              .Distinct().Count();
}
