/*
 * Installs and uninstalls a desktop browser for the current user from one executable. Main opens a
 * Windows Forms setup wizard, or runs the removal path when started with --uninstall, so the same
 * binary is both the installer and the uninstaller it copies into the install folder. The wizard's
 * install handler writes an embedded Mythril.exe into the chosen folder and copies itself there as
 * MythrilUninstall.exe. Depending on checkboxes, it then creates shortcuts and writes per-user
 * registry keys. Removal deletes those shortcuts and keys, and finds the chosen folder through the
 * uninstall entry that every completed install writes.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MythrilInstaller;

internal static class Program
{
    /// <summary>
    /// Windows Forms and its COM-based dialogs, such as the folder browser, need a single-threaded
    /// apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // The flag may sit anywhere in args and matches case-insensitively; it is the argument
        // that the UninstallString written by RegisterUninstaller passes.
        if (args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            RunUninstall();
            return;
        }

        Application.Run(new SetupForm());
    }

    private static void RunUninstall()
    {
        // Any answer but Yes, including closing the box, returns before anything is touched.
        if (MessageBox.Show("Mythril Browser bilgisayarınızdan kaldırılsın mı?", "Mythril Kaldırma", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            // Running browser processes are ended first so their executable and folder can be
            // deleted; each gets at most 1.5 seconds to exit, and a process that cannot be killed
            // is skipped.
            foreach (var process in Process.GetProcessesByName("Mythril"))
            {
                try { process.Kill(); process.WaitForExit(1500); } catch { }
            }

            // This is the same default path the setup form prefills, and it is deleted recursively
            // whether or not the user installed there.
            var installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Mythril");
            var shortcutStart = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Mythril.lnk");
            var shortcutDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Mythril.lnk");
            // A folder picked in setup is only known from the uninstall entry, so it is read before
            // the entry is deleted below.
            var chosenDir = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\MythrilBrowser", "InstallLocation", null) as string;

            if (File.Exists(shortcutStart)) File.Delete(shortcutStart);
            if (File.Exists(shortcutDesktop)) File.Delete(shortcutDesktop);

            // Each of these keys exists only if its checkbox was on during setup, so a missing key
            // must not throw and end the uninstall early.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.mythrilthem", throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Mythril.ThemeFile", throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\MythrilHTML", throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Clients\StartMenuInternet\Mythril", throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MythrilBrowser", throwOnMissingSubKey: false);

            // OpenSubKey returns null when the key is absent, which the null-conditional call
            // below allows for.
            using var regApps = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", writable: true);
            regApps?.DeleteValue("Mythril", throwOnMissingValue: false);

            // The folders go last: the uninstaller copy started from the uninstall list runs from
            // the install folder and can block its delete, which must not skip the registry cleanup.
            if (Directory.Exists(installDir)) Directory.Delete(installDir, recursive: true);
            // A picked folder may hold files of its own, so only the two files setup writes there
            // are removed, and the folder once it is empty.
            if (Directory.Exists(chosenDir))
            {
                // File.Delete does not throw for a missing file, so a folder where setup skipped
                // the uninstaller copy is still cleaned up. When no InstallLocation was stored,
                // chosenDir is null and Directory.Exists returns false, so this block is skipped.
                File.Delete(Path.Combine(chosenDir, "Mythril.exe"));
                File.Delete(Path.Combine(chosenDir, "MythrilUninstall.exe"));
                // The non-recursive delete runs only on an empty folder, so user files left in it
                // keep the folder in place.
                if (!Directory.EnumerateFileSystemEntries(chosenDir).Any()) Directory.Delete(chosenDir);
            }

            MessageBox.Show("Mythril başarıyla kaldırıldı.", "Mythril", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Nothing is rolled back: steps finished before the failure, such as deleted shortcuts
            // or keys, stay done.
            MessageBox.Show("Kaldırma sırasında hata oluştu: " + ex.Message, "Mythril", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

/// <summary>
/// Builds the wizard dialog in code; the control fields are kept because RunInstallAsync reads the
/// folder and checkbox states and updates the progress bar, status text and button.
/// </summary>
internal sealed class SetupForm : Form
{
    private readonly TextBox _dirBox;
    private readonly CheckBox _chkStartMenu;
    private readonly CheckBox _chkDesktop;
    private readonly CheckBox _chkThemeExt;
    private readonly CheckBox _chkDefaultBrowser;
    private readonly CheckBox _chkLaunchAfter;
    private readonly ProgressBar _progress;
    private readonly Label _statusLabel;
    private readonly Button _installBtn;

    /// <summary>
    /// PreserveSig keeps the native HRESULT as the int return, which the only caller ignores.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    public SetupForm()
    {
        Text = "Mythril Kurulum Sihirbazı";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(520, 400);
        BackColor = Color.FromArgb(28, 27, 34);
        ForeColor = Color.FromArgb(251, 251, 254);
        Font = new Font("Segoe UI", 9.5f);

        try
        {
            // ExecutablePath is this setup executable, so the window takes setup's own icon; any
            // failure just leaves the default icon.
            var setupExe = Application.ExecutablePath;
            if (!string.IsNullOrEmpty(setupExe) && File.Exists(setupExe))
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(setupExe);
            }
        }
        catch { }

        var title = new Label
        {
            Text = "Mythril Kurulumu",
            Font = new Font("Segoe UI Semibold", 17f),
            AutoSize = true,
            Location = new Point(28, 24)
        };

        var subtitle = new Label
        {
            Text = "Hafif, özelleştirilebilir masaüstü tarayıcı (v2.0.0)",
            ForeColor = Color.FromArgb(177, 177, 189),
            AutoSize = true,
            Location = new Point(28, 60)
        };

        var dirLabel = new Label
        {
            Text = "Kurulum klasörü",
            ForeColor = Color.FromArgb(177, 177, 189),
            AutoSize = true,
            Location = new Point(28, 98)
        };

        // Prefilled with the same folder that RunUninstall removes by path, so a default install
        // is cleaned up even without the registry entry.
        _dirBox = new TextBox
        {
            Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Mythril"),
            Location = new Point(28, 120),
            Size = new Size(376, 28),
            BackColor = Color.FromArgb(43, 42, 51),
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };

        var browseBtn = new Button
        {
            Text = "Gözat",
            Location = new Point(412, 119),
            Size = new Size(80, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(43, 42, 51),
            ForeColor = Color.White
        };
        browseBtn.FlatAppearance.BorderColor = Color.FromArgb(72, 71, 84);
        // The dialog opens at the current text and writes back only on OK, so cancelling keeps any
        // typed path.
        browseBtn.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = _dirBox.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _dirBox.Text = dialog.SelectedPath;
            }
        };

        // The rows are 28 pixels apart, from y 164 to 276, and every option starts checked.
        _chkStartMenu = MakeCheck("Başlat Menüsü kısayolu oluştur", 164, true);
        _chkDesktop = MakeCheck("Masaüstü kısayolu oluştur", 192, true);
        _chkThemeExt = MakeCheck(".mythrilthem dosya uzantısını Mythril ile ilişkilendir", 220, true);
        _chkDefaultBrowser = MakeCheck("Windows Varsayılan Tarayıcılar listesine Mythril'i kaydet", 248, true);
        _chkLaunchAfter = MakeCheck("Kurulum tamamlandığında Mythril'i başlat", 276, true);

        _progress = new ProgressBar
        {
            Location = new Point(28, 314),
            Size = new Size(464, 10),
            Style = ProgressBarStyle.Continuous
        };

        _statusLabel = new Label
        {
            Text = "Kuruluma hazır.",
            ForeColor = Color.FromArgb(177, 177, 189),
            AutoSize = true,
            Location = new Point(28, 336)
        };

        _installBtn = new Button
        {
            Text = "Kur",
            Location = new Point(382, 344),
            Size = new Size(110, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(10, 132, 255),
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 9.5f)
        };
        _installBtn.FlatAppearance.BorderSize = 0;
        // Exceptions are caught inside RunInstallAsync, so none escapes this async void handler.
        _installBtn.Click += async (_, _) => await RunInstallAsync();

        Controls.AddRange(new Control[]
        {
            title, subtitle, dirLabel, _dirBox, browseBtn,
            _chkStartMenu, _chkDesktop, _chkThemeExt, _chkDefaultBrowser, _chkLaunchAfter,
            _progress, _statusLabel, _installBtn
        });
    }

    /// <summary>
    /// Handle is valid only once the window exists, so the attribute is set here rather than in the
    /// constructor.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            int dark = 1;
            // The returned HRESULT is not checked, and the catch leaves the window as it is if the
            // native call cannot be made.
            DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
        }
        catch { }
    }

    private CheckBox MakeCheck(string text, int y, bool isChecked)
    {
        return new CheckBox
        {
            Text = text,
            Checked = isChecked,
            AutoSize = true,
            Location = new Point(28, y),
            ForeColor = Color.FromArgb(240, 240, 246)
        };
    }

    /// <summary>
    /// Disables the install button, then extracts the payload, copies the uninstaller, runs the
    /// chosen options, registers the uninstall entry and optionally launches the browser. The
    /// button is re-enabled only on failure, because success closes the form. Every step runs on
    /// the UI thread between awaits, and any exception stops the remaining steps and is reported in
    /// a message box.
    /// </summary>
    private async Task RunInstallAsync()
    {
        _installBtn.Enabled = false;
        try
        {
            var targetDir = _dirBox.Text.Trim();
            // Trimming first means a box holding only spaces is rejected here, not passed to
            // CreateDirectory.
            if (string.IsNullOrWhiteSpace(targetDir)) throw new InvalidOperationException("Geçerli bir klasör seçin.");

            _statusLabel.Text = "Mythril.exe çıkarılıyor...";
            _progress.Value = 25;
            // The short await lets the message loop repaint the label and progress bar before the
            // blocking file work starts.
            await Task.Delay(80);

            Directory.CreateDirectory(targetDir);
            var targetExe = Path.Combine(targetDir, "Mythril.exe");
            var uninstallerCopy = Path.Combine(targetDir, "MythrilUninstall.exe");

            // Unlike uninstall, setup refuses to continue rather than killing the browser, since
            // its exe cannot be overwritten while it runs. The folder has already been created at
            // this point.
            var running = Process.GetProcessesByName("Mythril");
            if (running.Length > 0)
            {
                throw new InvalidOperationException("Mythril Browser şu an çalışıyor. Lütfen önce tarayıcıyı kapatıp tekrar 'Kur' butonuna tıklayın.");
            }

            // A null resource stream throws with a message instead of failing later. File.Create
            // truncates an existing Mythril.exe, so reinstalling overwrites the previous binary.
            using (var resStream = typeof(SetupForm).Assembly.GetManifestResourceStream("MythrilSetup.Payload.Mythril.exe")
                ?? throw new InvalidOperationException("Gömülü Mythril.exe bulunamadı."))
            using (var fs = File.Create(targetExe))
            {
                await resStream.CopyToAsync(fs);
            }

            // The copy is skipped when setup is itself running as MythrilUninstall.exe in the
            // target folder, because copying the running file onto itself would fail. The paths
            // are compared as full paths, ignoring case.
            if (!string.IsNullOrEmpty(Application.ExecutablePath) && File.Exists(Application.ExecutablePath) &&
                !Path.GetFullPath(Application.ExecutablePath).Equals(Path.GetFullPath(uninstallerCopy), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(Application.ExecutablePath, uninstallerCopy, overwrite: true);
            }

            _progress.Value = 55;
            _statusLabel.Text = "Kısayollar ve uzantılar kaydediliyor...";

            if (_chkStartMenu.Checked)
            {
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Mythril.lnk"), targetExe);
            }
            if (_chkDesktop.Checked)
            {
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Mythril.lnk"), targetExe);
            }
            if (_chkThemeExt.Checked)
            {
                RegisterMythrilthem(targetExe);
            }
            if (_chkDefaultBrowser.Checked)
            {
                RegisterDefaultBrowser(targetExe);
            }

            // This runs regardless of the checkboxes, so RunUninstall can always read
            // InstallLocation back.
            RegisterUninstaller(targetExe, uninstallerCopy, targetDir);

            _progress.Value = 100;
            _statusLabel.Text = "Kurulum tamamlandı!";

            if (_chkLaunchAfter.Checked)
            {
                // Shell execution starts the exe as a separate process that outlives this setup.
                Process.Start(new ProcessStartInfo(targetExe) { UseShellExecute = true });
            }

            MessageBox.Show("Mythril başarıyla kuruldu.", "Mythril Kurulumu", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Closing the only form ends Application.Run, and with it the setup process.
            Close();
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Kurulum başarısız.";
            MessageBox.Show(ex.Message, "Mythril Kurulum Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _installBtn.Enabled = true;
        }
    }

    /// <summary>
    /// Creates the .lnk through the WScript.Shell COM object in a hidden PowerShell process. Both
    /// paths travel in environment variables, not in the script text, so spaces, quotes or $ in
    /// them are never parsed as PowerShell syntax. The icon is taken from index 0 of the target
    /// exe. The wait is capped at 5 seconds, and the exit code is not read, so a failed script does
    /// not stop the install.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetExe)
    {
        var psScript = "$s=(New-Object -ComObject WScript.Shell).CreateShortcut($env:MYTHRIL_SHORTCUT);$s.TargetPath=$env:MYTHRIL_TARGET;$s.IconLocation=$env:MYTHRIL_TARGET+',0';$s.Description='Mythril Browser';$s.Save()";
        var startInfo = new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -Command \"{psScript}\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false
        };
        startInfo.Environment["MYTHRIL_SHORTCUT"] = shortcutPath;
        startInfo.Environment["MYTHRIL_TARGET"] = targetExe;
        using var proc = Process.Start(startInfo);
        proc?.WaitForExit(5000);
    }

    /// <summary>
    /// Maps the extension to the Mythril.ThemeFile type, which gets the exe's icon and an open
    /// command. For example, opening C:\t\a.mythrilthem runs "…\Mythril.exe" "C:\t\a.mythrilthem";
    /// the quotes keep paths with spaces as single arguments.
    /// </summary>
    private static void RegisterMythrilthem(string exe)
    {
        using (var extensionKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.mythrilthem"))
        {
            extensionKey.SetValue("", "Mythril.ThemeFile");
        }
        using (var iconKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Mythril.ThemeFile\DefaultIcon"))
        {
            iconKey.SetValue("", $"\"{exe}\",0");
        }
        using (var openKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Mythril.ThemeFile\shell\open\command"))
        {
            openKey.SetValue("", $"\"{exe}\" \"%1\"");
        }
    }

    /// <summary>
    /// Defines the MythrilHTML type used for web links and pages, and a StartMenuInternet client
    /// whose Capabilities list which protocols and extensions map to which type. The
    /// RegisteredApplications value points Windows at that Capabilities key so the browser is
    /// offered in its default-apps choices; nothing here makes it the default by itself.
    /// </summary>
    private static void RegisterDefaultBrowser(string exe)
    {
        using (var progKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\MythrilHTML"))
        {
            progKey.SetValue("", "Mythril HTML Document");
        }
        using (var iconKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\MythrilHTML\DefaultIcon"))
        {
            iconKey.SetValue("", $"\"{exe}\",0");
        }
        using (var cmdKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\MythrilHTML\shell\open\command"))
        {
            cmdKey.SetValue("", $"\"{exe}\" \"%1\"");
        }

        using (var clientKey = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\Mythril"))
        {
            clientKey.SetValue("", "Mythril");
        }
        using (var capDetails = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\Mythril\Capabilities"))
        {
            capDetails.SetValue("ApplicationName", "Mythril");
            capDetails.SetValue("ApplicationDescription", "Mythril — Düşük RAM kullanımlı özelleştirilebilir masaüstü tarayıcı");
            capDetails.SetValue("ApplicationIcon", $"\"{exe}\",0");
            // CreateSubKey takes the full path from HKEY_CURRENT_USER, so these keys do not depend
            // on capDetails still being open.
            using (var urlAssoc = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\Mythril\Capabilities\URLAssociations"))
            {
                urlAssoc.SetValue("http", "MythrilHTML");
                urlAssoc.SetValue("https", "MythrilHTML");
            }
            using (var fileAssoc = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\Mythril\Capabilities\FileAssociations"))
            {
                fileAssoc.SetValue(".htm", "MythrilHTML");
                fileAssoc.SetValue(".html", "MythrilHTML");
                fileAssoc.SetValue(".mythrilthem", "Mythril.ThemeFile");
            }
        }
        using (var openKey = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\Mythril\shell\open\command"))
        {
            // The client's own open command starts the browser with no argument.
            openKey.SetValue("", $"\"{exe}\"");
        }
        using (var regApps = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
        {
            regApps.SetValue("Mythril", @"Software\Clients\StartMenuInternet\Mythril\Capabilities");
        }
    }

    /// <summary>
    /// Writes the entry that the Windows installed-apps list shows. UninstallString quotes the
    /// copy's path and adds the --uninstall flag that Main checks, so removal from that list runs
    /// RunUninstall. InstallLocation is the value RunUninstall reads back to find a user-chosen
    /// folder. NoModify and NoRepair are set as DWORD 1, so Windows offers no modify or repair
    /// action.
    /// </summary>
    private static void RegisterUninstaller(string exe, string uninstallerCopy, string installDir)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MythrilBrowser");
        key.SetValue("DisplayName", "Mythril Browser");
        key.SetValue("DisplayVersion", "2.0.0");
        key.SetValue("Publisher", "Mythril");
        key.SetValue("DisplayIcon", $"\"{exe}\",0");
        key.SetValue("InstallLocation", installDir);
        key.SetValue("UninstallString", $"\"{uninstallerCopy}\" --uninstall");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }
}
