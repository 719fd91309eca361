using Microsoft.Win32;
using Xunit;

namespace MythrilInstaller.Tests;

public sealed class SetupTests : IDisposable
{
    private const string Wizard = "Mythril Kurulum Sihirbazı";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MythrilBrowser";
    private static readonly string DefaultDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Mythril");
    private readonly string _temp = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Guid.NewGuid().ToString())).FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public void WizardOpensWithDefaultsAndRefusesABlankFolder()
    {
        var before = Directory.GetFileSystemEntries(Environment.CurrentDirectory);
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
            () => Ui.Answer("Mythril Kurulum Hatası", DialogResult.OK),
            () =>
            {
                var form = Ui.Window(Wizard)!;
                if (!Ui.All<Button>(form).Single(b => b.Text == "Kur").Enabled) return false;
                Assert.Contains(Ui.All<Label>(form), l => l.Text == "Kurulum başarısız.");
                form.Close();
                return true;
            });
        Assert.Equal(before, Directory.GetFileSystemEntries(Environment.CurrentDirectory));
        Assert.False(Directory.Exists(DefaultDir));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
    }

    [Fact]
    public void BrowseOpensAtTheTypedFolderAndPutsTheChosenOneInTheBox()
    {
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
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text != Wizard);
                if (dialog == null) return false;
                var tree = Ui.All<TreeView>(dialog).Single();
                var node = tree.SelectedNode;
                if (node == null) return false;
                Assert.Equal(Path.GetFileName(_temp), node.Text);
                node.Expand();
                tree.SelectedNode = node.Nodes.Cast<TreeNode>().Single(n => n.Text == "picked");
                Ui.Click(dialog, "OK");
                return true;
            },
            () =>
            {
                var form = Ui.Window(Wizard)!;
                if (Application.OpenForms.Count > 1) return false;
                Assert.Equal(picked, Ui.All<TextBox>(form).Single().Text);
                form.Close();
                return true;
            });
    }
}
