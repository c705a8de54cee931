// Starts the server stand-in on its own: dotnet run --project stubs/Server [url]
namespace Stubs.Server;

public static class ServerProgram
{
    public static void Main(string[] args)
    {
        var app = StandInServer.Build(args.FirstOrDefault() ?? "http://127.0.0.1:5080");
        Console.WriteLine("Server stand-in listening; Ctrl+C stops it.");
        app.Run();
    }
}
