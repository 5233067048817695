/*
 * Shows the setup form as the application's main window.
 */
using System;
using System.Windows.Forms;

internal static class GalroVanSetup
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        SetupForm form = new SetupForm();
        // Its constructor may dispose the form, and running a disposed form would throw.
        if (!form.IsDisposed)
            Application.Run(form);
    }
}
