/*
 * Installs a packaged Windows application into a per-user folder under local application data,
 * copying it from the folder the setup program runs in, through a single fixed-size window. The
 * constructor reads version.txt, refuses to continue without galrovan_accounting.exe, and builds
 * the header, option checkboxes, progress bar and buttons. Install runs its steps on the UI thread
 * in a fixed order: optional Visual C++ runtime, stopping running copies, emptying and refilling
 * the install folder, an optional registration script, an optional desktop shortcut and an
 * optional launch. Any exception stops the remaining steps and is shown in the status label and a
 * message box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;

internal sealed class SetupForm : Form
{
    /// <summary>
    /// Brand is the header and Install button colour; BrandDark replaces it while the mouse is over
    /// Install.
    /// </summary>
    static readonly Color Brand = Color.FromArgb(0xE9, 0x25, 0x2E);
    static readonly Color BrandDark = Color.FromArgb(0xC9, 0x1E, 0x26);
    static readonly Color TextMain = Color.FromArgb(0x1F, 0x29, 0x37);
    static readonly Color TextMuted = Color.FromArgb(0x6B, 0x72, 0x80);
    static readonly Color Surface = Color.FromArgb(0xF9, 0xFA, 0xFB);
    static readonly Color Border = Color.FromArgb(0xE5, 0xE7, 0xEB);

    readonly string _sourceDir;
    readonly string _installDir;
    readonly string _registerScript;
    readonly string _version;
    readonly CheckBox _chkVc;
    readonly CheckBox _chkDesktop;
    readonly CheckBox _chkLaunch;
    readonly ProgressBar _progress;
    readonly Label _status;
    readonly Button _btnInstall;
    readonly Button _btnCancel;

    /// <summary>
    /// File names matched case-insensitively against each source file's name; matches are
    /// setup-only files and are never copied into the install folder.
    /// </summary>
    static readonly string[] SkipCopy = {
        "setup_gui.ps1", "Setup.bat", "Setup.vbs", "Setup.launch.vbs", "Setup.exe",
        "Setup.ps1", "register_windows_app.ps1", "version.txt", "README.txt", "README-ar.txt",
        "setup.ico", "setup_logo.png", "vc_redist.x64.exe", "GalroVanSetup.cs"
    };

    public SetupForm()
    {
        // Trimming the trailing separator matters: CopyAppTree cuts this many characters off each
        // found file path to get its relative path.
        _sourceDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        _installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalroVan", "Accounting");
        _registerScript = Path.Combine(_sourceDir, "register_windows_app.ps1");
        // An empty version.txt yields an empty version, which hides the version label and is
        // passed to the registration script as an empty argument.
        _version = File.Exists(Path.Combine(_sourceDir, "version.txt"))
            ? File.ReadAllText(Path.Combine(_sourceDir, "version.txt")).Trim()
            : "0.0.0";

        // Without the main executable there is nothing to install or launch, so the user gets an
        // error and the form closes before any control is built.
        if (!File.Exists(Path.Combine(_sourceDir, "galrovan_accounting.exe")))
        {
            MessageBox.Show("galrovan_accounting.exe not found.\n\nExtract the full ZIP folder first.", "GalroVan Accounting",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        Text = "GalroVan Accounting";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(620, 510);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.None;
        ShowInTaskbar = true;

        // The icon and logo come from files beside the setup program, with fallbacks, so the form
        // still builds when they are absent.
        BrandAssets brand = LoadBrandAssets(_sourceDir);
        Icon = brand.Icon;

        Panel header = new Panel { Dock = DockStyle.Top, Height = 128, BackColor = Brand };
        Controls.Add(header);

        PictureBox logoBox = new PictureBox
        {
            Size = new Size(72, 72),
            Location = new Point(24, 24),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Brand,
            Image = brand.Logo
        };
        header.Controls.Add(logoBox);

        header.Controls.Add(new Label
        {
            Text = "GalroVan Accounting",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 20f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(108, 24)
        });
        header.Controls.Add(new Label
        {
            Text = "Windows Accounting Setup",
            ForeColor = Color.FromArgb(0xFF, 0xDC, 0xE0),
            Font = new Font("Segoe UI", 10f),
            AutoSize = false,
            Size = new Size(480, 22),
            Location = new Point(108, 56)
        });
        if (!string.IsNullOrEmpty(_version))
        {
            header.Controls.Add(new Label
            {
                Text = "v" + _version,
                ForeColor = Color.FromArgb(0xFF, 0xD2, 0xD6),
                Font = new Font("Segoe UI", 9f),
                AutoSize = true,
                Location = new Point(108, 80)
            });
        }

        Panel card = new Panel
        {
            Location = new Point(20, 144),
            Size = new Size(580, 190),
            BackColor = Surface
        };
        Controls.Add(card);

        card.Controls.Add(new Label
        {
            Text = "Installation options",
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            ForeColor = TextMain,
            AutoSize = true,
            Location = new Point(18, 14)
        });

        card.Controls.Add(new Label
        {
            Text = "Installs to:\n" + _installDir + "\n\nClose GalroVan Accounting before updating if files are locked.",
            Font = new Font("Segoe UI", 9f),
            ForeColor = TextMuted,
            Location = new Point(18, 40),
            Size = new Size(544, 52)
        });

        // When the registry already reports the runtime, the box is shown unchecked and disabled,
        // so the user cannot ask for a reinstall.
        bool vcInstalled = IsVcRedistInstalled();
        _chkVc = new CheckBox
        {
            Text = "Install Visual C++ Runtime (recommended)",
            Checked = !vcInstalled,
            Enabled = !vcInstalled,
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = TextMain,
            Location = new Point(18, 102)
        };
        card.Controls.Add(_chkVc);

        _chkDesktop = new CheckBox
        {
            Text = "Create desktop shortcut",
            Checked = true,
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = TextMain,
            Location = new Point(18, 128)
        };
        card.Controls.Add(_chkDesktop);

        _chkLaunch = new CheckBox
        {
            Text = "Launch GalroVan Accounting when finished",
            Checked = true,
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = TextMain,
            Location = new Point(18, 154)
        };
        card.Controls.Add(_chkLaunch);

        _progress = new ProgressBar { Location = new Point(20, 348), Size = new Size(580, 10), Style = ProgressBarStyle.Continuous };
        Controls.Add(_progress);

        _status = new Label
        {
            Text = "Ready to install",
            Location = new Point(20, 366),
            Size = new Size(580, 40),
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 9f)
        };
        Controls.Add(_status);

        // Cancel only closes the form; it is disabled while an install is running.
        _btnCancel = MakeButton("Cancel", Surface, TextMain, new Size(100, 40), new Font("Segoe UI", 10f));
        _btnCancel.Location = new Point(368, 432);
        _btnCancel.FlatAppearance.BorderColor = Border;
        _btnCancel.FlatAppearance.BorderSize = 1;
        _btnCancel.Click += (object sender, EventArgs e) =>
        {
            Close();
        };
        Controls.Add(_btnCancel);

        _btnInstall = MakeButton("Install", Brand, Color.White, new Size(130, 40), new Font("Segoe UI", 10f, FontStyle.Bold));
        _btnInstall.Location = new Point(478, 432);
        // Hover swaps the Install colour by hand because a flat button keeps its BackColor
        // otherwise.
        _btnInstall.MouseEnter += (object sender, EventArgs e) =>
        {
            _btnInstall.BackColor = BrandDark;
        };
        _btnInstall.MouseLeave += (object sender, EventArgs e) =>
        {
            _btnInstall.BackColor = Brand;
        };
        _btnInstall.Click += OnInstallClick;
        Controls.Add(_btnInstall);
    }

    static Button MakeButton(string text, Color back, Color fore, Size size, Font font)
    {
        Button b = new Button
        {
            Text = text,
            BackColor = back,
            ForeColor = fore,
            Size = size,
            Font = font,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    /// <summary>
    /// Runs the whole install on the UI thread and updates progress at fixed points: 5, 15 for the
    /// runtime, 35, then 35 to 85 while copying, 88, 92 and finally 100.
    /// </summary>
    void OnInstallClick(object sender, EventArgs e)
    {
        // Controls are disabled first because the DoEvents calls below process input, which could
        // otherwise start a second install or close the form mid-copy.
        _btnInstall.Enabled = false;
        _btnCancel.Enabled = false;
        _chkVc.Enabled = false;
        _chkDesktop.Enabled = false;
        _chkLaunch.Enabled = false;

        try
        {
            _progress.Value = 5;
            _status.Text = "Preparing...";
            // Pumps pending window messages so the new status and progress are painted before the
            // next blocking step.
            Application.DoEvents();

            // The registry is checked again here, so the runtime installer is skipped if the
            // runtime appeared after the form opened.
            if (_chkVc.Checked && !IsVcRedistInstalled())
            {
                string vc = Path.Combine(_sourceDir, "vc_redist.x64.exe");
                if (!File.Exists(vc))
                    throw new Exception("Missing vc_redist.x64.exe - re-download the ZIP package.");

                _status.Text = "Installing Visual C++...";
                _progress.Value = 15;
                Application.DoEvents();

                Process vcProc = Process.Start(new ProcessStartInfo
                {
                    FileName = vc,
                    Arguments = "/install /quiet /norestart",
                    UseShellExecute = true
                });
                vcProc.WaitForExit();
                // Exit codes up to 3010 are accepted as success; anything higher aborts the
                // install.
                if (vcProc.ExitCode > 3010)
                    throw new Exception("Visual C++ installer exited with code " + vcProc.ExitCode);
            }

            _progress.Value = 35;
            _status.Text = "Closing running GalroVan Accounting...";
            Application.DoEvents();
            // Running copies are stopped before copying; PrepareInstallDirectory repeats both
            // calls just before it removes the folder.
            StopGalroVanProcesses();
            StopProcessesInDirectory(_installDir);

            _status.Text = "Copying application files...";
            Application.DoEvents();

            CopyAppTree(_sourceDir, _installDir, (int pct, string name) =>
            {
                // Maps copy progress 0–100 onto the 35–85 band; for example 3 of 4 files gives pct
                // 75, so 35 + 37 = 72.
                int overall = 35 + (int)(pct * 0.5);
                if (overall > 85) overall = 85;
                _progress.Value = overall;
                _status.Text = "Copying: " + name;
                Application.DoEvents();
            });

            string exePath = Path.Combine(_installDir, "galrovan_accounting.exe");

            // Registration runs only when the script ships beside the setup program; a non-zero
            // exit from it aborts before the shortcut and launch steps.
            if (File.Exists(_registerScript))
            {
                _progress.Value = 88;
                _status.Text = "Registering in Windows...";
                Application.DoEvents();
                RunHiddenPowerShell(
                    string.Format("-NoProfile -ExecutionPolicy Bypass -File \"{0}\" -InstallDir \"{1}\" -Version \"{2}\"",
                        SafeArg(_registerScript), SafeArg(_installDir), SafeArg(_version)));
            }

            if (_chkDesktop.Checked)
            {
                _progress.Value = 92;
                _status.Text = "Creating desktop shortcut...";
                Application.DoEvents();
                CreateDesktopShortcut(exePath, _installDir);
            }

            _progress.Value = 100;
            _status.Text = "Installation complete";
            _status.ForeColor = Brand;

            // The app is launched before the completion message box, so it starts while the
            // message is still open.
            if (_chkLaunch.Checked)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = _installDir,
                    UseShellExecute = true
                });
            }

            MessageBox.Show(
                "Installation complete.\n\nFolder:\n" + _installDir + "\n\nSearch for GalroVan Accounting in Start menu or Settings > Apps.",
                "GalroVan Accounting", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
        catch (Exception ex)
        {
            // On failure Install and Cancel are re-enabled so the user can retry or leave; files
            // already copied remain in place.
            _status.Text = ex.Message;
            _status.ForeColor = Color.DarkRed;
            _btnInstall.Enabled = true;
            _btnCancel.Enabled = true;
            MessageBox.Show(ex.Message, "GalroVan Accounting - Setup error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Strips double quotes and trailing backslashes so each value can be wrapped in quotes on the
    /// PowerShell command line. A trailing backslash before the closing quote would escape that
    /// quote; for example C:\x\ becomes C:\x.
    /// </summary>
    static string SafeArg(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Replace("\"", string.Empty).TrimEnd('\\');
    }

    /// <summary>
    /// Starts Windows PowerShell by its full path in the system folder, without a window, and
    /// blocks until it exits; any non-zero exit code becomes an exception.
    /// </summary>
    static void RunHiddenPowerShell(string arguments)
    {
        // CreateNoWindow only has an effect when UseShellExecute is false.
        ProcessStartInfo psi = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        using (Process proc = Process.Start(psi))
        {
            proc.WaitForExit();
            if (proc.ExitCode != 0)
                throw new Exception("register_windows_app.ps1 failed with code " + proc.ExitCode);
        }
    }

    /// <summary>
    /// Returns true only when the runtime registry key exists and its Installed value converts to
    /// 1. A missing key, missing value or any read error counts as not installed.
    /// </summary>
    static bool IsVcRedistInstalled()
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            {
                if (key == null) return false;
                return Convert.ToInt32(key.GetValue("Installed", 0)) == 1;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stops running copies in two passes: first a polite close for processes with a main window,
    /// then, after 800 ms, a kill of any that remain. The final one-second wait gives Windows time
    /// to release their file handles.
    /// </summary>
    static void StopGalroVanProcesses()
    {
        foreach (Process p in Process.GetProcessesByName("galrovan_accounting"))
        {
            try { if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow(); } catch { }
        }
        System.Threading.Thread.Sleep(800);

        foreach (Process p in Process.GetProcessesByName("galrovan_accounting"))
        {
            try { p.Kill(); } catch { }
        }
        System.Threading.Thread.Sleep(1000);
    }

    /// <summary>
    /// Kills any process whose main module file lies inside the given folder, which also catches
    /// helpers with other names. A missing folder makes it return at once.
    /// </summary>
    static void StopProcessesInDirectory(string dir)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        // The trailing backslash keeps sibling folders out; with C:\A\Accounting, a process in
        // C:\A\Accounting2 does not match the prefix.
        string prefix = Path.GetFullPath(dir).TrimEnd('\\') + "\\";

        foreach (Process p in Process.GetProcesses())
        {
            try
            {
                // Reading MainModule can throw for processes that cannot be inspected; the empty
                // catch skips them and moves on.
                string path = p.MainModule != null ? p.MainModule.FileName : null;
                if (path != null && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    p.Kill();
            }
            catch { }
        }
        System.Threading.Thread.Sleep(500);
    }

    /// <summary>
    /// Leaves the target as a new empty folder, so everything previously inside it is removed
    /// before the copy.
    /// </summary>
    static void PrepareInstallDirectory(string targetDir)
    {
        StopGalroVanProcesses();
        StopProcessesInDirectory(targetDir);

        if (!Directory.Exists(targetDir))
        {
            Directory.CreateDirectory(targetDir);
            return;
        }

        // If deletion fails partway, the folder is renamed aside instead; a successful rename
        // frees the original path even while some files stay locked.
        try
        {
            Directory.Delete(targetDir, true);
            Directory.CreateDirectory(targetDir);
        }
        catch
        {
            string parent = Path.GetDirectoryName(targetDir);
            // The timestamp suffix to the second gives each renamed copy its own name beside the
            // target folder.
            string archiveName = Path.GetFileName(targetDir) + "_old_" + DateTime.Now.ToString("yyyyMMddHHmmss");
            string archivePath = Path.Combine(parent, archiveName);

            try
            {
                Directory.Move(targetDir, archivePath);
                Directory.CreateDirectory(targetDir);
                // The renamed folder is deleted in the background after two seconds; failures are
                // ignored, so it can be left behind.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    System.Threading.Thread.Sleep(2000);
                    try { Directory.Delete(archivePath, true); } catch { }
                });
            }
            catch (Exception ex)
            {
                throw new Exception("Cannot update GalroVan Accounting - files are locked.\n\nClose GalroVan Accounting, wait a few seconds, then click Install again.\n\n" + ex.Message);
            }
        }
    }

    /// <summary>
    /// Copies every non-skipped file under the source into the freshly emptied target, keeping
    /// relative paths, and reports a percentage and relative path after each file.
    /// </summary>
    static void CopyAppTree(string from, string to, Action<int, string> onProgress)
    {
        PrepareInstallDirectory(to);

        var files = Directory.GetFiles(from, "*", SearchOption.AllDirectories)
            .Where(f =>
            {
                string name = Path.GetFileName(f);
                string parent = Path.GetFileName(Path.GetDirectoryName(f));
                // Only the file's immediate parent folder name is tested, so files directly inside
                // any folder named tools are left out.
                return !SkipCopy.Contains(name, StringComparer.OrdinalIgnoreCase)
                    && !string.Equals(parent, "tools", StringComparison.OrdinalIgnoreCase);
            })
            .ToList();

        // The floor of 1 guards the percentage division against a zero file count.
        int total = Math.Max(1, files.Count);
        for (int i = 0; i < files.Count; i++)
        {
            string file = files[i];
            // For example, with from C:\pkg and file C:\pkg\data\a.db, the relative path is
            // data\a.db.
            string rel = file.Substring(from.Length).TrimStart('\\');
            string dest = Path.Combine(to, rel);
            string dir = Path.GetDirectoryName(dest);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Up to three copy attempts per file; between attempts, running copies and processes
            // in the target are stopped and two seconds pass. A third failure aborts with the
            // file's relative path.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    File.Copy(file, dest, true);
                    break;
                }
                catch
                {
                    if (attempt == 3)
                        throw new Exception("Access denied copying: " + rel + "\nClose GalroVan Accounting and try again.");
                    StopGalroVanProcesses();
                    StopProcessesInDirectory(to);
                    System.Threading.Thread.Sleep(2000);
                }
            }

            // The percentage uses completed files, so the last file reports 100.
            onProgress((int)((double)(i + 1) / total * 100), rel);
        }
    }

    /// <summary>
    /// Creates or overwrites the desktop shortcut through the WScript.Shell COM object, using late
    /// binding via dynamic.
    /// </summary>
    static void CreateDesktopShortcut(string targetExe, string workDir)
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string lnk = Path.Combine(desktop, "GalroVan Accounting.lnk");

        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(shellType);
        dynamic shortcut = shell.CreateShortcut(lnk);
        shortcut.TargetPath = targetExe;
        shortcut.WorkingDirectory = workDir;
        shortcut.Description = "GalroVan Accounting";
        // The ",0" suffix selects the first icon resource in the executable.
        shortcut.IconLocation = targetExe + ",0";
        shortcut.Save();
    }

    /// <summary>
    /// The icon comes from setup.ico, else from the main executable, else the system default. The
    /// logo comes from setup_logo.png, else from that icon, and is turned into a 72-pixel square
    /// with rounded corners.
    /// </summary>
    static BrandAssets LoadBrandAssets(string dir)
    {
        string logoPath = Path.Combine(dir, "setup_logo.png");
        string iconPath = Path.Combine(dir, "setup.ico");
        string exePath = Path.Combine(dir, "galrovan_accounting.exe");

        Icon ico;
        if (File.Exists(iconPath))
            ico = new Icon(iconPath);
        else if (File.Exists(exePath))
            ico = Icon.ExtractAssociatedIcon(exePath);
        else
            ico = SystemIcons.Application;
        Image source = File.Exists(logoPath) ? Image.FromFile(logoPath) : ico.ToBitmap();
        BrandAssets assets = new BrandAssets
        {
            Icon = ico,
            Logo = MakeRoundedBitmap(source, 72, 16)
        };
        // The source image is released once the rounded copy exists; for a file-loaded logo this
        // also frees the file.
        source.Dispose();
        return assets;
    }

    /// <summary>
    /// Works in two passes: it first scales the source to a size-by-size bitmap, then draws that
    /// into a second bitmap clipped to a rounded square.
    /// </summary>
    static Bitmap MakeRoundedBitmap(Image source, int size, int radius)
    {
        Bitmap scaled = new Bitmap(size, size);
        using (Graphics g = Graphics.FromImage(scaled))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.DrawImage(source, 0, 0, size, size);
        }

        Bitmap rounded = new Bitmap(size, size);
        using (Graphics g = Graphics.FromImage(rounded))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = new GraphicsPath())
            {
                // Each corner is a quarter circle in a d-by-d box; with size 72 and radius 16 the
                // boxes start at 0 and 40 on each axis.
                int d = radius * 2;
                path.AddArc(0, 0, d, d, 180, 90);
                path.AddArc(size - d, 0, d, d, 270, 90);
                path.AddArc(size - d, size - d, d, d, 0, 90);
                path.AddArc(0, size - d, d, d, 90, 90);
                path.CloseFigure();
                // Clipping to the path leaves the pixels outside the rounded corners transparent.
                g.SetClip(path);
                g.DrawImage(scaled, 0, 0, size, size);
            }
        }

        scaled.Dispose();
        return rounded;
    }

    /// <summary>
    /// Holds the form icon and header logo returned by LoadBrandAssets.
    /// </summary>
    sealed class BrandAssets
    {
        public Image Logo;
        public Icon Icon;
    }
}
