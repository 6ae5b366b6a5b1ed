// Stand-in for DorriVo MOD.exe, the program that the setup installs and the uninstaller removes;
// the real program is not in this repository. It only shows that it runs and from which folder,
// and keeps running until its window is closed, so the setup's launch and the process-ending
// steps have a real process to act on.
using System;
using System.Windows.Forms;

namespace DorriVoMod
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var form = new Form { Text = "DorriVo MOD (stand-in)", Width = 520, Height = 160 };
            form.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "DorriVo MOD (stand-in) is running from:\n" + AppContext.BaseDirectory });
            Application.Run(form);
        }
    }
}
