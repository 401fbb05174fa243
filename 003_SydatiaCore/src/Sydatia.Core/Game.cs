/*
 * Game is the base class for turn-based games with numbered seats. A subclass supplies Apply, Bot,
 * View and Seat. Do passes every move through Apply and raises Version only when the move is
 * accepted. Move decodes a JSON move first, and BotMove takes the bot's choice, before either
 * calls Do. Win and Draw end the game by filling Outcomes and Result.
 */
using System.Text.Json;

namespace Sydatia.Core;

public abstract class Game<TMove> : IGame where TMove : class
{
    /// <summary>
    /// Outcomes has one entry per seat. Only Win or Draw fill it, so until the game ends each entry
    /// keeps its default value.
    /// </summary>
    protected Outcome[] Outcomes;
    protected Game(string[] names)
    {
        Names = names;
        Outcomes = new Outcome[names.Length];
    }

    public string[] Names { get; }
    public int N => Names.Length;
    public bool Finished { get; protected set; }
    public int Version { get; private set; }
    public string Log { get; protected set; } = "";
    public string Result { get; protected set; } = "";
    public int Pause { get; protected set; } = 1000;

    public Outcome OutcomeOf(int seat) => Outcomes[seat];

    /// <summary>Применяет ход места <paramref name="seat"/>.</summary>
    protected abstract string? Apply(int seat, TMove m);

    /// <summary>Применяет ход. null — ход принят.</summary>
    public string? Do(int seat, TMove m)
    {
        if (Finished) return "Партия окончена";
        // Pause is reset to 1000 before Apply, so a move that changes Pause affects only itself. A
        // rejected move restores the previous value.
        int p = Pause;
        Pause = 1000;
        var err = Apply(seat, m);
        if (err != null) { Pause = p; return err; }
        Version++;
        return null;
    }

    /// <summary>Ход в виде JSON.</summary>
    public string? Move(int seat, JsonElement move)
    {
        TMove? m;
        // Malformed JSON and a JSON null both produce the same "Непонятный ход" reply.
        try { m = JsonSerializer.Deserialize<TMove>(move, Protocol.Json); }
        catch (JsonException) { return "Непонятный ход"; }
        return m is null ? "Непонятный ход" : Do(seat, m);
    }

    public abstract TMove? Bot(int seat, Random rng);
    public abstract object View(int seat);
    public abstract SeatInfo Seat(int seat);

    /// <summary>Один ход бота за это место. false — бот не может пойти (или партия окончена).</summary>
    public bool BotMove(int seat, Random rng, out string? error)
    {
        error = null;
        // When Bot returns null, BotMove returns false and leaves error null.
        if (Finished || Bot(seat, rng) is not { } m) return false;
        error = Do(seat, m);
        return error == null;
    }

    /// <summary>
    /// Names holds the same array the constructor received, so a rename is also visible to anyone
    /// else holding that array.
    /// </summary>
    public void Rename(int seat, string name) => Names[seat] = name;

    /// <summary>Таймер. true — что-то изменилось.</summary>
    public virtual bool Tick() => false;

    // ——————— общее

    /// <summary>Увеличивает версию при изменении состояния вне Do.</summary>
    protected void ForceVersion() => Version++;

    protected void Win(string result, params int[] winners)
    {
        Finished = true;
        Result = result;
        // Seats listed in winners win and all other seats lose. An empty winners list makes every
        // seat lose.
        for (int i = 0; i < N; i++) Outcomes[i] = winners.Contains(i) ? Outcome.Win : Outcome.Lose;
    }

    protected void Draw(string result)
    {
        Finished = true;
        Result = result;
        Array.Fill(Outcomes, Outcome.Draw);
    }

    /// <summary>
    /// On an empty list Pick returns default, which is null for reference types. Otherwise it
    /// returns a uniformly random element.
    /// </summary>
    protected static T? Pick<T>(IReadOnlyList<T> list, Random rng) => list.Count == 0 ? default : list[rng.Next(list.Count)];
}

/// <summary>
/// Plural picks the form by the last digits: 1 and 21 take one, 3 and 22 take few, and 11, 12, 13,
/// 5 and 0 take many.
/// </summary>
public static class Words
{
    /// <summary>Русское спряжение: 1 карта, 2 карты, 5 карт; числительное и слово в одной строке.</summary>
    public static string Plural(int n, string one, string few, string many) =>
        $"{n} {(n % 10 == 1 && n % 100 != 11 ? one : n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? few : many)}";

    public static string Cards(int n) => Plural(n, "карта", "карты", "карт");
    public static string CardsAcc(int n) => Plural(n, "карту", "карты", "карт");
}
