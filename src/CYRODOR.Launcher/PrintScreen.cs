using System;
using System.Runtime.InteropServices;

namespace CYRODOR.Launcher;

/// <summary>
/// Modo de teste "--print &lt;arquivo.png&gt;": neste build só avisa no console
/// que o modo existe apenas no build Debug.
/// </summary>
internal static class PrintScreen
{
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int pid);

    public static int Run(string png)
    {
        // -1 attaches to the parent process's console, so a GUI build started from a terminal can
        // still write there. Failure is ignored.
        try { AttachConsole(-1); }
        catch { }
        Console.Error.WriteLine("--print: só no build Debug (modo de teste).");
        // Always exits with 2 and ignores the path.
        return 2;
    }
}
