// Starts the WordPress Connector stand-in: dotnet run --project stubs/WordPressConnector -- <folder> <port> <user> <application password>
using WordPressConnector;

if (args.Length != 4 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: WordPressConnector <folder> <port> <user> <application password>");
    return 1;
}
await using var server = new ConnectorServer(args[0], port, args[2], args[3]);
server.Start();
Console.WriteLine($"WordPress Connector stand-in on {server.Address} serving {Path.GetFullPath(args[0])}; Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
