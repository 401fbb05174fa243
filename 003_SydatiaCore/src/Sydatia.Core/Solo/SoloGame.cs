namespace Sydatia.Core.Solo;

/// <summary>Общее для видов одиночных игр: время, ходы, счёт.</summary>
public class SoloView
{
    public int Secs { get; set; }
    public bool Running { get; set; }
    public int Moves { get; set; }
    public int Score { get; set; }
    public string? Daily { get; set; }
    public bool Won { get; set; }
    public bool Helped { get; set; }
    public int Limit { get; set; }
}

/// <summary>Одиночные игры: часы, счёт ходов и конец партии.</summary>
public abstract class SoloGame<TMove> : Game<TMove>
    where TMove : class
{
    DateTime? start, end;
    /// <summary>Источник текущего времени.</summary>
    public Func<DateTime> Now = () => DateTime.UtcNow;

    public int Moves { get; protected set; }
    public int Score { get; protected set; }
    public string? Daily { get; }
    public bool Helped { get; protected set; }

    protected SoloGame(string[] names, string? daily = null) : base(names) { Daily = daily; }

    /// <summary>
    /// The clock starts at the first counted move or at Finish, and stops at Finish. Before that
    /// Secs is 0.
    /// </summary>
    public int Secs => start is null ? 0 : (int)((end ?? Now()) - start.Value).TotalSeconds;

    protected void StartClock() => start ??= Now();
    protected void Count() { start ??= Now(); Moves++; }
    protected void Finish(bool won, string result)
    {
        start ??= Now();
        end = Now();
        // Only seat 0 exists, so a win lists seat 0 and a loss lists no winners.
        Win(result, won ? [0] : Array.Empty<int>());
    }

    protected T Fill<T>(T v) where T : SoloView
    {
        v.Secs = Secs;
        v.Running = start is not null && end is null;
        v.Moves = Moves;
        v.Score = Score;
        v.Daily = Daily;
        // Won is read from seat 0, only after the game has finished.
        v.Won = Finished && Outcomes[0] == Outcome.Win;
        v.Helped = Helped;
        return v;
    }

    /// <summary>У одиночной игры места не различаются.</summary>
    public override SeatInfo Seat(int i) => new();

    /// <summary>Сегодняшний день для игры дня.</summary>
    public static string Today => DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>Зерно случайности из дня: в один день выходит одна и та же игра.</summary>
    public static int Seed(string day) => int.Parse(day.Replace("-", ""));

    /// <summary>На обычном варианте случайность своя, на дневном – от сегодняшнего числа.</summary>
    public static (Random Rng, string? Daily) DayOr(int option, Random rng, int dailyOption = 0)
    {
        // Only the daily option uses the day's seed. Every other option keeps the caller's random
        // source.
        if (option != dailyOption) return (rng, null);
        var day = Today;
        return (new Random(Seed(day)), day);
    }
}
