// Stand-in for Mythril Browser, the program that setup embeds and installs, which is not in this
// repository: a window titled Mythril that shows the arguments it was started with, so that the
// launch after the install and the registered "…\Mythril.exe" "%1" open commands can be seen to work.
using System.Drawing;

namespace MythrilStub;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var form = new Form { Text = "Mythril", ClientSize = new Size(480, 160) };
        form.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Mythril (yer tutucu)\nArgümanlar: " + string.Join(" ", args) });
        Application.Run(form);
    }
}
