using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using WeltaDor.Installer;
using Xunit;

namespace WeltaDor.Tests {
    public class InstallerTests {
        [Fact]
        public void InstallHandsTheCabToTheDevice() {
            string ceappmgr = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ceappmgr");
            // Wait for the stub to finish registering before the installer form runs, so the
            // install never races the registration.
            Process.Start(new ProcessStartInfo(ceappmgr, "--register") { UseShellExecute = false }).WaitForExit();
            string device = SMSParserTests.Device();
            string folder = Directory.CreateDirectory(Path.Combine(device, "Install")).FullName;

            Form1 form = new Form1();
            form.Show();
            Assert.Equal("WeltaDor Sudoku", form.Text);
            // The default is the system temp folder; point it at a folder under the device so
            // leftovers can be counted.
            Assert.Equal(Path.GetTempPath(), form.Controls["TxtTempPath"].Text);
            form.Controls["TxtTempPath"].Text = folder;
            ((Button)form.Controls["CmdInstall"]).PerformClick();

            string cab = Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(device, "Sudoku.CAB")));
            Assert.Contains("WeltaDorSudoku.exe", cab);
            // Install must leave nothing behind in the temp folder.
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
