/*
 * Opens a TCP connection with a five-second timeout, optionally from a chosen local address, then
 * starts a background loop that passes each received text line to onLine and calls onClosed once
 * reading stops. Outgoing messages are serialized to JSON and written one per line. Instances come
 * only from Connect, and Dispose closes the socket, which ends the read loop.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Sydatia.Core;

namespace Sydatia.Client;

// Тонкий async-клиент: JSON построчно через TCP.
internal sealed class Net : IDisposable
{
    private readonly TcpClient tcp;
    private readonly StreamWriter w;
    /// <summary>
    /// Without a byte-order mark the peer's first line starts with plain JSON, and AutoFlush sends
    /// each line immediately.
    /// </summary>
    private Net(TcpClient tcp) { this.tcp = tcp; w = new(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true }; }

    public static async Task<Net> Connect(string host, int port, Action<Net, string> onLine, Action<Net> onClosed,
        IPAddress? source = null)
    {
        // Port 0 lets the OS pick the local port.
        TcpClient tcp = source == null ? new() : new(new IPEndPoint(source, 0));
        tcp.NoDelay = true;
        using var cts = new CancellationTokenSource(5000);
        try { await tcp.ConnectAsync(host, port, cts.Token); }
        catch { tcp.Dispose(); throw; }
        var n = new Net(tcp);
        // Not awaited, so onLine and onClosed run on the loop's continuation thread.
        _ = n.ReadLoop(onLine, onClosed);
        return n;
    }

    private async Task ReadLoop(Action<Net, string> onLine, Action<Net> onClosed)
    {
        try
        {
            var r = new StreamReader(tcp.GetStream(), Encoding.UTF8);
            while (await r.ReadLineAsync() is { } line)
                onLine(this, line);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
        onClosed(this);
    }

    public void Send(ClientMsg m)
    {
        try { w.WriteLine(JsonSerializer.Serialize(m, Protocol.Json)); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    public void Dispose() => tcp.Dispose();
}
