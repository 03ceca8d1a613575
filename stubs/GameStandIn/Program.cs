// Stand-in for the game (a host that can't be had here): writes a minimal installation folder and replay files in
// the game's formats, for the tests and for starting the program on this machine.
//   dotnet run --project stubs/GameStandIn -- replays <folder> [battles]
//   dotnet run --project stubs/GameStandIn -- install <game folder>
namespace GameStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        switch (args)
        {
            case ["replays", var folder, ..]:
                int count = args.Length > 2 ? int.Parse(args[2]) : 2;
                foreach (var path in ReplayWriter.WriteBattles(folder, count))
                    Console.WriteLine(path);
                return 0;
            case ["install", var folder]:
                InstallationWriter.Write(folder);
                Console.WriteLine(folder);
                return 0;
            default:
                Console.Error.WriteLine("usage: GameStandIn replays <folder> [battles] | install <game folder>");
                return 2;
        }
    }
}
