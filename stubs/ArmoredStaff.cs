// Stand-in for the desktop app that the installer ships, which is not part of this source:
// a plain window that stays open until it is closed.
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

class ArmoredStaff {
    static void Main() {
        // Mono names another process after its runtime's file (mono-sgen), so under Mono the
        // stand-in starts again from a copy of the runtime named ArmoredStaff, which the installer
        // finds by name.
        if (File.Exists("/proc/self/comm") && File.ReadAllText("/proc/self/comm").Trim() != "ArmoredStaff") {
            string runtime = Path.Combine(Path.GetTempPath(), "ArmoredStaff");
            if (!File.Exists(runtime)) File.Copy("/proc/self/exe", runtime);
            Process.Start(new ProcessStartInfo(runtime, "\"" + Assembly.GetExecutingAssembly().Location + "\"") { UseShellExecute = false });
            return;
        }
        Application.Run(new Form { Text = "ArmoredStaff" });
    }
}
