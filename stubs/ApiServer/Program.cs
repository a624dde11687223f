// Runs the club server's replacement on its own:
//   dotnet run --project stubs/ApiServer -- [--api http://127.0.0.1:5080] [--web http://127.0.0.1:5081] [--seed seed.json] [--token-minutes 60]
using ApiServer;

string Option(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;

var seed = Seed.Load(Option("--seed", Path.Combine(AppContext.BaseDirectory, "seed.json")));
await using var server = await ClubServer.StartAsync(seed, TimeSpan.FromMinutes(double.Parse(Option("--token-minutes", "60"))),
    Option("--api", "http://127.0.0.1:5080"), Option("--web", "http://127.0.0.1:5081"));
Console.WriteLine($"API at {server.ApiUrl}, web pages at {server.BaseUrl}; Ctrl+C stops.");
await server.WaitForShutdownAsync();
