// TEMPORARY scaffold: replaced by the real replay writer before landing.
namespace GameStandIn;

public static class ReplayWriter
{
    public static IReadOnlyList<string> WriteBattles(string folder, int count) => throw new NotImplementedException();
}
