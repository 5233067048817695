// Stand-in for vc_redist.x64.exe, Microsoft's Visual C++ runtime installer. With /install it marks
// the runtime installed where the setup looks for it, in the registry, and installs nothing else.
using System;
using Microsoft.Win32;

internal static class VcRedist
{
    static int Main(string[] args)
    {
        // Without /install this returns 1; the real installer opens its wizard.
        if (Array.IndexOf(args, "/install") < 0)
        {
            Console.WriteLine("vc_redist: nothing to do without /install");
            return 1;
        }

        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
        {
            key.SetValue("Installed", 1, RegistryValueKind.DWord);
        }
        Console.WriteLine("vc_redist: Visual C++ runtime marked installed");
        return 0;
    }
}
