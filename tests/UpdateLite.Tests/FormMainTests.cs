/*
 * Runs FormMain and DynamicCompiler directly. One test picks double mode and pumps messages until
 * the device combo fills. The other builds an exe from a random firmware file and checks the
 * firmware resource embedded in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DynamicCompileExe;
using RendaTia;
using Xunit;

namespace UpdateLite.Tests
{
    public class FormMainTests
    {
        [Fact]
        public void FormMain_FillsTheDeviceComboForTheChosenType()
        {
            TestDevices.Write(
                "1234 5678 31 DG0001 vid_1234&pid_5678&mi_01&col02 -",
                "1234 5678 F8 DM0002 vid_1234&pid_5678&mi_01&col02 -");
            using (FormMain formMain = new FormMain())
            {
                formMain.Show();
                ((ComboBox)formMain.Controls["comboBoxFileType"]).SelectedItem = APP_Enum.BinFileType.DOUBLE_MODE;
                ComboBox comboBoxDevice = (ComboBox)formMain.Controls["comboBoxDevice"];
                Stopwatch stopwatch = Stopwatch.StartNew();
                // The combo may fill only after a scan, so messages are pumped until it has items
                // or 10 s pass. Of the two devices, only DM0002 is double-mode.
                while (comboBoxDevice.Items.Count == 0 && stopwatch.ElapsedMilliseconds < 10000)
                    Application.DoEvents();

                Assert.Equal(new object[] { @"USB\VID_1234&PID_5678\DM0002" }, comboBoxDevice.Items.Cast<object>());
            }
        }

        [Fact]
        public void BulidExe_EmbedsTheFirmwareBlankedBeforeItsStartAddress()
        {
            string directory = Path.Combine(Path.GetTempPath(), "updatelite-build-test");
            Directory.CreateDirectory(directory);
            string binFile = Path.Combine(directory, "firmware.bin");
            string exeFile = Path.Combine(directory, "lite.exe");
            byte[] firmware = new byte[28672 + 500];
            new Random(2).NextBytes(firmware);
            File.WriteAllBytes(binFile, firmware);
            // Removing an exe left by an earlier run ensures that the checks read the one BulidExe
            // writes now.
            File.Delete(exeFile);

            string currentDirectory = Environment.CurrentDirectory;
            // This Windows Forms timer ticks on this thread whenever messages are pumped. Every
            // 500 ms it closes each open form, so no window raised by BulidExe can hold the test.
            Timer closeMessageBox = new Timer();
            closeMessageBox.Interval = 500;
            closeMessageBox.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    form.Close();
            };
            try
            {
                // BulidExe runs with the current directory set to src/UpdateLite/bin/Debug, five
                // levels above the test output. The finally block restores the directory because
                // it is process-wide.
                Environment.CurrentDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/UpdateLite/bin/Debug");
                closeMessageBox.Start();
                new DynamicCompiler().BulidExe(APP_Enum.BinFileType.DOUBLE_MODE, binFile, exeFile);
            }
            finally
            {
                closeMessageBox.Dispose();
                Environment.CurrentDirectory = currentDirectory;
            }

            Assembly liteExe = Assembly.Load(File.ReadAllBytes(exeFile));
            Assert.Equal(new[] { "compxbinfilefirmware.bin" }, liteExe.GetManifestResourceNames());
            MemoryStream resource = new MemoryStream();
            liteExe.GetManifestResourceStream("compxbinfilefirmware.bin").CopyTo(resource);
            byte[] embedded = resource.ToArray();
            // Bytes before the double-mode start address 28672 must read 0xFF, the rest must equal
            // the file, and the length must be unchanged.
            Assert.True(embedded.Take(28672).All(b => b == 0xFF));
            Assert.Equal(firmware.Skip(28672), embedded.Skip(28672));
            Assert.Equal(firmware.Length, embedded.Length);
        }
    }
}
