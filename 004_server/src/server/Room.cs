/*
 * Holds a table's seats, its current and previous game, durak series totals, and a game clock that
 * stops while any seat is reserved.
 */
using Sydatia.Core;
using Sydatia.Core.Durak;

namespace Sydatia.Server;

// Один сидящий за столом: человек (Conn != null) или бот (Conn == null). После разрыва связи
// место до ReservedUntil остаётся за ним — он может вернуться по ResumeToken.
internal sealed class Seat
{
    public string Name = "";
    public int Avatar;
    public int Color;
    public Conn? Conn;
    public Guid? ResumeToken;
    public DateTime? ReservedUntil;
    /// <summary>
    /// A reserved seat has no Conn but is not a bot, so bots do not play for an absent player.
    /// </summary>
    public bool IsBot => Conn == null && ReservedUntil == null;
}

internal sealed class Room
{
    public string Code = "";
    public int Option;
    public string GameId = Games.All[0].Id;
    public List<Seat> Seats = new();
    public IGame? Game;
    public IGame? Prev;
    public int[]? DurakSeriesWins;
    public bool DurakOpponentReplaced;
    public DateTime BotAt;
    private DateTime? waitingSince;
    private TimeSpan timeLost;

    public bool Playing => Game is { Finished: false };
    public Seat? Host => Seats.FirstOrDefault(s => s.Conn != null);
    public bool WaitingForPlayer => Seats.Any(s => s.ReservedUntil != null);

    /// <summary>
    /// Real time minus total waiting time, frozen at the moment a wait began.
    /// </summary>
    public DateTime GameTime() => (waitingSince ?? DateTime.UtcNow) - timeLost;

    /// <summary>
    /// A wait from 10:00:00 to 10:00:30 adds 30 seconds to timeLost once no seat is reserved and
    /// this runs again.
    /// </summary>
    public void UpdateClock()
    {
        var now = DateTime.UtcNow;
        if (WaitingForPlayer)
        {
            waitingSince ??= now;
            return;
        }

        if (waitingSince is { } since)
        {
            timeLost += now - since;
            waitingSince = null;
        }
    }

    public void ResetClock()
    {
        waitingSince = null;
        timeLost = TimeSpan.Zero;
    }
}
