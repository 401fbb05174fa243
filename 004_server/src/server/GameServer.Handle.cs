using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Sydatia.Core;

namespace Sydatia.Server;

public sealed partial class GameServer
{
    // Файлы обновления клиента в updateDirectory: подписанный манифест и сама программа.
    private const string ReleaseFile = "release.json";
    private const string ClientFile = "Sydatia.exe";

    // Одно соединение: строки ClientMsg до конца потока. Первая строка updateInfo/updateFile —
    // это не игрок, а проверка обновления: отдаём файл как есть и закрываем.
    private async Task Handle(TcpClient tcp)
    {
        var c = new Conn(tcp);
        var first = true;
        try
        {
            var r = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
            while (await ReadLine(r) is { } line)
            {
                ClientMsg? m;
                try { m = JsonSerializer.Deserialize<ClientMsg>(line, Protocol.Json); }
                catch (JsonException) { m = null; }
                if (first && m?.T is "updateInfo" or "updateFile")
                {
                    await SendUpdate(tcp.GetStream(), m.T == "updateInfo" ? ReleaseFile : ClientFile);
                    return;
                }
                first = false;
                string? error;
                if (m == null) error = "Непонятное сообщение";
                else lock (sync) error = Process(c, m);
                if (error != null) c.Send(new ErrorMsg { Msg = error });
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ObjectDisposedException) { }
        finally
        {
            lock (sync) Disconnect(c);
            c.Close();
        }
    }

    // Отдаёт файл обновления; нет папки или файла — просто закрываем соединение.
    private async Task SendUpdate(Stream stream, string name)
    {
        if (updateDirectory == null) return;
        var path = Path.Combine(updateDirectory, name);
        if (!File.Exists(path)) return;
        var download = name == ClientFile;
        if (download) await downloads.WaitAsync();
        try
        {
            await using var file = File.OpenRead(path);
            await file.CopyToAsync(stream);
        }
        finally
        {
            if (download) downloads.Release();
        }
    }
}
