/*
 * Turns each client's JSON command into changes to rooms, seats and games, then pushes each seat
 * its own state view. Process handles resume, create and join before any seat is needed, then
 * seated commands: host-only lobby actions and moves. It returns an error text, or null on
 * success. Disconnect and ReplaceWithBot either keep a playing seat reserved for reconnection or
 * turn it into a bot. BotLoop expires reservations, ticks games and lets bots move. Broadcast
 * resets BotAt each time, so a bot waits the game's Pause after every pushed state.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Sydatia.Core;
using Sydatia.Core.Durak;

namespace Sydatia.Server;

public sealed partial class GameServer
{
    // Если переменная окружения задана, боты допускаются во все игры.
    private static readonly bool TestBots = Environment.GetEnvironmentVariable("SYDATIA_AUTOSTART") != null;

    // Одна строка JSON не длиннее 8192 символов.
    private const int MaxLine = 8192;

    private readonly SemaphoreSlim downloads = new(8);

    /// <summary>
    /// Reads one char at a time so nothing past the newline is consumed. A line of exactly 8192
    /// chars plus '\n' passes, but the 8193rd char throws InvalidDataException. End of stream
    /// returns null, and any partial line is lost.
    /// </summary>
    private static async Task<string?> ReadLine(StreamReader r)
    {
        var sb = new StringBuilder();
        var buf = new char[1];
        while (await r.ReadAsync(buf, 0, 1) == 1)
        {
            if (buf[0] == '\n') return sb.ToString();
            if (sb.Length >= MaxLine) throw new InvalidDataException();
            sb.Append(buf[0]);
        }
        return null;
    }

    private string? Process(Conn c, ClientMsg m)
    {
        // Resume needs no current seat, a token, an existing room code and a game still in
        // progress. The seat found by token must also have an unexpired reservation.
        if (m.T == "resume")
        {
            if (c.Room != null) return "Ты уже за столом";
            if (!(m.ResumeToken != null && rooms.TryGetValue(m.Code ?? "", out var resumed) && resumed.Playing))
                return "Партия уже недоступна";
            var seat = resumed.Seats.Find(s => s.ResumeToken == m.ResumeToken);
            if (seat == null || seat.ReservedUntil <= DateTime.UtcNow)
                return "Место больше не зарезервировано";
            // Detaches and closes a still-attached connection so only the new Conn writes for this
            // seat.
            if (seat.Conn is { } old)
            {
                old.Room = null;
                old.Seat = null;
                old.Close();
            }
            seat.Conn = c;
            // Clearing the reservation makes the seat human again and may end WaitingForPlayer, so
            // the Broadcast below restarts the game clock.
            seat.ReservedUntil = null;
            c.Room = resumed;
            c.Seat = seat;
            Broadcast(resumed);
            return null;
        }

        if (m.T is "create" or "join")
        {
            if (c.Room != null) return "Ты уже за столом";
            // CleanName returns null for empty input, so a name made only of spaces or control
            // chars is refused.
            var name = CleanName(m.Name);
            if (name == null) return "Введи имя";
            Room r;
            if (m.T == "create")
            {
                // With an unknown game id the room keeps its default GameId and option 0.
                r = new Room { Code = NewCode() };
                if (Games.Find(m.Game) is { } g)
                {
                    r.GameId = g.Id;
                    r.Option = OptionOf(g, m.Option);
                }
                rooms[r.Code] = r;
            }
            else
            {
                // Codes are trimmed and upper-cased, so "abcd " finds room "ABCD".
                var code = m.Code?.Trim().ToUpperInvariant() ?? "";
                if (!rooms.TryGetValue(code, out r!)) return "Стол не найден";
                if (r.Playing) return "Там уже идёт партия, подожди конца";
                if (r.Seats.Count >= Protocol.MaxSeats) return "Стол полный";
                // Only joining checks for duplicate names, because a new room has no seats yet.
                if (r.Seats.Any(s => s.Name == name)) return "Такое имя за столом уже есть";
            }
            // Each seat gets a fresh ResumeToken. Avatar and color are clamped into range rather
            // than rejected.
            var seat = new Seat
            {
                Name = name,
                Conn = c,
                ResumeToken = Guid.NewGuid(),
                Avatar = Math.Clamp(m.Avatar, 0, Protocol.AvatarCount - 1),
                Color = Math.Clamp(m.Color, 0, Protocol.ColorCount - 1)
            };
            r.Seats.Add(seat);
            // A finished game moves to Prev and seats still reserved for absent players are
            // dropped, so the newcomer lands in a plain lobby.
            ToLobby(r);
            c.Room = r;
            c.Seat = seat;
            Broadcast(r);
            return null;
        }

        // Every other command needs a seat. Its index i is the player number the game sees.
        var room = c.Room;
        if (room == null || c.Seat == null) return "Сначала сядь за стол";
        var i = room.Seats.IndexOf(c.Seat);
        // Host is the first connected seat, so hosting passes on when that player leaves.
        var isHost = room.Host == c.Seat;
        var info = Games.Find(room.GameId)!;
        switch (m.T)
        {
            case "leave":
                // Passing leaving:true makes an in-game seat a bot at once instead of reserving
                // it.
                Disconnect(c, leaving: true);
                c.Close();
                return null;
            case "addBot":
                if (!isHost) return "Ботов добавляет создатель стола";
                if (room.Playing) return "Партия уже идёт";
                if (!info.Bots && !TestBots) return $"В «{info.Name}» играют только люди";
                // The cap is the smaller of the protocol seat limit and the game's maximum.
                if (room.Seats.Count >= Math.Min(Protocol.MaxSeats, info.Max)) return $"В «{info.Name}» больше {info.Max} не садятся";
                room.Seats.Add(new Seat
                {
                    Name = "Бот " + BotNames.First(n => room.Seats.All(s => s.Name != "Бот " + n)),
                    Avatar = rng.Next(Protocol.AvatarCount),
                    Color = rng.Next(Protocol.ColorCount)
                });
                ToLobby(room);
                Broadcast(room);
                return null;
            case "kick":
                if (!isHost) return "Убирать ботов может создатель стола";
                if (room.Playing) return "Партия уже идёт";
                // The seat index comes from the client and must point at an existing bot.
                if (m.Seat < 0 || m.Seat >= room.Seats.Count || !room.Seats[m.Seat].IsBot)
                    return "Убрать можно только бота";
                room.Seats.RemoveAt(m.Seat);
                ToLobby(room);
                Broadcast(room);
                return null;
            case "pick":
                if (!isHost) return "Игру выбирает создатель стола";
                if (room.Playing) return "Сначала доиграйте";
                if (Games.Find(m.Game) is not { } g)
                    return "Нет такой игры";
                ToLobby(room);
                // Switching games drops Prev so the new game is not seeded from another game's
                // result.
                if (room.GameId != g.Id) room.Prev = null;
                room.GameId = g.Id;
                room.Option = OptionOf(g, m.Option);
                Broadcast(room);
                return null;
            case "start":
                if (!isHost) return "Начинает создатель стола";
                if (room.WaitingForPlayer)
                    return "Ждём возвращения игрока";
                // Games in the "solo" group may be restarted while still in progress.
                if (room.Playing && info.Group != "solo") return "Партия уже идёт";
                if (room.Seats.Count < info.Min || room.Seats.Count > info.Max)
                    return info.Min == info.Max ? $"В «{info.Name}» играют ровно {info.Players}" : $"В «{info.Name}» играют {info.Players}";
                if (!info.Bots && !TestBots && room.Seats.Any(s => s.IsBot)) return $"В «{info.Name}» играют только люди — убери ботов";
                // The previous game seeds the new one only if its player count matches. For
                // example, 3 seats and a previous N of 4 pass null.
                var prev = room.Game ?? room.Prev;
                var opponentReplaced = room.DurakOpponentReplaced;
                var lastDurak = room.Game as DurakGame;
                // A durak series continues only when a finished durak is still in Game, meaning
                // start was pressed without returning to the lobby, and no opponent was replaced.
                // Otherwise the series resets to null.
                var durak = lastDurak is { Finished: true } && !opponentReplaced ? lastDurak : null;
                room.Game = info.Create(room.Seats.Select(s => s.Name).ToArray(), rng,
                    prev is { N: var n } && n == room.Seats.Count ? prev : null, room.Option);
                room.DurakSeriesWins = durak == null ? null : CountDurakWins(durak, room.DurakSeriesWins);
                room.DurakOpponentReplaced = false;
                // The clock is zeroed and the room's GameTime method is handed to timed games, so
                // their time stands still while a player is awaited.
                room.ResetClock();
                switch (room.Game)
                {
                    case Sydatia.Core.Boards.ChessGame chess: chess.Now = room.GameTime; break;
                    case Sydatia.Core.Poker.PokerGame poker: poker.Clock = room.GameTime; break;
                    case Sydatia.Core.Mafia.MafiaGame mafia: mafia.Clock = room.GameTime; break;
                    case Sydatia.Core.Croc.CrocGame croc: croc.Clock = room.GameTime; break;
                }
                room.Prev = null;
                Broadcast(room);
                return null;
            case "lobby":
                if (!isHost) return "В комнату возвращает создатель стола";
                ToLobby(room);
                Broadcast(room);
                return null;
            case "move":
                if (room.Game is not { } gm) return "Партия не начата";
                if (room.WaitingForPlayer)
                    return "Ждём возвращения игрока";
                if (m.Move is not { } mv) return "Нет хода";
                // The game returns an error text for an illegal move and null when it is accepted.
                if (gm.Move(i, mv) is { } bad) return bad;
                Broadcast(room);
                return null;
            default:
                return "Непонятная команда";
        }
    }

    /// <summary>
    /// An out-of-range option falls back to 0; for example, option 5 with OptionCount 3 gives 0.
    /// </summary>
    private static int OptionOf(GameInfo g, int option) => option >= 0 && option < g.OptionCount ? option : 0;

    // Возврат в комнату: законченная партия запоминается, зарезервированные места освобождаются.
    private static void ToLobby(Room r)
    {
        if (r.Game is { Finished: true })
            r.Prev = r.Game;
        // An unfinished game is thrown away here, not kept in Prev.
        r.Game = null;
        r.Seats.RemoveAll(s => s.ReservedUntil != null);
    }

    private void Disconnect(Conn c, bool leaving = false)
    {
        // Unlinking the Conn first turns a second call for the same connection into a no-op.
        if (c.Room is not { } r || c.Seat is not { } seat) return;
        c.Room = null;
        c.Seat = null;
        // During play the seat stays in place for the game. A drop reserves it for
        // ReconnectSeconds, while an explicit leave hands it to a bot.
        if (r.Playing)
        {
            seat.Conn = null;
            if (leaving)
                ReplaceWithBot(r, seat);
            else
                seat.ReservedUntil = DateTime.UtcNow.AddSeconds(ReconnectSeconds);
        }
        else
        {
            // In the lobby the seat is removed, and both games are cleared because the player
            // count changed.
            r.Seats.Remove(seat);
            r.Game = null;
            r.Prev = null;
        }
        // No connected human and no pending reservation means nobody can return, so the room is
        // deleted.
        if (r.Host == null && !r.WaitingForPlayer)
        {
            rooms.Remove(r.Code);
            return;
        }
        Broadcast(r);
    }

    private static void ReplaceWithBot(Room r, Seat seat)
    {
        if (r.Game is DurakGame)
        {
            r.DurakSeriesWins = null;
            r.DurakOpponentReplaced = true;
        }
        // With Conn null and no reservation, IsBot becomes true. Clearing the token stops the old
        // player from resuming.
        seat.ReservedUntil = null;
        seat.ResumeToken = null;
        seat.Name += " (бот)";
        r.Game!.Rename(r.Seats.IndexOf(seat), seat.Name);
    }

    // Раз в 100 мс: не вернувшиеся вовремя люди превращаются в ботов, партия тикает,
    // а боты ходят не раньше BotAt.
    private async Task BotLoop()
    {
        while (!stopped)
        {
            await Task.Delay(100);
            lock (sync)
                foreach (var r in rooms.Values)
                {
                    // Expired reservations become bots. A room that is still waiting skips ticking
                    // and bot moves this round.
                    if (r.WaitingForPlayer)
                    {
                        var now = DateTime.UtcNow;
                        var changed = false;
                        foreach (var seat in r.Seats)
                            if (seat.ReservedUntil is { } expires && expires <= now)
                            {
                                ReplaceWithBot(r, seat);
                                changed = true;
                            }
                        if (r.Host == null && !r.WaitingForPlayer)
                        {
                            rooms.Remove(r.Code);
                            continue;
                        }
                        if (changed) Broadcast(r);
                        if (r.WaitingForPlayer) continue;
                    }
                    if (!r.Playing) continue;
                    // A true result from Tick means the state changed. The room is broadcast and
                    // its bots wait for the next round.
                    if (r.Game!.Tick())
                    {
                        Broadcast(r);
                        continue;
                    }
                    if (DateTime.UtcNow < r.BotAt) continue;
                    // At most one bot moves per room per round. Its broadcast moves BotAt forward,
                    // so the next bot waits a full Pause.
                    for (var i = 0; i < r.Seats.Count; i++)
                        if (r.Seats[i].IsBot)
                        {
                            var moved = r.Game.BotMove(i, rng, out var error);
                            if (error != null) Console.WriteLine($"[{r.Code}] бот ошибся: {error}");
                            if (moved)
                            {
                                Broadcast(r);
                                break;
                            }
                        }
                }
        }
    }

    // Состояние каждому сидящему: у каждого своё место и свой вид партии.
    private void Broadcast(Room r)
    {
        // Updating the clock first lets views and GameTime reflect a wait that has just started or
        // ended.
        r.UpdateClock();
        for (var i = 0; i < r.Seats.Count; i++)
            r.Seats[i].Conn?.Send(View(r, i));
        if (r.Game != null)
            r.BotAt = DateTime.UtcNow.AddMilliseconds(r.Game.Pause);
    }

    /// <summary>
    /// Builds the state for seat me; Host is true only when that seat is the host.
    /// </summary>
    private static StateMsg View(Room r, int me)
    {
        var g = r.Game;
        var state = new StateMsg
        {
            Code = r.Code,
            You = me,
            Host = r.Host == r.Seats[me],
            Game = r.GameId,
            Option = r.Option,
            InGame = g != null,
            ResumeToken = r.Seats[me].ResumeToken,
            WaitingForPlayer = r.WaitingForPlayer
        };
        for (var i = 0; i < r.Seats.Count; i++)
            state.Players.Add(new PlayerView
            {
                Name = r.Seats[i].Name,
                IsBot = r.Seats[i].IsBot,
                Avatar = r.Seats[i].Avatar,
                Color = r.Seats[i].Color,
                Info = g?.Seat(i)
            });
        if (g != null)
        {
            state.Log = g.Log;
            state.Finished = g.Finished;
            state.Result = g.Result;
            state.Outcome = g.OutcomeOf(me);
            state.View = g.View(me);
            // For a finished game the shown series already counts this result, for example [2,1]
            // becomes [3,1] when seat 0 won. The stored totals change only at the next start.
            if (state.View is DurakView d && r.DurakSeriesWins is { } wins)
                d.SeriesWins = g.Finished ? CountDurakWins(g, wins) : wins;
        }
        return state;
    }

    // Победы серии подкидного плюс исход этой партии.
    private static int[] CountDurakWins(IGame game, int[]? wins) =>
        Enumerable.Range(0, game.N).Select(i => (wins?[i] ?? 0) + (game.OutcomeOf(i) == Outcome.Win ? 1 : 0)).ToArray();

    private static string? CleanName(string? name)
    {
        // Control chars are removed before trimming, so "  An\tna " becomes "Anna". Names are then
        // cut to 16 chars.
        var clean = new string((name ?? "").Where(ch => !char.IsControl(ch)).ToArray()).Trim();
        if (clean.Length > 16) clean = clean[..16];
        return clean.Length > 0 ? clean : null;
    }

    private string NewCode()
    {
        string code;
        // Draws 4 random chars from CodeChars and repeats until the code is unused.
        do code = new string(Enumerable.Range(0, 4).Select(_ => CodeChars[rng.Next(CodeChars.Length)]).ToArray());
        while (rooms.ContainsKey(code));
        return code;
    }
}
