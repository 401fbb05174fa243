using System;
using System.Text.Json;

namespace Sydatia.Core;

public enum Outcome { None, Win, Lose, Draw }

/// <summary>
/// Seats are numbered 0 to N - 1. The board games here reject any N other than 2 in their
/// constructors.
/// </summary>
public interface IGame {
    int N { get; }
    string Log { get; }
    bool Finished { get; }
    string Result { get; }                 // заголовок экрана результата, пока идёт — пусто
    Outcome OutcomeOf(int seat);
    int Version { get; }                   // растёт на каждом изменении
    int Pause { get; }                     // миллисекунды, которые показываем ход перед следующим ботовым

    /// <param name="move">Ход в JSON того игрока, который его делает.</param>
    string? Move(int seat, JsonElement move);
    bool BotMove(int seat, Random rng, out string error);
    object View(int seat);
    SeatInfo Seat(int seat);
    void Rename(int seat, string name);
    bool Tick();
}
