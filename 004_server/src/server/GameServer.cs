/*
 * Opens the TCP listener and holds the state shared by the accept loop and the bot loop: rooms by
 * code, the random source and the sync object. Start runs AcceptLoop and BotLoop on pool threads.
 * Stop sets stopped for BotLoop and stops the listener, which makes the pending accept throw and
 * ends AcceptLoop.
 */
using System.Net;
using System.Net.Sockets;
using Sydatia.Core;

namespace Sydatia.Server;

// Сервер: столы по кодам (4 символа), у каждого свой список мест и своя партия.
// Команды и обновления состояния — JSON, по одной строке на сообщение, поверх TCP.
public sealed partial class GameServer
{
    private const int ReconnectSeconds = 60;
    /// <summary>
    /// 32 characters with I, O, 0 and 1 left out, giving 32^4 = 1,048,576 possible codes.
    /// </summary>
    private const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly object sync = new();
    private readonly Dictionary<string, Room> rooms = new();
    private readonly Random rng = new();
    private TcpListener listener = null!;
    /// <summary>
    /// Read by BotLoop on another thread, hence volatile.
    /// </summary>
    private volatile bool stopped;
    private string? updateDirectory;

    // Имена ботам — когда ещё не заняты.
    private static readonly string[] BotNames =
        { "Гена", "Валера", "Михалыч", "Толик", "Жора", "Саня", "Петрович", "Колян", "Димон", "Лёха", "Вован", "Серёга" };

    public static GameServer Start(int port, IPAddress? address = null, string? updateDirectory = null)
    {
        var server = new GameServer { updateDirectory = updateDirectory };
        server.listener = new TcpListener(address ?? IPAddress.Any, port);
        server.listener.Start();
        _ = Task.Run(server.AcceptLoop);
        _ = Task.Run(server.BotLoop);
        return server;
    }

    public void Stop()
    {
        stopped = true;
        listener?.Stop();
    }

    /// <summary>
    /// Reports the port actually bound, which is the assigned port when Start gets port 0.
    /// </summary>
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { break; }
            _ = Task.Run(() => Handle(tcp));
        }
    }
}
