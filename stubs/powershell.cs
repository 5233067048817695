// Stand-in for powershell.exe, Windows PowerShell, which the setup runs with register_windows_app.ps1.
// It runs no script: it prints the arguments it was given and succeeds.
using System;

internal static class PowerShell
{
    static int Main(string[] args)
    {
        Console.WriteLine("powershell: " + string.Join(" ", args));
        return 0;
    }
}
