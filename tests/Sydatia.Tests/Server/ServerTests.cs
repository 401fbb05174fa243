/*
 * Integration tests for a real GameServer on loopback. Each test gets its own server and its own
 * temporary update directory, and both are torn down in Dispose. Clients talk to it through Player
 * connections. The tests cover the lobby flow through to a bot-played move, error replies,
 * resuming a dropped seat by token, and the raw serving of update files.
 */
using System.Net;
using System.Text.Json;
using Sydatia.Core;
using Sydatia.Core.Boards;
using Sydatia.Server;

namespace Sydatia.Tests.Server;

public sealed class ServerTests : IDisposable
{
    /// <summary>
    /// The update test writes release.json and Sydatia.exe here, and Dispose deletes the directory
    /// recursively.
    /// </summary>
    private readonly string updates = Directory.CreateTempSubdirectory("sydatia-updates").FullName;
    private readonly GameServer server;

    /// <summary>
    /// Port 0 lets the operating system pick a free port, and the tests read it back from
    /// server.Port.
    /// </summary>
    public ServerTests() => server = GameServer.Start(0, IPAddress.Loopback, updates);

    public void Dispose()
    {
        // The server is stopped before its update directory is deleted.
        server.Stop();
        Directory.Delete(updates, true);
    }

    /// <summary>
    /// The view is unboxed as a JsonElement and deserialized again with Protocol.Json, so a null
    /// View throws here.
    /// </summary>
    private static TttView Ttt(StateMsg s) => ((JsonElement)s.View!).Deserialize<TttView>(Protocol.Json)!;

    [Fact]
    public void TableIsCreatedJoinedAndPlayedWithABot()
    {
        using var anna = new Player(server.Port);
        using var boris = new Player(server.Port);
        anna.Send(new ClientMsg { T = "create", Name = "Аня", Game = "durak" });
        var code = anna.State().Code;
        // A four-character code from A–Z and 2–9; joining with the lowercase form shows that the
        // lookup ignores case.
        Assert.Matches("^[A-Z2-9]{4}$", code);

        boris.Send(new ClientMsg { T = "join", Name = "Боря", Code = code.ToLowerInvariant() });
        Assert.Equal(["Аня", "Боря"], boris.State().Players.Select(p => p.Name));
        anna.Send(new ClientMsg { T = "addBot" });
        // The bot takes seat index 2, after both humans.
        var lobby = anna.State(s => s.Players.Count == 3);
        Assert.True(lobby.Players[2].IsBot);
        anna.Send(new ClientMsg { T = "kick", Seat = 2 });
        anna.Send(new ClientMsg { T = "pick", Game = "ttt", Option = 0 });
        // The predicate only matches once the kicked bot is gone and the game has switched to ttt.
        anna.State(s => s.Game == "ttt" && s.Players.Count == 2);

        anna.Send(new ClientMsg { T = "start" });
        var a = anna.State(s => s.InGame);
        var b = boris.State(s => s.InGame);
        // The creator sits at seat 0, is the host and moves first.
        Assert.Equal((0, true), (a.You, a.Host));
        Assert.Equal((1, false), (b.You, b.Host));
        Assert.Equal(0, Ttt(a).Turn);

        anna.SendMove(new TttMove { Cell = 4 });
        // After Anna takes centre cell 4, the turn passes to seat 1.
        Assert.Equal(1, Ttt(boris.State(s => Ttt(s).Cells[4] != 0)).Turn);

        // Боря уходит — его место занимает бот и ходит сам.
        boris.Send(new ClientMsg { T = "leave" });
        // The second filled cell can only come from the bot that replaced Boris.
        var after = anna.State(s => Ttt(s).Cells.Count(c => c != 0) == 2);
        Assert.Equal("Боря (бот)", after.Players[1].Name);
        Assert.True(after.Players[1].IsBot);
    }

    [Fact]
    public void MistakesComeBackAsErrors()
    {
        using var anna = new Player(server.Port);
        using var boris = new Player(server.Port);
        anna.Send(new ClientMsg { T = "create", Name = "  " });
        Assert.Equal("Введи имя", anna.Error());
        anna.Send(new ClientMsg { T = "join", Name = "Аня", Code = "ZZZZ" });
        Assert.Equal("Стол не найден", anna.Error());
        // Non-JSON input gets an error reply, and the same connection keeps working afterwards.
        anna.SendRaw("это не JSON");
        Assert.Equal("Непонятное сообщение", anna.Error());

        anna.Send(new ClientMsg { T = "create", Name = "Аня", Game = "ttt" });
        var code = anna.State().Code;
        boris.Send(new ClientMsg { T = "join", Name = "Аня", Code = code });
        Assert.Equal("Такое имя за столом уже есть", boris.Error());
        boris.Send(new ClientMsg { T = "join", Name = "Боря", Code = code });
        boris.State();
        boris.Send(new ClientMsg { T = "start" });
        // Only the host may start, even at a full table.
        Assert.Equal("Начинает создатель стола", boris.Error());
        anna.SendMove(new TttMove { Cell = 0 });
        Assert.Equal("Партия не начата", anna.Error());
    }

    [Fact]
    public void DroppedPlayerResumesTheSameSeat()
    {
        // Not under using, because Dispose is called mid-test to simulate a dropped connection.
        var anna = new Player(server.Port);
        anna.Send(new ClientMsg { T = "create", Name = "Аня", Game = "ttt" });
        anna.State();
        anna.Send(new ClientMsg { T = "addBot" });
        anna.State(s => s.Players.Count == 2);
        anna.Send(new ClientMsg { T = "start" });
        var playing = anna.State(s => s.InGame);
        anna.Dispose();

        using var back = new Player(server.Port);
        // The token from the last state message identifies the abandoned seat.
        back.Send(new ClientMsg { T = "resume", Code = playing.Code, ResumeToken = playing.ResumeToken });
        var s = back.State();
        Assert.Equal((0, "Аня", false), (s.You, s.Players[0].Name, s.WaitingForPlayer));
        back.SendMove(new TttMove { Cell = 0 });
        // Seat 0 marks cells with 1.
        back.State(x => Ttt(x).Cells[0] == 1);
        back.State(x => Ttt(x).Cells.Count(c => c != 0) == 2);   // бот отвечает — партия идёт
    }

    [Fact]
    public void UpdateRequestsGetTheFilesAsTheyAre()
    {
        // Reads lines until Line returns null, which is when the server closes the connection, and
        // concatenates them without separators.
        string Fetch(string type)
        {
            using var p = new Player(server.Port);
            p.SendRaw($"{{\"t\":\"{type}\"}}");
            var text = "";
            while (p.Line() is { } line) text += line;
            return text;
        }
        Assert.Equal("", Fetch("updateInfo"));  // файла нет — соединение просто закрывается
        File.WriteAllText(Path.Combine(updates, "release.json"), "{\"version\":\"9.0.0\"}");
        File.WriteAllText(Path.Combine(updates, "Sydatia.exe"), "MZ программа");
        Assert.Equal("{\"version\":\"9.0.0\"}", Fetch("updateInfo"));
        // The file bytes come back unchanged, not wrapped in JSON.
        Assert.Equal("MZ программа", Fetch("updateFile"));
    }
}
