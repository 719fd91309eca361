/*
 * Drives the installer's Main through Ui.Run, each step polled until its window appears, then
 * checks the files, shortcuts and current-user registry keys that install writes and uninstall
 * removes. The constructor moves the current folder into a fresh folder under home and creates the
 * desktop folder. Dispose uninstalls, restores the old folder and deletes the fresh one. Install
 * and Uninstall wrap the wizard and the uninstall prompts, so most tests only pick a folder, ticks
 * and the expected reply box.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace MythrilInstaller.Tests;

/// <summary>
/// The test command points HOME at a temporary folder, where Mono keeps the registry, the desktop
/// and LocalApplicationData; each test ends with the program's own uninstall.
/// </summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// Forms are found by exact title: the wizard by this one, the result message boxes by the next
    /// two, which are answered with OK.
    /// </summary>
    private const string Wizard = "Mythril Kurulum Sihirbazı";
    private const string Succeeded = "Mythril Kurulumu";
    private const string Failed = "Mythril Kurulum Hatası";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MythrilBrowser";
    /// <summary>
    /// The uninstall test expects every one of these keys to be gone afterwards.
    /// </summary>
    private static readonly string[] Keys =
    {
        @"Software\Classes\.mythrilthem", @"Software\Classes\Mythril.ThemeFile", @"Software\Classes\MythrilHTML",
        @"Software\Clients\StartMenuInternet\Mythril", UninstallKey
    };
    /// <summary>
    /// The wizard's text box starts with this path, and Install keeps it when given a null folder.
    /// </summary>
    private static readonly string DefaultDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Mythril");
    private static readonly string DesktopShortcut =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Mythril.lnk");

    /// <summary>
    /// Read at construction, before the constructor changes the current folder, so Dispose can put
    /// the runner's folder back.
    /// </summary>
    private readonly string _cwd = Environment.CurrentDirectory;
    // Under the home folder, since Mono's folder dialog opens only at paths below its roots.
    private readonly string _temp = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Guid.NewGuid().ToString())).FullName;
    // Mono's Programs folder is "", so the Start Menu shortcut lands in the current folder.
    private string StartShortcut => Path.Combine(_temp, "Mythril.lnk");
    private string AppDir => Path.Combine(_temp, "app");

    public SetupTests()
    {
        // Every test runs with _temp as the current folder, which is where StartShortcut resolves.
        Environment.CurrentDirectory = _temp;
        // A Windows desktop folder always exists; a new home folder has none.
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopShortcut));
    }

    public void Dispose()
    {
        // This runs while _temp is still the current folder, so the Start Menu shortcut is found
        // and removed before the folder is deleted.
        Uninstall();
        Environment.CurrentDirectory = _cwd;
        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public void WizardOpensWithDefaultsAndRefusesABlankFolder()
    {
        // The first step returns false until the wizard is open; a folder of only whitespace must
        // raise the failure box, which the second step answers.
        Ui.Run(new string[0],
            () =>
            {
                var form = Ui.Window(Wizard);
                if (form == null) return false;
                var box = Ui.All<TextBox>(form).Single();
                Assert.Equal(DefaultDir, box.Text);
                Assert.Equal(5, Ui.All<CheckBox>(form).Count(c => c.Checked));
                box.Text = "  \t ";
                Ui.Click(form, "Kur");
                return true;
            },
            () => Ui.Answer(Failed, DialogResult.OK),
            () =>
            {
                var form = Ui.Window(Wizard)!;
                // Kur can be disabled while an install runs, so this step waits until it is
                // enabled again before checking the result label.
                if (!Ui.All<Button>(form).Single(b => b.Text == "Kur").Enabled) return false;
                Assert.Contains(Ui.All<Label>(form), l => l.Text == "Kurulum başarısız.");
                form.Close();
                return true;
            });
        // _temp is the current folder, so an empty _temp also shows that no Start Menu shortcut
        // was written.
        Assert.Empty(Directory.GetFileSystemEntries(_temp));
        Assert.False(Directory.Exists(DefaultDir));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
    }

    [Fact]
    public void BrowseOpensAtTheTypedFolderAndPutsTheChosenOneInTheBox()
    {
        // Created inside _temp so that it appears as a child node of the folder the dialog opens
        // at.
        var picked = Directory.CreateDirectory(Path.Combine(_temp, "picked")).FullName;
        Ui.Run(new string[0],
            () =>
            {
                var form = Ui.Window(Wizard);
                if (form == null) return false;
                Ui.All<TextBox>(form).Single().Text = _temp;
                Ui.Click(form, "Gözat");
                return true;
            },
            () =>
            {
                // The folder dialog is any open form whose title differs from the wizard's.
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text != Wizard);
                var tree = dialog == null ? null : Ui.All<TreeView>(dialog).Single();
                if (tree?.SelectedNode == null) return false;
                Assert.Equal(Path.GetFileName(_temp), tree.SelectedNode.Text);
                tree.SelectedNode.Expand();
                tree.SelectedNode = tree.SelectedNode.Nodes.Cast<TreeNode>().Single(n => n.Text == "picked");
                Ui.Click(dialog!, "OK");
                return true;
            },
            () =>
            {
                // Waits until the dialog has closed and only the wizard remains.
                if (Application.OpenForms.Count > 1) return false;
                var form = Ui.Window(Wizard)!;
                Assert.Equal(picked, Ui.All<TextBox>(form).Single().Text);
                form.Close();
                return true;
            });
    }

    [Fact]
    public void InstallWritesTheBrowserItsShortcutsAndRegistrations()
    {
        Install(AppDir, new[] { true, true, true, true, false }, Succeeded);
        var exe = Path.Combine(AppDir, "Mythril.exe");
        var uninstaller = Path.Combine(AppDir, "MythrilUninstall.exe");
        using var payload = new MemoryStream();
        // The installed executable must match the embedded resource byte for byte.
        typeof(SetupForm).Assembly.GetManifestResourceStream("MythrilSetup.Payload.Mythril.exe")!.CopyTo(payload);
        Assert.Equal(payload.ToArray(), File.ReadAllBytes(exe));
        Assert.True(File.Exists(uninstaller));
        // Shortcuts are read as text here, and each must hold the executable path once surrounding
        // whitespace is trimmed.
        Assert.Equal(exe, File.ReadAllText(StartShortcut).Trim());
        Assert.Equal(exe, File.ReadAllText(DesktopShortcut).Trim());
        // An empty value name reads the key's default value.
        Assert.Equal($"\"{exe}\" \"%1\"", Value(@"Software\Classes\Mythril.ThemeFile\shell\open\command", ""));
        Assert.Equal(@"Software\Clients\StartMenuInternet\Mythril\Capabilities", Value(@"Software\RegisteredApplications", "Mythril"));
        // Uninstall below starts the program with this same flag.
        Assert.Equal($"\"{uninstaller}\" --uninstall", Value(UninstallKey, "UninstallString"));
    }

    [Fact]
    public void InstallWritesOnlyTheTickedPartsAndAlwaysTheUninstallEntry()
    {
        // The ticks map in order to the Start Menu shortcut, the desktop shortcut, the theme file
        // association and the browser registration, which these asserts check one by one.
        Install(AppDir, new[] { true, false, true, false, false }, Succeeded);
        Assert.True(File.Exists(StartShortcut));
        Assert.False(File.Exists(DesktopShortcut));
        Assert.Equal("Mythril.ThemeFile", Value(@"Software\Classes\.mythrilthem", ""));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\MythrilHTML"));
        Assert.Null(Value(@"Software\RegisteredApplications", "Mythril"));
        Assert.Equal("Mythril Browser", Value(UninstallKey, "DisplayName"));
    }

    [Fact]
    public void InstallRefusesWhileTheBrowserRuns()
    {
        using var browser = StartBrowser();
        // A process named Mythril is running, so the install must end in the failure box and leave
        // no executable behind.
        Install(AppDir, new[] { true, true, true, true, true }, Failed);
        Assert.False(File.Exists(Path.Combine(AppDir, "Mythril.exe")));
    }

    [Fact]
    public void UninstallAsksFirstThenEndsTheBrowserAndRemovesAllTheInstallWrote()
    {
        Install(null, new[] { true, true, true, true, false }, Succeeded);
        using var browser = StartBrowser();

        // The flag is recognised in upper case and in any position; answering No must leave the
        // browser running and every installed part in place.
        Ui.Run(new[] { "x", "--UNINSTALL" }, () => Ui.Answer("Mythril Kaldırma", DialogResult.No));
        Assert.False(browser.HasExited);
        Assert.True(Directory.Exists(DefaultDir) && File.Exists(StartShortcut) && File.Exists(DesktopShortcut));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(UninstallKey));

        // After Yes, the browser process must be ended and a second box titled Mythril is answered
        // with OK.
        Ui.Run(new[] { "--UNINSTALL", "y" }, () => Ui.Answer("Mythril Kaldırma", DialogResult.Yes), () => Ui.Answer("Mythril", DialogResult.OK));
        Assert.True(browser.HasExited);
        Assert.False(Directory.Exists(DefaultDir) || File.Exists(StartShortcut) || File.Exists(DesktopShortcut));
        Assert.All(Keys, key => Assert.Null(Registry.CurrentUser.OpenSubKey(key)));
        Assert.Null(Value(@"Software\RegisteredApplications", "Mythril"));
    }

    [Fact]
    public void UninstallRemovesTheFilesSetupWroteInAPickedFolderAndKeepsTheRest()
    {
        // A file already in the chosen folder must survive uninstall, and so must the folder that
        // holds it.
        var notes = Path.Combine(Directory.CreateDirectory(AppDir).FullName, "notes.txt");
        File.WriteAllText(notes, "");
        Install(AppDir, new[] { false, false, false, false, false }, Succeeded);
        Uninstall();
        Assert.Equal(new[] { notes }, Directory.GetFileSystemEntries(AppDir));
    }

    private static void Uninstall() =>
        Ui.Run(new[] { "--uninstall" }, () => Ui.Answer("Mythril Kaldırma", DialogResult.Yes), () => Ui.Answer("Mythril", DialogResult.OK));

    /// <summary>Ticks the five options as given, starts Kur and answers the box titled reply.</summary>
    private static void Install(string? dir, bool[] ticks, string reply)
    {
        // Steps run in order, each retried every timer tick until it returns true.
        var steps = new List<Func<bool>>
        {
            () =>
            {
                var form = Ui.Window(Wizard);
                if (form == null) return false;
                if (dir != null) Ui.All<TextBox>(form).Single().Text = dir;
                var checks = Ui.All<CheckBox>(form).ToList();
                // Ticks are applied by index to the check boxes in control order; boxes beyond the
                // array keep their state.
                for (var i = 0; i < ticks.Length; i++) checks[i].Checked = ticks[i];
                Ui.Click(form, "Kur");
                return true;
            },
            () => Ui.Answer(reply, DialogResult.OK)
        };
        // Success closes the wizard by itself; after a failure it stays open.
        if (reply == Failed) steps.Add(() => { Ui.Window(Wizard)!.Close(); return true; });
        // No arguments starts the wizard rather than the uninstaller.
        Ui.Run(new string[0], steps.ToArray());
    }

    /// <summary>
    /// Returns null when either the key or the named value is absent.
    /// </summary>
    private static object? Value(string key, string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        return k?.GetValue(name);
    }

    /// <summary>Mono names managed processes mono-sgen, so a copy of a native program named Mythril stands for the running browser.</summary>
    private Process StartBrowser()
    {
        // The copy lives in _temp, so it is deleted with that folder in Dispose.
        var path = Path.Combine(_temp, "Mythril");
        File.Copy("/bin/sleep", path);
        return Process.Start(path, "60");
    }
}
