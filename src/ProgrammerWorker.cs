/*
 * Runs one device operation per run on a background thread: searching for a device, rebooting it,
 * flashing firmware onto it, or syncing its time, as chosen by the StartParameter passed to
 * RunWorkerAsync. OnDoWork creates an Atmel object for the run, dispatches on the operating mode,
 * disposes the Atmel object in a finally block and stores the result code in the shared completed
 * field. Operations send ProgressParameter objects through ReportProgress. OnProgressChanged
 * stamps them with the run's mode and forwards them to MainForm.Instance, and OnRunWorkerCompleted
 * passes completed to MainForm.Instance. Programming runs three applets in order: low-level init,
 * flash upload and reset-and-go.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;

using ApiCal_Upgrade_Utility.AtmelModel;
using ApiCal_Upgrade_Utility.ApiCalModel;
using ApiCal_Upgrade_Utility.IniFileModel;

namespace ApiCal_Upgrade_Utility.ProgrammerWorkerModel
{
    public class ProgrammerWorker : BackgroundWorker
    {
        /// <summary>
        /// Created at the start of each run's try block and disposed and set to null in its
        /// finally, so the private operations may use it only while OnDoWork is running.
        /// </summary>
        private Atmel device;
        /// <summary>
        /// Replaced at the start of every OnDoWork, then read by the progress and completion
        /// handlers, so those handlers must not run before the first OnDoWork has begun.
        /// </summary>
        private CompletedParameter completed;

        // Public Constructors

        public ProgrammerWorker()
        {
            // Both flags are required by the framework: without them CancelAsync and
            // ReportProgress throw InvalidOperationException. Cancellation is only honoured where
            // CancellationPending is polled, which is in the search loops and at the end of
            // OnDoWork.
            WorkerSupportsCancellation = true;
            WorkerReportsProgress = true;
        }

        // Parameter Classes and Types

        public class StartParameter
        {
            /// <summary>
            /// Selects the case in OnDoWork. The default is 0, which is EOM_IDLE; no case matches
            /// it, so such a run does nothing and completes with ERC_OK.
            /// </summary>
            private EOperatingModeType operatingMode;      // DoWork         
            /// <summary>
            /// Read by the reboot, program and set-time operations; search scans for ports itself
            /// and ignores it.
            /// </summary>
            private string portName = string.Empty;        // DoWork          
            /// <summary>
            /// Forwarded to OperationProgramDevice together with the port name.
            /// </summary>
            private ProgressParameter.EDeviceType deviceType;

            // Public Constructors

            public StartParameter()
            {
            }
            /// <summary>
            /// Sets only the mode, so PortName stays an empty string until it is assigned.
            /// </summary>
            public StartParameter(
                EOperatingModeType operatingModeIn)
            {
                operatingMode = operatingModeIn;
            }

            // Public Property (Get and Set)

            public EOperatingModeType OperatingMode 
            { 
                get { return operatingMode; }
                set { operatingMode = value; }
            }
            public string PortName 
            {
                get { return portName; }
                set { portName = value; } 
            }
            public ProgressParameter.EDeviceType DeviceType
            {
                get { return deviceType; }
                set { deviceType = value; }
            }
        }

        /// <summary>
        /// Sent as the UserState of every ReportProgress call in this class. Which fields are
        /// filled depends on the operation: firmware upload sends one with every field left at its
        /// default.
        /// </summary>
        public class ProgressParameter
        {
            // Data Types

            public enum EDeviceType : int
            { 
              /// <summary>
              /// ED_MIN and ED_MAX are range bounds that alias the real values, so 0 means both
              /// ED_MIN and ED_BLANK, and 1 means both ED_MAX and ED_PROGRAMMED.
              /// </summary>
              ED_MIN = 0, 
              ED_BLANK = 0,
              ED_PROGRAMMED = 1,
              ED_MAX = 1, 
            }

            // Public Fields

            public string portName;
            /// <summary>
            /// Search, reboot and set-time progress use ED_BLANK for boot-mode ports and
            /// ED_PROGRAMMED for ports found through ApiCal.ComPortNames.
            /// </summary>
            public EDeviceType deviceType;
            public string firmwareVersion;
            public string serialNumber;
            /// <summary>
            /// Remains EBM_UNKNOWN unless the search loop over programmed ports fills it in.
            /// </summary>
            public ApiCal.EBluetoothMode bluetoothStatus 
              = ApiCal.EBluetoothMode.EBM_UNKNOWN;

            // Private Fields

            private EOperatingModeType operatingMode;

            // Public Constructors
 
            public ProgressParameter()
            {
            }

            // Public Property (Get and Set)

            public EOperatingModeType OperatingMode 
            { 
                // Operations need not set this, because OnProgressChanged overwrites it with the
                // mode of the current run before forwarding.
                get { return operatingMode; }
                set { operatingMode = value; }
            }
        }

        /// <summary>
        /// Holds the outcome of one run for MainForm. If the start argument has the wrong type, it
        /// keeps its defaults: EOM_IDLE, ERC_OK and not cancelled.
        /// </summary>
        public class CompletedParameter
        {
            // Public Fields

            public bool cancelled;
            /// <summary>
            /// Set once, after the operation and disposal have finished, so it also records
            /// ERC_FAILED when an exception occurred.
            /// </summary>
            public EResultCodeType result;

            // Private Fields
            
            private EOperatingModeType operatingMode;

            // Public Constructors

            public CompletedParameter()
            {
            }

            // Public Property (Get and Set)

            public EOperatingModeType OperatingMode 
            { 
                get 
                { 
                    return operatingMode; 
                }
                set 
                {
                    operatingMode = value; 
                }
            }
        }

        /// <summary>
        /// EOM_MIN and EOM_MAX bound the range and alias EOM_IDLE and EOM_SET_TIME.
        /// </summary>
        public enum EOperatingModeType : int
        {
            EOM_MIN = 0, 
            EOM_IDLE = 0, 
            EOM_SEARCH = 1,
            EOM_REBOOT = 2,
            EOM_PROGRAM = 3,
            EOM_SET_TIME = 4,
            EOM_MAX = 4, 
        }

        /// <summary>
        /// ERC_CANCELLED is returned only by the search operation. ERC_BAD_PORT comes only from
        /// programming, ERC_BAD_FILE only from the firmware upload, and ERC_FAILED from any
        /// exception or a failed time sync.
        /// </summary>
        public enum EResultCodeType : int
        {
            ERC_MIN = 0, 
            ERC_OK = 0,
            ERC_CANCELLED = 1,
            ERC_BAD_PORT = 2,
            ERC_LOAD_APPLET_FAIL = 3,
            ERC_WRITE_APPLET_FAIL = 4,
            ERC_WRITE_MAILBOX_FAIL = 5,
            ERC_GO_FAIL = 6,
            ERC_COMPLETED_FAIL = 7,
            ERC_BAD_FILE = 8,
            ERC_FAILED = 9,
            ERC_MAX = 9, 
        }

        // BackgroundWorker Methods

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            // Stays ERC_OK if the mode matches no case, for example EOM_IDLE.
            EResultCodeType result = EResultCodeType.ERC_OK;
            // Created before the argument check, so the handlers always see a fresh object for
            // this run, even when the argument is rejected.
            completed = new CompletedParameter();

            // Firstly call the base class to implement anything necessary in the background
            // worker base class to implement the desired result.
            base.OnDoWork(e);

            // Make sure the request for work has the correct parameter type.
            if (!(e.Argument is StartParameter)) return;

            // Cast the parameter object to its concrete type.
            StartParameter parameters = (StartParameter)e.Argument; 

            // Copied before the try block, so the completion handler knows the mode even when the
            // operation throws.
            completed.OperatingMode = parameters.OperatingMode;

            // An exception from an operation ends it as ERC_FAILED.
            try
            {
                // create the ATMEL object that is used by the operations below. 
                device = new Atmel();

                // A mode with no case leaves result at ERC_OK, and the device is still created and
                // disposed.
                switch (parameters.OperatingMode)
                { 
                case EOperatingModeType.EOM_SEARCH:

                    result = OperationDeviceSearch();
                    break;

                case EOperatingModeType.EOM_REBOOT:

                    result = OperationRebootDevice(parameters.PortName);
                    break;

                case EOperatingModeType.EOM_PROGRAM:

                    result = OperationProgramDevice(
                                 parameters.PortName, parameters.DeviceType);
                    break;

                case EOperatingModeType.EOM_SET_TIME:

                    result = OperationSyncTime(
                                 parameters.PortName);
                    break;
                }
             }
             catch (System.Exception)
             {
                 // Catches exceptions from the Atmel constructor as well as from every operation,
                 // including failures before the port was closed.
                 result = EResultCodeType.ERC_FAILED;
             }
             finally 
             {
                 // Runs on success, on an early return code and on an exception, so the device
                 // never outlives the run.
                 if (device != null) device.Dispose();
                 device = null;
             }

             // Cancellation does not change this code, so a cancelled run can carry ERC_OK or
             // ERC_CANCELLED alongside cancelled = true.
             completed.result = result;

             // Now explicitly check to see if the cancellation has been initiated
             // but only in the implementation itself. If we have been cancelled then
             // show this to the outside as it matters to the process on the caller
             // side.
             if (CancellationPending) 
             {
                 // Setting e.Cancel makes RunWorkerCompletedEventArgs.Cancelled true. The
                 // cancelled flag carries the same fact to MainForm, which only receives the
                 // CompletedParameter.
                 e.Cancel = true;
                 completed.cancelled = true;
             }
        }

        protected override void OnProgressChanged(ProgressChangedEventArgs e)
        {
            base.OnProgressChanged(e); // Tell the framework to do anything it needs to do.

            // The as-cast yields null for a foreign UserState. Every ReportProgress call in this
            // class passes a ProgressParameter.
            ProgressParameter detailedProgress = e.UserState as ProgressParameter;
            // Tags every report with the run's mode, so the form can tell search results from
            // programming progress.
            detailedProgress.OperatingMode = completed.OperatingMode;

            MainForm.Instance.ProgrammerProgressChanged(
                e.ProgressPercentage, detailedProgress);
        }

        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            // Notify the base class to ensure the framework isn't upset.
            base.OnRunWorkerCompleted(e);

            // Called after the base handler has raised RunWorkerCompleted, with the object that
            // OnDoWork filled in.
            MainForm.Instance.ProgrammerCompleted(completed);
        }

        // Private Operations

        private EResultCodeType OperationDeviceSearch()
        {
            // Reports at most one device: the first CDC boot-mode port if any, otherwise the first
            // port from ApiCal.ComPortNames. Boot ports are reported as ED_BLANK with no version;
            // programmed ports are reported with firmware version, serial number and Bluetooth
            // status read from the device.
            List<string> bootNames;
            List<string> programmedNames = new List<string>();
            string firmwareVersion = null;
            string serialNumber = null;
            ApiCal.EBluetoothMode bluetoothStatus = ApiCal.EBluetoothMode.EBM_UNKNOWN;

            // Boot-mode devices take precedence: programmed ports are only queried when no CDC
            // boot port is found.
            bootNames = device.Boot_Scan(Atmel.EPortType.EPT_CDC);
            if (bootNames.Count > 1)
            {
                // Remove all but one CDC com port.
                bootNames.RemoveRange(1, bootNames.Count - 1);
            }

            if (bootNames.Count == 0)
            {
                programmedNames = ApiCal.ComPortNames;
                if (programmedNames.Count > 1)
                {
                    // Remove all but one CDC com port.
                    programmedNames.RemoveRange(1, programmedNames.Count - 1);
                }
            }

            // Because both lists are trimmed to one entry, total is 0 or 1. With 0, neither loop
            // runs, so the divisions below never see zero.
            int total = (bootNames.Count + programmedNames.Count);

            for (int i = 0; i < bootNames.Count; i++)
            {
                // Checked before each port, so a cancel stops the scan with ERC_CANCELLED;
                // OnDoWork then also marks the run cancelled.
                if (CancellationPending) 
                    return EResultCodeType.ERC_CANCELLED;

                // With one boot port: total = 1 and i = 0, so 100 * 1 / 1 = 100.
                int percentComplete = ((100 * (i + 1)) / total);

                ProgressParameter progress = new ProgressParameter();
                progress.portName = bootNames[i];
                progress.firmwareVersion = firmwareVersion;
                progress.deviceType = ProgressParameter.EDeviceType.ED_BLANK;
                this.ReportProgress(percentComplete, progress);

                // Pauses one second after each boot port report.
                Thread.Sleep(1000);
            }

            for (int i = 0; i < programmedNames.Count; i++)
            {
                if (CancellationPending) 
                    return EResultCodeType.ERC_CANCELLED;

                // Index 0 is the same entry as index i, because the list holds at most one name.
                // Each call talks to the device, so an exception here ends the run as ERC_FAILED.
                firmwareVersion = ApiCal.GetFirmwareVersion(programmedNames[0]);
                serialNumber = ApiCal.GetSerialNumber(programmedNames[0]);
                bluetoothStatus = ApiCal.GetBluetoothStatus(programmedNames[0]);

                // Boot ports come first in the percentage: with no boot port and one programmed
                // port, 100 * (0 + 0 + 1) / 1 = 100.
                int percentComplete = ((100 * (bootNames.Count + i + 1)) / total);

                ProgressParameter progress = new ProgressParameter();
                progress.portName = programmedNames[i];
                progress.firmwareVersion = firmwareVersion;
                progress.serialNumber = serialNumber;
                progress.bluetoothStatus = bluetoothStatus;
                progress.deviceType = ProgressParameter.EDeviceType.ED_PROGRAMMED;
                this.ReportProgress(percentComplete, progress);
            }

            return EResultCodeType.ERC_OK;
        }

        private EResultCodeType OperationRebootDevice(string portName)
        {
            // When Reboot returns false, no progress is reported and the method still returns
            // ERC_OK.
            bool isSuccessful = ApiCal.Reboot(portName);

            const int TIMEOUT = 5000;
            int elapsedTime;

            if (isSuccessful)
            {
                // Steps 0, 500, ..., 4500, giving ten reports at 0, 10, ..., 90 percent over about
                // five seconds. It never reaches 100 and does not poll for cancellation.
                for (elapsedTime = 0; elapsedTime < TIMEOUT; elapsedTime += 500)
                {
                    int percentComplete = Math.Min((elapsedTime * 100) / TIMEOUT, 100);

                    ProgressParameter progress = new ProgressParameter();
                    progress.portName = portName;
                    progress.deviceType = ProgressParameter.EDeviceType.ED_BLANK;
                    this.ReportProgress(percentComplete, progress);

                    Thread.Sleep(500);
                }
            }

            return EResultCodeType.ERC_OK;
        }

        /// <summary>
        /// Prepares the chip through the low-level init applet: load it, write it over the open
        /// handle, fill and write its mailbox, start it with Go, then poll until it reports
        /// completion. Each step maps a failure to its own result code.
        /// </summary>
        private EResultCodeType LowLevelInitDevice(int handle)
        {
            byte[] applet = device.LoadApplet(
                Atmel.EAppletType.EA_LOW_LEVEL_INIT);
            if (applet == null)
               return EResultCodeType.ERC_LOAD_APPLET_FAIL;

            Atmel.EResultType result = device.WriteApplet(handle, applet);
            if (result != Atmel.EResultType.ER_OK)
               return EResultCodeType.ERC_WRITE_APPLET_FAIL;

            Atmel.LowLevelInitMailBox mailbox = new Atmel.LowLevelInitMailBox(device);
            
            // All header and body fields are cleared explicitly before the mailbox is written to
            // the device.
            mailbox.parameters.header.command = 0x00;
            mailbox.parameters.header.status = 0x00;
            mailbox.parameters.body.comType = 0x00;
            mailbox.parameters.body.crystalFreq = 0x00;
            mailbox.parameters.body.extClk = 0x00;
            mailbox.parameters.body.mode = 0x00;
            mailbox.parameters.body.traceLevel = 0x00;

            result = mailbox.Write(handle);
            if (result != Atmel.EResultType.ER_OK)
                return EResultCodeType.ERC_WRITE_MAILBOX_FAIL;

            result = device.Go(handle);
            if (result != Atmel.EResultType.ER_OK)
                return EResultCodeType.ERC_GO_FAIL;

            // Each poll passes 500 to Test_For_Go_Completed. ER_STILL_RUNNING repeats the loop,
            // ER_COMPLETED leaves it, and any other result fails the init. The loop continues for
            // as long as the applet reports that it is still running.
            while (true)
            {
                result = device.Test_For_Go_Completed(handle, 500);

                if (result == Atmel.EResultType.ER_COMPLETED) break;

                else if (result != Atmel.EResultType.ER_STILL_RUNNING)
                    return EResultCodeType.ERC_COMPLETED_FAIL;
            }

            return EResultCodeType.ERC_OK;
        }

        private EResultCodeType OperationProgramDevice(
            string portName,
            ProgressParameter.EDeviceType deviceType)
        {
            int handle;
            // A zero handle means the boot port could not be opened, and nothing else is
            // attempted.
            device.Boot_Open(portName, out handle);
            if (handle == 0) return EResultCodeType.ERC_BAD_PORT;

            // Initialize the flash library so it is ready for work.
            EResultCodeType result = LowLevelInitDevice(handle);

            // The three stages run in order and stop at the first code that is not OK; that code
            // becomes the result of the whole operation.
            if (result == EResultCodeType.ERC_OK)
            {
                result = UploadFirmware(handle);
                if (result == EResultCodeType.ERC_OK)
                {
                    result = ResetAndGo(handle);                    
                }
            }
            // Reached after success or a failure code, but not when a stage throws, because the
            // exception goes directly to OnDoWork.
            device.Boot_Close(handle);

            // Wait 2 seconds after closing the port.
            DateTime start = DateTime.Now;
            // Waits two seconds after closing, whatever the result, sleeping in 10 ms steps rather
            // than one long sleep.
            while (DateTime.Now < start.AddMilliseconds(2000))
            {
                Thread.Sleep(10);
            }

            return result;
        }

        /// <summary>
        /// Runs the flash applet's init command to learn its RAM buffer, streams the firmware file
        /// through that buffer chunk by chunk, then issues the final command 0x06. Progress is
        /// reported by file bytes read, and each chunk must complete before the next is sent.
        /// </summary>
        private EResultCodeType UploadFirmware(int handle)
        {
            // Load the "flash" applet and write it to the device in preparation
            // for the programming sequence.
            byte[] applet = device.LoadApplet(
                Atmel.EAppletType.EA_FLASH);
            if (applet == null)
               return EResultCodeType.ERC_LOAD_APPLET_FAIL;

            Atmel.EResultType result = device.WriteApplet(handle, applet);
            if (result != Atmel.EResultType.ER_OK)
               return EResultCodeType.ERC_WRITE_APPLET_FAIL;

            Atmel.FlashMailBox mailbox = new Atmel.FlashMailBox(device);
            
            mailbox.parameters.header.command = 0x00;
            mailbox.parameters.header.status = 0x00;
            mailbox.parameters.initCommandIn.bank = 0x00;
            mailbox.parameters.initCommandIn.comType = 0x00;
            mailbox.parameters.initCommandIn.traceLevel = 0x00;

            result = mailbox.Write(handle);
            if (result != Atmel.EResultType.ER_OK)
                return EResultCodeType.ERC_WRITE_MAILBOX_FAIL;

            result = device.Go(handle);
            if (result != Atmel.EResultType.ER_OK)
                return EResultCodeType.ERC_GO_FAIL;

            while (true)
            {
                result = device.Test_For_Go_Completed(handle, 500);

                if (result == Atmel.EResultType.ER_COMPLETED) break;

                else if (result != Atmel.EResultType.ER_STILL_RUNNING)
                    return EResultCodeType.ERC_COMPLETED_FAIL;
            }

            // Read the message information from the applet out of the mailbox.
            // This will give us the detailed information about the buffer size so
            // we can upload it most efficiently.
            mailbox.Read(handle);

            // The flash offset for the next chunk; it starts at 0 and is advanced by each chunk's
            // length.
            uint memoryStart = 0x00000000;
            // Both values are only valid after mailbox.Read has fetched the init command's output.
            uint bufferStart = mailbox.parameters.initCommandOut.bufferAddress;
            uint bufferSize = mailbox.parameters.initCommandOut.bufferSize;

            // Read the firmware file into a local byte array.
            string filename = IniFile.ReadString("mainForm", "binaryPath", 
                MainForm.DefaultBinaryPath);

            long totalLength = 0;
            long sentLength = 0;
            // Set to -1 so the first computed percentage always differs from it and is reported.
            int previousPercentComplete = -1;

            try
            {
               // FileInfo.Length throws for a missing file, which maps to ERC_BAD_FILE before any
               // flash write is attempted.
               System.IO.FileInfo fileInfo = new System.IO.FileInfo(filename);
               totalLength = fileInfo.Length;
            }
            catch (System.Exception)
            {
                return EResultCodeType.ERC_BAD_FILE;
            }
            // So is an empty one, which has nothing to program and would divide by zero below.
            if (totalLength == 0) return EResultCodeType.ERC_BAD_FILE;

            // Read the firmware file into the device. This will also program 
            // the Flash memory as a by-product of performing the Go operation.
            // Each transfer is limited to the applet's buffer size.
            try
            {
                using (System.IO.FileStream fileStream =
                       new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (System.IO.BinaryReader binaryReader =
                           new System.IO.BinaryReader(fileStream))
                    {
                        while (true)
                        {
                            // Read maximum buffer size at a time.
                            byte[] data = binaryReader.ReadBytes((int)bufferSize);
                            sentLength += data.Length;
    
                            int percentComplete = (int)Math.Min(
                                (sentLength * 100) / totalLength, 100);

                            // Only changes are reported, so the repeated 100 for the empty final
                            // read is skipped. The percentage is reported before the chunk is
                            // written.
                            if (percentComplete != previousPercentComplete)
                            {
                                ProgressParameter progress = new ProgressParameter();
                                this.ReportProgress(percentComplete, progress);
                            }

                            previousPercentComplete = percentComplete;

                            // Must come before Boot_Write_Data, because data[0] would throw on an
                            // empty array.
                            if (data.Length == 0) break;

                            // Copies the chunk into the applet's buffer in device RAM; the chunk
                            // is passed by reference to its first element.
                            device.Boot_Write_Data(handle, (int)bufferStart, ref data[0], 
                                data.Length);

                            // Tells the applet how many bytes in its buffer to write and at which
                            // flash offset.
                            mailbox.parameters.header.command = 0x02; //FlashWriteCommand
                            mailbox.parameters.header.status = 0x00;

                            mailbox.parameters.writeCommandIn.bufferAddr = bufferStart;
                            mailbox.parameters.writeCommandIn.bufferSize = (uint)data.Length;
                            mailbox.parameters.writeCommandIn.memoryOffset = memoryStart;

                            result = mailbox.Write(handle);

                            if (result != Atmel.EResultType.ER_OK)
                                return EResultCodeType.ERC_WRITE_MAILBOX_FAIL;

                            result = device.Go(handle);

                            if (result != Atmel.EResultType.ER_OK)
                                return EResultCodeType.ERC_GO_FAIL;

                            while (true)
                            {
                                result = device.Test_For_Go_Completed(handle, 500);

                                if (result == Atmel.EResultType.ER_COMPLETED) break;

                                else if (result != Atmel.EResultType.ER_STILL_RUNNING)
                                    return EResultCodeType.ERC_COMPLETED_FAIL;
                            }

                            // Advances the offset by exactly the bytes sent, so consecutive chunks
                            // land back to back in flash.
                            memoryStart += (uint)data.Length;
                        }

                        // Special end of transfer for writing the file. This will
                        // check if it is success and reset the chip and disconnect
                        // so we can restart.

                        mailbox.parameters.header.command = 0x06; //EFCPerformGPNVMAction
                        // Runs once, after the final empty read, using the same write, Go and poll
                        // pattern as each chunk.
                        mailbox.parameters.header.status = 0x00;
                        mailbox.parameters.gpnvmCommandIn.action = 0x01;
                        mailbox.parameters.gpnvmCommandIn.bitsOfNVM = 0x01;

                        result = mailbox.Write(handle);

                        if (result != Atmel.EResultType.ER_OK)
                            return EResultCodeType.ERC_WRITE_MAILBOX_FAIL;

                        result = device.Go(handle);

                        if (result != Atmel.EResultType.ER_OK)
                            return EResultCodeType.ERC_GO_FAIL;

                        while (true)
                        {
                            result = device.Test_For_Go_Completed(handle, 500);

                            if (result == Atmel.EResultType.ER_COMPLETED) break;

                            else if (result != Atmel.EResultType.ER_STILL_RUNNING)
                                return EResultCodeType.ERC_COMPLETED_FAIL;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // The file read or the transfer failed, so the flash is not fully written and
                // must not be started.
                return EResultCodeType.ERC_FAILED;
            }

            // Reached only after every chunk and the final command have completed.
            return EResultCodeType.ERC_OK;
        }

        /// <summary>
        /// Loads the reset-and-go applet and runs it in three phases. The first two, the init
        /// command and command 0x06, are each polled until complete. The third, the start command
        /// 0xfe, is started with Go without polling, and the method returns ERC_OK once that
        /// mailbox write succeeds.
        /// </summary>
        private EResultCodeType ResetAndGo(int handle)
        {
            // Load the "resetAndGo" applet and write it to the device in preparation
            // for start the code that was just downloaded.
            byte[] applet = device.LoadApplet(
                Atmel.EAppletType.EA_RESET_AND_GO);
            if (applet == null)
               return EResultCodeType.ERC_LOAD_APPLET_FAIL;

            Atmel.EResultType result = device.WriteApplet(handle, applet);
            if (result != Atmel.EResultType.ER_OK)
               return EResultCodeType.ERC_WRITE_APPLET_FAIL;

            // Uses the FlashMailBox layout, so the fields are set the same way as in the flash
            // applet's init.
            Atmel.FlashMailBox mailbox = new Atmel.FlashMailBox(device);
            
            mailbox.parameters.header.command = 0x00;
            mailbox.parameters.header.status = 0x00;
            mailbox.parameters.initCommandIn.bank = 0x00;
            mailbox.parameters.initCommandIn.comType = 0x00;
            mailbox.parameters.initCommandIn.traceLevel = 0x00;

            result = mailbox.Write(handle);
            if (result != Atmel.EResultType.ER_OK)
                return EResultCodeType.ERC_WRITE_MAILBOX_FAIL;

            result = device.Go(handle);
            if (result != Atmel.EResultType.ER_OK)
                return EResultCodeType.ERC_GO_FAIL;

            while (true)
            {
                result = device.Test_For_Go_Completed(handle, 500);

                if (result == Atmel.EResultType.ER_COMPLETED) break;

                else if (result != Atmel.EResultType.ER_STILL_RUNNING)
                    return EResultCodeType.ERC_COMPLETED_FAIL;
            }

            // Special end of transfer for writing the file. This will
            // check if it is success and reset the chip and disconnect
            // so we can restart.

            mailbox.parameters.header.command = 0x06; //EFCPerformGPNVMAction
            mailbox.parameters.header.status = 0x00;
            mailbox.parameters.gpnvmCommandIn.action = 0x01;
            mailbox.parameters.gpnvmCommandIn.bitsOfNVM = 0x01;

            result = mailbox.Write(handle);
            if (result != Atmel.EResultType.ER_OK)
                return EResultCodeType.ERC_WRITE_MAILBOX_FAIL;

            result = device.Go(handle);
            if (result != Atmel.EResultType.ER_OK)
                return EResultCodeType.ERC_GO_FAIL;

            while (true)
            {
                result = device.Test_For_Go_Completed(handle, 500);

                if (result == Atmel.EResultType.ER_COMPLETED) break;

                else if (result != Atmel.EResultType.ER_STILL_RUNNING)
                    return EResultCodeType.ERC_COMPLETED_FAIL;
            }

            // This special command does the "start" operation.
            mailbox.parameters.header.command = 0xfe; //Start
            mailbox.parameters.header.status = 0x00;

            result = mailbox.Write(handle);
            if (result != Atmel.EResultType.ER_OK)
                return EResultCodeType.ERC_WRITE_MAILBOX_FAIL;

            result = device.Go(handle);

            return EResultCodeType.ERC_OK;
        }

        /// <summary>
        /// Sends one time-sync request. On success it reports ten progress steps from 0 to 90
        /// percent over about one second; on failure it reports nothing and returns ERC_FAILED.
        /// </summary>
        private EResultCodeType OperationSyncTime(string portName)
        {
            const int TIMEOUT = 1000;

            EResultCodeType result;

            if (ApiCal.SyncTime(portName))
            {
                // Steps 0, 100, ..., 900 against the 1000 ms limit, giving 0, 10, ..., 90 percent;
                // cancellation is not polled here.
                for (int elapsedTime = 0; elapsedTime < TIMEOUT; elapsedTime += 100)
                {
                    int percentComplete = Math.Min((elapsedTime * 100) / TIMEOUT, 100);

                    ProgressParameter progress = new ProgressParameter();
                    progress.portName = portName;
                    progress.deviceType = ProgressParameter.EDeviceType.ED_BLANK;
                    this.ReportProgress(percentComplete, progress);

                    Thread.Sleep(100);
                }

                result = EResultCodeType.ERC_OK;
            }
            else
            {
                result = EResultCodeType.ERC_FAILED;
            }

            return result;
        }
    }
}
