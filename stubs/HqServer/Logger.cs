// Part of the HQ server stand-in: the one logging call the included 007 Tero files make (not shown).
namespace Velvovio.Logging;

public static class Logger
{
    public static void Verbose(params object[] args)
    {
    }
}
