using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;

namespace ApiCal_Upgrade_Utility.ApiCalModel
{
    /// <summary>
    /// Talks to a device that runs its firmware over its serial port. Each command is one line
    /// ended by CR and is answered by one line; the port is opened for each exchange and closed
    /// again, so a device that was unplugged or rebooted meanwhile is found again.
    /// </summary>
    public static class ApiCal
    {
        private const int BAUD_RATE = 115200;
        private const int TIMEOUT = 500;
        private const string ACKNOWLEDGE = "OK";

        // Data Types

        public enum EBluetoothMode : int
        {
            EBM_UNKNOWN = 0,
            EBM_OFF = 1,
            EBM_ON = 2,
        }

        // Public Property (Get)

        /// <summary>
        /// The serial ports on which a device answers the version command.
        /// </summary>
        public static List<string> ComPortNames
        {
            get { return SerialPort.GetPortNames().Where(name => GetFirmwareVersion(name) != null).ToList(); }
        }

        // Public Methods

        public static string GetFirmwareVersion(string portName)
        {
            return Exchange(portName, "VERSION");
        }

        public static string GetSerialNumber(string portName)
        {
            return Exchange(portName, "SERIAL");
        }

        public static EBluetoothMode GetBluetoothStatus(string portName)
        {
            switch (Exchange(portName, "BLUETOOTH"))
            {
            case "ON":
                return EBluetoothMode.EBM_ON;
            case "OFF":
                return EBluetoothMode.EBM_OFF;
            default:
                return EBluetoothMode.EBM_UNKNOWN;
            }
        }

        public static bool Reboot(string portName)
        {
            return Exchange(portName, "REBOOT") == ACKNOWLEDGE;
        }

        /// <summary>
        /// Sets the device's clock to the PC's current local time.
        /// </summary>
        public static bool SyncTime(string portName)
        {
            return Exchange(portName, "TIME " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) == ACKNOWLEDGE;
        }

        // Private Methods

        /// <summary>
        /// Sends one command and returns the answer, or null when the port cannot be opened or
        /// nothing answers in time.
        /// </summary>
        private static string Exchange(string portName, string command)
        {
            try
            {
                using (SerialPort port = new SerialPort(portName, BAUD_RATE))
                {
                    port.NewLine = "\r";
                    port.ReadTimeout = TIMEOUT;
                    port.WriteTimeout = TIMEOUT;
                    port.Open();
                    port.WriteLine(command);
                    return port.ReadLine().Trim();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
