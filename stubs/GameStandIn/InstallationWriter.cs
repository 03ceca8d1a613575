// TEMPORARY scaffold: replaced by the real installation writer before landing.
namespace GameStandIn;

public static class InstallationWriter
{
    public static void Write(string gameFolder) => throw new NotImplementedException();
}
