using System;
using System.IO;
using System.Windows.Forms;

namespace LawDesktop {
    internal static class Program {
        [STAThread]
        static void Main(string[] args) {
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--selftest") MainForm.SelfTest = true;
                else if (args[i] == "--settings-debug") MainForm.SettingsDebug = true;
                else if (args[i] == "--mirror-debug") MainForm.MirrorDebug = true;
                else if (args[i] == "--shots" && i + 1 < args.Length) {
                    ShotMode.On = true;
                    ShotMode.Dir = Path.GetFullPath(args[++i]);
                    Directory.CreateDirectory(ShotMode.Dir);
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
