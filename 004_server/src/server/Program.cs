/*
 * Reads an optional port argument, exiting with code 2 on more than one argument or a value
 * outside 1–65535. It then starts the server with an updates folder beside the binary and waits
 * for Ctrl+C.
 */
using Sydatia.Core;
using Sydatia.Server;

int port = Protocol.DefaultPort;
if (args.Length > 1 || (args.Length == 1 && (!int.TryParse(args[0], out port) || port is < 1 or > 65535)))
{
    Console.Error.WriteLine("Использование: Sydatia.Server [порт от 1 до 65535]");
    return 2;
}

var server = GameServer.Start(port, updateDirectory: Path.Combine(AppContext.BaseDirectory, "updates"));
Console.WriteLine($"Настолкин слушает TCP-порт {server.Port}");

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling the event keeps the process alive so the finally block can stop the server.
    e.Cancel = true;
    stop.Cancel();
};

try
{
    await Task.Delay(Timeout.Infinite, stop.Token);
}
catch (OperationCanceledException) when (stop.IsCancellationRequested)
{
}
finally
{
    server.Stop();
}

return 0;
