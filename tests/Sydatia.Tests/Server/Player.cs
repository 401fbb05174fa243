/*
 * A test client that connects to the server over loopback TCP and exchanges one JSON message per
 * line. Send writes client messages, and Line reads server lines with a ten-second timeout, so a
 * silent server fails the test instead of hanging it. State and Error skip lines until they reach
 * the wanted kind.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Sydatia.Core;

namespace Sydatia.Tests.Server;

/// <summary>Игрок, который говорит с сервером на 127.0.0.1 так же, как клиент: JSON построчно.</summary>
internal sealed class Player : IDisposable
{
    private readonly TcpClient tcp = new();
    private readonly StreamReader r;
    private readonly StreamWriter w;

    public Player(int port)
    {
        tcp.Connect(IPAddress.Loopback, port);
        r = new StreamReader(tcp.GetStream(), Encoding.UTF8);
        // UTF8Encoding(false) writes no byte-order mark, so the first line parses as JSON, and
        // AutoFlush sends each line at once.
        w = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void Send(ClientMsg m) => w.WriteLine(JsonSerializer.Serialize(m, Protocol.Json));

    public void SendMove(object move) =>
        Send(new ClientMsg { T = "move", Move = JsonSerializer.SerializeToElement(move, Protocol.Json) });

    /// <summary>
    /// Sends text as is, for lines that are not valid messages.
    /// </summary>
    public void SendRaw(string line) => w.WriteLine(line);

    /// <summary>Следующая строка сервера; null — соединение закрыто.</summary>
    public string? Line()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return r.ReadLineAsync(cts.Token).AsTask().GetAwaiter().GetResult();
    }

    /// <summary>Первое состояние, для которого верно условие; ошибка по дороге валит тест.</summary>
    public StateMsg State(Func<StateMsg, bool>? until = null)
    {
        while (true)
        {
            var line = Line() ?? throw new Xunit.Sdk.XunitException("сервер закрыл соединение");
            using var doc = JsonDocument.Parse(line);
            var t = doc.RootElement.GetProperty("t").GetString();
            // Any line that is not a state, such as an error, fails the test and shows that line.
            Assert.True(t == "state", line);
            var s = doc.RootElement.Deserialize<StateMsg>(Protocol.Json)!;
            if (until == null || until(s)) return s;
        }
    }

    /// <summary>Текст ближайшей ошибки; состояния до неё пропускаются.</summary>
    public string Error()
    {
        while (true)
        {
            var line = Line() ?? throw new Xunit.Sdk.XunitException("сервер закрыл соединение");
            // Lines whose t is not error, such as states, are skipped.
            var m = JsonSerializer.Deserialize<ErrorMsg>(line, Protocol.Json)!;
            if (m.T == "error") return m.Msg;
        }
    }

    public void Dispose() => tcp.Dispose();
}
