using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Sydatia.Core;

namespace Sydatia.Server;

// Одна сторона соединения с одним клиентом: вся запись в сокет идёт через Conn,
// чтобы построчные ответы и пуши состояния не перемешались между собой.
internal sealed class Conn(TcpClient tcp)
{
    private readonly TcpClient socket = tcp;
    private readonly StreamWriter w = new(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
    public Room? Room;
    public Seat? Seat;

    public void Close() => socket.Dispose();

    public void Send(object msg)
    {
        // The lock keeps each line whole when several threads send at once; a failed write is
        // dropped silently instead of thrown.
        try { lock (w) w.WriteLine(JsonSerializer.Serialize(msg, Protocol.Json)); }
        catch (Exception) { }
    }
}
