/*
 * Connects the buttons to one ProgrammerWorker and turns its reports into the device text,
 * progress bar and status line. Every button except Cancel goes through Start, which packs the
 * chosen mode with the port and type of the last device found and runs the worker. foundDevice is
 * the state the methods share: a search clears it when it starts, ProgrammerProgressChanged sets
 * it from the search's report, and EnableButtons decides from it which operations are offered.
 * ProgrammerCompleted switches the buttons back and writes the outcome.
 */
using System;
using System.IO;
using System.Windows.Forms;

using ApiCal_Upgrade_Utility.ProgrammerWorkerModel;

namespace ApiCal_Upgrade_Utility
{
    /// <summary>
    /// The window: starts each operation of its ProgrammerWorker from a button and shows what the
    /// worker reports back.
    /// </summary>
    public partial class MainForm : Form
    {
        // Indexed by EOperatingModeType and EResultCodeType.
        private static readonly string[] operationNames =
            { "Nothing", "Search", "Reboot", "Program", "Set time" };
        /// <summary>
        /// A status line is an operation name, a space and one of these, so mode 3 with result 0
        /// reads "Program succeeded."; a search's outcome is worded separately.
        /// </summary>
        private static readonly string[] resultTexts =
        {
            "succeeded.",
            "was cancelled.",
            "failed: the port could not be opened.",
            "failed: an applet could not be loaded.",
            "failed: an applet could not be written to the board.",
            "failed: the applet mailbox could not be written.",
            "failed: an applet could not be started.",
            "failed: an applet did not complete.",
            "failed: the firmware file could not be read.",
            "failed.",
        };

        /// <summary>
        /// One worker serves every button; EnableButtons(true) disables every starting button, so a
        /// second run cannot start while one is active.
        /// </summary>
        private readonly ProgrammerWorker worker = new ProgrammerWorker();
        // The device the last search reported; null when none was found.
        private ProgrammerWorker.ProgressParameter foundDevice;

        // Public Constructors

        public MainForm()
        {
            InitializeComponent();
            // Public and static, so code outside the form can reach the running window.
            Instance = this;
            // With foundDevice still null this leaves only Search enabled.
            EnableButtons(false);
        }

        // Public Property (Get)

        public static MainForm Instance { get; private set; }

        /// <summary>
        /// The firmware file beside the program, used when the ini file names no other.
        /// </summary>
        public static string DefaultBinaryPath
        {
            // Resolved against the base directory, so it does not change with the working
            // directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware.bin"); }
        }

        // Public Methods

        public void ProgrammerProgressChanged(int percentComplete,
            ProgrammerWorker.ProgressParameter progress)
        {
            // ProgressBar.Value throws ArgumentOutOfRangeException outside Minimum to Maximum, 0
            // to 100 unless changed.
            progressBar.Value = percentComplete;

            // Reboot and set-time reports also name a device, but only a search finds one.
            if (progress.OperatingMode != ProgrammerWorker.EOperatingModeType.EOM_SEARCH) return;

            foundDevice = progress;
            // Substring(4) drops the first four characters of the enum name, so EBM_ON shows as
            // ON.
            deviceLabel.Text = string.Format(
                "Port: {0}\nType: {1}\nFirmware version: {2}\nSerial number: {3}\nBluetooth: {4}",
                progress.portName,
                (progress.deviceType == ProgrammerWorker.ProgressParameter.EDeviceType.ED_BLANK) ?
                    "blank" : "programmed",
                progress.firmwareVersion, progress.serialNumber,
                progress.bluetoothStatus.ToString().Substring(4));
        }

        public void ProgrammerCompleted(ProgrammerWorker.CompletedParameter completed)
        {
            // Called with busy false, so the buttons are worked out again from whatever
            // foundDevice the run left.
            EnableButtons(false);

            // A cancelled run reads "Cancelled." whatever its mode, even a search that had already
            // reported a device.
            if (completed.cancelled)
                statusLabel.Text = "Cancelled.";
            else if (completed.OperatingMode != ProgrammerWorker.EOperatingModeType.EOM_SEARCH)
                statusLabel.Text = operationNames[(int)completed.OperatingMode] + " " +
                                   resultTexts[(int)completed.result];
            else
                statusLabel.Text = (foundDevice == null) ? "No device found." : "Device found.";
        }

        // Private Methods

        private void EnableButtons(bool busy)
        {
            // Idle with no device: only Search. Blank device: Search and Program. Programmed
            // device: Search, Reboot and Set time. Busy: only Cancel.
            bool found = !busy && (foundDevice != null);
            bool blank = found &&
                (foundDevice.deviceType == ProgrammerWorker.ProgressParameter.EDeviceType.ED_BLANK);

            searchButton.Enabled = !busy;
            cancelButton.Enabled = busy;
            programButton.Enabled = blank;
            rebootButton.Enabled = found && !blank;
            setTimeButton.Enabled = found && !blank;
        }

        private void Start(ProgrammerWorker.EOperatingModeType operatingMode)
        {
            ProgrammerWorker.StartParameter start = new ProgrammerWorker.StartParameter(operatingMode);
            // Copied before a search clears foundDevice, so every run, a search included, carries
            // the last device found if there is one.
            if (foundDevice != null)
            {
                start.PortName = foundDevice.portName;
                start.DeviceType = foundDevice.deviceType;
            }
            if (operatingMode == ProgrammerWorker.EOperatingModeType.EOM_SEARCH)
            {
                // Cleared so a search that reports nothing ends as "No device found." with only
                // Search enabled.
                foundDevice = null;
                deviceLabel.Text = string.Empty;
            }

            progressBar.Value = 0;
            statusLabel.Text = operationNames[(int)operatingMode] + "...";
            // Buttons switch before the worker starts, so a quick second click finds them
            // disabled.
            EnableButtons(true);
            worker.RunWorkerAsync(start);
        }

        // Event Handlers

        private void searchButton_Click(object sender, EventArgs e)
        {
            Start(ProgrammerWorker.EOperatingModeType.EOM_SEARCH);
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Only asks the worker to stop; the buttons change back when ProgrammerCompleted runs.
            worker.CancelAsync();
        }

        private void programButton_Click(object sender, EventArgs e)
        {
            Start(ProgrammerWorker.EOperatingModeType.EOM_PROGRAM);
        }

        private void rebootButton_Click(object sender, EventArgs e)
        {
            Start(ProgrammerWorker.EOperatingModeType.EOM_REBOOT);
        }

        private void setTimeButton_Click(object sender, EventArgs e)
        {
            Start(ProgrammerWorker.EOperatingModeType.EOM_SET_TIME);
        }
    }
}
