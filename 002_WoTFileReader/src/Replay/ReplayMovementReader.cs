// TEMPORARY scaffold: replaced by the real reader before landing.
namespace WoTFileReader.Replay;

public static class ReplayMovementReader
{
    public static ReplayMovement Read(ReplayStream stream, Func<int, string?>? tagOf, ReplayParts parts) => throw new NotImplementedException();
}
