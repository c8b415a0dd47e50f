// The backend stand-in as a program of its own (see BackendStandIn.cs):
//   dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
// Without --urls it listens on http://127.0.0.1:5080. Options: --data <file> for another data file.
namespace BackendSimulator;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int dataIndex = Array.IndexOf(args, "--data");
        string? dataFile = dataIndex >= 0 && dataIndex + 1 < args.Length ? args[dataIndex + 1] : null;
        string[] hostArgs = dataIndex >= 0 ? args.Where((_, i) => i != dataIndex && i != dataIndex + 1).ToArray() : args;

        await using var backend = await BackendStandIn.StartAsync(hostArgs, dataFile, logToConsole: true);
        Console.WriteLine($"Backend stand-in listening on {backend.BaseAddress} (Ctrl+C stops it)");
        await backend.WaitForShutdownAsync();
    }
}
