using System.Text.Json;
using Sydatia.Core;

namespace Sydatia.Tests.Core;

/// <summary>Стол без сервера: партия из каталога, часы партии идут вручную, боты ходят как в BotLoop.</summary>
internal sealed class Table
{
    public readonly IGame Game;
    public DateTime Now = DateTime.UtcNow;
    private readonly Random rng;

    public Table(string id, int players, int option = 0, int seed = 1)
    {
        rng = new Random(seed);
        // Seats are named from "Игрок 1".
        Game = Games.Find(id)!.Create(Enumerable.Range(1, players).Select(i => "Игрок " + i).ToArray(), rng, null!, option);
        // Timed games read this clock, so tests move time by setting Now.
        Func<DateTime> clock = () => Now;
        switch (Game)
        {
            case Sydatia.Core.Boards.ChessGame chess: chess.Now = clock; break;
            case Sydatia.Core.Poker.PokerGame poker: poker.Clock = clock; break;
            case Sydatia.Core.Mafia.MafiaGame mafia: mafia.Clock = clock; break;
            case Sydatia.Core.Croc.CrocGame croc: croc.Clock = clock; break;
            case Sydatia.Core.Solo.AnagramGame anagram: anagram.Now = clock; break;
        }
    }

    /// <summary>Ход места seat в JSON, как его шлёт доска клиента; null — принят, иначе текст ошибки.</summary>
    public string? Move(int seat, object move) => Send(Game, seat, move);

    /// <summary>Ход в JSON для партии, собранной без каталога (позиция для проверки правила).</summary>
    public static string? Send(IGame game, int seat, object move) =>
        game.Move(seat, JsonSerializer.SerializeToElement(move, Protocol.Json));

    /// <summary>Вид партии для места seat, как его получает клиент.</summary>
    public T View<T>(int seat = 0) => (T)Game.View(seat);

    /// <summary>Один шаг цикла ботов для мест humans-и-дальше; false — никто не сходил и таймер ничего не изменил.</summary>
    public bool Step(int from = 0)
    {
        // The clock advances by the game's pause, never less than 100 ms, so timers always
        // progress.
        Now = Now.AddMilliseconds(Math.Max(Game.Pause, 100));
        // A timer that changes the game counts as the step, and no bot moves.
        if (Game.Tick()) return true;
        for (var i = from; i < Game.N; i++)
        {
            // The first seat that moves ends the step; a bot that reports an error fails the test.
            if (Game.BotMove(i, rng, out var error)) return true;
            Assert.True(error == null, $"бот {i} ошибся: {error}");
        }
        return false;
    }

    /// <summary>Боты играют за места from.. до конца партии; места до from не ходят.</summary>
    public void PlayOut(int from = 0, int maxSteps = 200_000)
    {
        // Counts consecutive steps with no change; after 5000 the loop stops and the caller checks
        // Finished.
        var idle = 0;
        for (var s = 0; s < maxSteps && !Game.Finished; s++)
        {
            if (Step(from)) idle = 0;
            else if (++idle > 5000) break;
        }
    }
}
