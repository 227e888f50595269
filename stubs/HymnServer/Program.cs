// A stand-in for the API and media servers, which cannot be had here: not the real service.
using OtrosHimnarios.HymnServer;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: HymnServer <http://127.0.0.1:PORT/> <data folder>");
    return 2;
}
using var server = new StandInServer(args[0], args[1]);
Console.WriteLine($"Stand-in servers on {args[0]} over {Path.GetFullPath(args[1])}; Ctrl+C stops them.");
await Task.Delay(Timeout.Infinite);
return 0;
