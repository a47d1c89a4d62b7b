/*
 * Runs each job end to end by clicking MainForm's buttons and pumping window messages until the
 * run finishes, then checks the status line, the device text, which buttons are enabled, and what
 * reached the board's flash file or the device process. Each test gets its own temporary boards
 * folder, exported as AT91BOOT_BOARDS, plus a firmware file beside it; Dispose removes them
 * together with the ini file. Board writes a flash file and an ini file pointing binaryPath at the
 * firmware, and StartDevice launches apical_device and waits until its port path exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

using ApiCal_Upgrade_Utility.IniFileModel;

// The jobs share MainForm.Instance, the ini file and the stand-in device's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApiCal_Upgrade_Utility.Tests
{
    /// <summary>
    /// Each job through MainForm's buttons, as a user starts it, against the stand-in board and
    /// device that stubs/run builds and puts on the paths.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Passed to apical_device as its port and polled with File.Exists, so the process must
        /// create this path before a search can find it.
        /// </summary>
        private const string DEVICE_PORT = "/dev/ttyACM42";
        /// <summary>
        /// The POSIX signal number of SIGTERM.
        /// </summary>
        private const int SIGTERM = 15;
        /// <summary>
        /// IniFile reads the assembly name plus .ini from the base directory, so this name must
        /// match the assembly name for the tests' settings to be seen.
        /// </summary>
        private static readonly string iniPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "ApiCal_Upgrade_Utility.ini");

        /// <summary>
        /// A new random folder per test, since xUnit builds a fresh instance of the class for every
        /// test.
        /// </summary>
        private readonly string boards = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string firmwarePath;
        private readonly List<string> deviceOutput = new List<string>();
        private readonly MainForm form;
        private Process device;

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        public JobTests()
        {
            Directory.CreateDirectory(boards);
            // Sits beside the folder, not in it, so the recursive folder delete leaves it and
            // Dispose deletes it separately.
            firmwarePath = boards + ".bin";
            // Set for this process before the form exists, pointing at this test's folder.
            Environment.SetEnvironmentVariable("AT91BOOT_BOARDS", boards);
            form = new MainForm();
            // PerformClick raises Click only on a button that can be selected, which needs the
            // form shown.
            form.Show();
        }

        public void Dispose()
        {
            // The device is stopped first; File.Delete does nothing for a file a test never wrote.
            StopDevice();
            form.Dispose();
            File.Delete(iniPath);
            Directory.Delete(boards, true);
            File.Delete(firmwarePath);
        }

        [Fact]
        public void SearchShowsBoardInBootModeAsBlankAndAllowsProgram()
        {
            // A 16-byte zeroed flash file named board, which the search lists as \USBserial\board.
            File.WriteAllBytes(Path.Combine(boards, "board"), new byte[16]);

            Assert.Equal("Device found.", Click("searchButton"));
            Assert.Contains(@"Port: \USBserial\board", Text("deviceLabel"));
            Assert.Contains("Type: blank", Text("deviceLabel"));
            Assert.True(Find("programButton").Enabled);
            Assert.False(Find("rebootButton").Enabled || Find("setTimeButton").Enabled);
        }

        [Fact]
        public void SearchShowsProgrammedDeviceOrSaysNoneFound()
        {
            // No board file and no device process yet, so nothing answers.
            Assert.Equal("No device found.", Click("searchButton"));
            Assert.False(Find("programButton").Enabled || Find("rebootButton").Enabled);

            StartDevice();
            Assert.Equal("Device found.", Click("searchButton"));
            // Matches the four arguments StartDevice passes, in the label's line order.
            Assert.Equal(string.Join("\n", "Port: " + DEVICE_PORT, "Type: programmed",
                "Firmware version: 2.1.0", "Serial number: SN-1234", "Bluetooth: ON"), Text("deviceLabel"));
            Assert.True(Find("rebootButton").Enabled && Find("setTimeButton").Enabled);
            Assert.False(Find("programButton").Enabled);
        }

        [Fact]
        public void CancelDuringSearchEndsItAsCancelled()
        {
            File.WriteAllBytes(Path.Combine(boards, "board"), new byte[16]);

            // The worker pauses a second after reporting the board; Cancel comes in that pause.
            Press("searchButton");
            while (Text("deviceLabel") == string.Empty) Pump();
            Assert.Equal("Cancelled.", Click("cancelButton"));
        }

        [Fact]
        public void ProgramWritesFirmwareFileIntoBoardFlash()
        {
            // More than one 4096-byte applet buffer, and no two buffers alike.
            byte[] firmware = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7 + i / 4096)).ToArray();
            // Flash size equals the 10000-byte firmware so it fits exactly; with i / 4096 added,
            // byte 0 is 0 but byte 4096 is (28672 + 1) mod 256 = 1, so equal offsets in different
            // buffers differ.
            string board = Board(firmware.Length, firmware);

            Click("searchButton");
            Assert.Equal("Program succeeded.", Click("programButton"));
            // The whole flash file must equal the firmware byte for byte.
            Assert.Equal(firmware, File.ReadAllBytes(board));
        }

        [Fact]
        public void ProgramShowsEachFailure()
        {
            // No firmware is written, so the ini names a file that does not exist.
            string board = Board(4096, null);
            Click("searchButton");

            Assert.Equal("Program failed: the firmware file could not be read.", Click("programButton"));
            // A failed run must leave the 4096-byte flash all zero.
            Assert.Equal(new byte[4096], File.ReadAllBytes(board));

            // A firmware file that another program holds open cannot be read for the upload.
            File.WriteAllBytes(firmwarePath, new byte[] { 1, 2, 3 });
            // FileShare.None keeps every other open out until the using block ends.
            using (new FileStream(firmwarePath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.Equal("Program failed.", Click("programButton"));
            }
            Assert.Equal(new byte[4096], File.ReadAllBytes(board));

            // The flash applet refuses a write past the end of the flash.
            File.WriteAllBytes(firmwarePath, new byte[5000]);
            // 5000 bytes into a 4096-byte flash.
            Assert.Equal("Program failed: an applet did not complete.", Click("programButton"));

            string applet = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "applets", "applet-flash.bin");
            // With the applet moved away LoadApplet returns null; the finally block puts it back
            // so later tests find it.
            File.Move(applet, applet + ".moved");
            try
            {
                Assert.Equal("Program failed: an applet could not be loaded.", Click("programButton"));
                // An empty applet file loads, yet the run ends with the generic failure text.
                File.WriteAllBytes(applet, new byte[0]);
                Assert.Equal("Program failed.", Click("programButton"));
            }
            finally
            {
                File.Delete(applet);
                File.Move(applet + ".moved", applet);
            }

            // Without the board file the port cannot be opened.
            File.Delete(board);
            Assert.Equal("Program failed: the port could not be opened.", Click("programButton"));
        }

        [Fact]
        public void RebootSendsRebootCommand()
        {
            StartDevice();
            Click("searchButton");

            Assert.Equal("Reboot succeeded.", Click("rebootButton"));
            // Locked because OutputDataReceived adds lines from another thread.
            lock (deviceOutput) Assert.Contains("device got REBOOT", deviceOutput);
        }

        [Fact]
        public void SetTimeSendsPcTimeOrFailsWhenDeviceIsGone()
        {
            StartDevice();
            Click("searchButton");

            Assert.Equal("Set time succeeded.", Click("setTimeButton"));
            string sent;
            // The newest TIME line is taken; Substring(16) skips the 16 characters of "device got
            // TIME " and leaves the timestamp.
            lock (deviceOutput) sent = deviceOutput.Last(line => line.StartsWith("device got TIME "));
            DateTime time = DateTime.ParseExact(sent.Substring(16), "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture);
            // Allows a minute either way between the time sent and now.
            Assert.InRange((DateTime.Now - time).TotalMinutes, -1, 1);

            // After SIGTERM the port link is gone, so no OK comes back and the set-time reports
            // failure.
            StopDevice();
            Assert.Equal("Set time failed.", Click("setTimeButton"));
        }

        [Fact]
        public void IniFileGivesDefaultUnlessSectionAndKeyAreThere()
        {
            // Dispose deletes the ini file, so none exists at this point.
            Assert.Equal("default", IniFile.ReadString("mainForm", "binaryPath", "default"));

            // The key is found under MAINFORM despite different case and spaces round "="; the
            // comment line has no "=" and the binaryPath under other belongs to another section.
            File.WriteAllText(iniPath, "[other]\nbinaryPath=other\n[MAINFORM]\n; comment\nBinaryPath = fw.bin\n");
            Assert.Equal("fw.bin", IniFile.ReadString("mainForm", "binaryPath", "default"));
            Assert.Equal("default", IniFile.ReadString("mainForm", "missing", "default"));
            Assert.Equal("default", IniFile.ReadString("missing", "binaryPath", "default"));
        }

        // Private Methods

        /// <summary>
        /// A zero-filled board of the given flash size, and the ini file naming a firmware file
        /// beside the board folder, written when given.
        /// </summary>
        private string Board(int flashSize, byte[] firmware)
        {
            string board = Path.Combine(boards, "board");
            File.WriteAllBytes(board, new byte[flashSize]);
            if (firmware != null) File.WriteAllBytes(firmwarePath, firmware);
            // binaryPath is written even when no firmware is, so a run can be pointed at a file
            // that does not exist.
            File.WriteAllText(iniPath, "[mainForm]\nbinaryPath=" + firmwarePath + "\n");
            return board;
        }

        private void StartDevice()
        {
            device = new Process();
            // Arguments are port, firmware version, serial number and Bluetooth state, the values
            // the search test expects on the device label.
            device.StartInfo = new ProcessStartInfo("apical_device", DEVICE_PORT + " 2.1.0 SN-1234 ON")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // e.Data is null when the stream ends, and that null is added too.
            device.OutputDataReceived += (sender, e) => { lock (deviceOutput) deviceOutput.Add(e.Data); };
            device.Start();
            // Without BeginOutputReadLine no OutputDataReceived events are raised.
            device.BeginOutputReadLine();
            while (!File.Exists(DEVICE_PORT)) Thread.Sleep(10);
        }

        private void StopDevice()
        {
            // Returns early when no device runs, so a second call does nothing.
            if (device == null) return;
            // A terminated device removes its port link; a killed one would leave it behind.
            kill(device.Id, SIGTERM);
            // Waiting for exit lets the device remove its port link before the test goes on.
            device.WaitForExit();
            device = null;
        }

        private Control Find(string name)
        {
            // Searches nested controls too; [0] throws when no control has the name.
            return form.Controls.Find(name, true)[0];
        }

        private string Text(string name)
        {
            return Find(name).Text;
        }

        private void Press(string button)
        {
            // The worker reports to the thread that started it through this context, as it does to
            // the UI thread of the running program.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ((Button)Find(button)).PerformClick();
        }

        /// <summary>
        /// Presses the button and returns the status line once the run it started has completed.
        /// </summary>
        private string Click(string button)
        {
            // Waits up to 60 seconds for Cancel to go disabled, which ProgrammerCompleted does
            // through EnableButtons(false); after the deadline the status line is returned as it
            // stands.
            Press(button);
            DateTime end = DateTime.Now.AddSeconds(60);
            while (Find("cancelButton").Enabled && DateTime.Now < end) Pump();
            return Text("statusLabel");
        }

        private static void Pump()
        {
            // DoEvents runs queued messages, including the worker's reports posted through the
            // WindowsFormsSynchronizationContext.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
