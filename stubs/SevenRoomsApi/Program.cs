// Stand-in for the SevenRooms reservation API used by the plug-in's tests and example.
// Usage: dotnet run --project stubs/SevenRoomsApi -- PORT SEEDFILE CLIENT_ID CLIENT_SECRET
// Runs until Ctrl+C or until the process is killed.
using SevenRoomsApi;

if (args.Length != 4 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: SevenRoomsApi PORT SEEDFILE CLIENT_ID CLIENT_SECRET");
    return 2;
}

// "dotnet run" on a Web SDK project runs in the project folder, not the caller's; so a relative
// seed path that is not found there is tried against the caller's folder ($PWD).
var seed = args[1];
if (!File.Exists(seed) && !Path.IsPathRooted(seed) && Environment.GetEnvironmentVariable("PWD") is { } pwd)
    seed = Path.Combine(pwd, seed);

var server = SevenRoomsApiServer.Start(port, seed, args[2], args[3]);
server.WaitForShutdown();
Console.WriteLine("SevenRooms stand-in stopped");
return 0;
