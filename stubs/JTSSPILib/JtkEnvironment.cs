// Stand-in for the JT toolkit's session environment (JtkEnvironment).
using JTSSPILib;

/// <summary>
/// Starts and ends a toolkit session; ending it releases every node handed out.
/// </summary>
public static class JtkEnvironment
{
    public static void Init()
    {
        JtkStore.Reset();
    }

    public static void Shutdown()
    {
        JtkStore.Reset();
    }
}
