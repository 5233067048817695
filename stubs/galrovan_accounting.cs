// Stand-in for galrovan_accounting.exe, the GalroVan Accounting app that the package ships
// and the setup installs and launches. It only says where it runs, then ends.
using System;

internal static class GalroVanAccounting
{
    static void Main()
    {
        Console.WriteLine("galrovan_accounting: running in " + Environment.CurrentDirectory);
    }
}
