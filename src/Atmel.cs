/*
 * Drives a board in its boot monitor through the native boot library, turning each library error
 * code into an EResultType instead of an exception. Boot_Scan lists the port names that carry the
 * chosen prefix, and Boot_Open turns one into a handle that the instance keeps so Dispose can
 * close it. An applet is loaded from disk, copied to APPLET_ADDRESS, given its arguments through a
 * MailBox written at MAILBOX_ADDRESS, started with Go, and polled with Test_For_Go_Completed. The
 * mailbox write records its command in lastCommand, so it must come before the poll that compares
 * against it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ApiCal_Upgrade_Utility.AtmelModel
{
    /// <summary>
    /// Wraps the SAM-BA boot library for a board in the Atmel boot monitor: finds and opens its
    /// port, writes and reads its RAM, and runs applets there through their mailbox.
    /// </summary>
    public class Atmel : IDisposable
    {
        // Applets are linked to run from this RAM address, and each keeps its mailbox at a fixed
        // offset after it.
        private const uint APPLET_ADDRESS = 0x20000800;
        /// <summary>
        /// 0x20000800 + 0x40 gives 0x20000840; MailBox.Write, ReadMailBox and the completion poll
        /// all use this one address.
        /// </summary>
        private const uint MAILBOX_ADDRESS = APPLET_ADDRESS + 0x40;

        // The scan fills a table of this many caller-owned name buffers of this length.
        private const int SCAN_ENTRIES = 10;
        /// <summary>
        /// Each buffer gets this many bytes with its first byte zeroed, so an entry the scan leaves
        /// untouched reads back as an empty string.
        /// </summary>
        private const int SCAN_NAME_LENGTH = 100;

        // Indexed by EPortType and EAppletType.
        private static readonly string[] portPrefixes = { @"\USBserial\" };
        /// <summary>
        /// Order must follow EAppletType: EA_FLASH = 1 picks applet-flash.bin, so reordering either
        /// list loads the wrong applet.
        /// </summary>
        private static readonly string[] appletFiles =
            { "applet-lowlevelinit.bin", "applet-flash.bin", "applet-resetandgo.bin" };

        /// <summary>
        /// Handle from the last Boot_Open, or zero once Boot_Close has run; Dispose closes it only
        /// when it is nonzero.
        /// </summary>
        private int openHandle;
        // An applet that has finished replaces this command with its complement.
        private uint lastCommand;

        // Data Types

        public enum EPortType : int
        {
            /// <summary>
            /// Used as an index into portPrefixes, so a new port type needs a prefix at the same
            /// index.
            /// </summary>
            EPT_CDC = 0,
        }

        public enum EAppletType : int
        {
            EA_LOW_LEVEL_INIT = 0,
            EA_FLASH = 1,
            EA_RESET_AND_GO = 2,
        }

        /// <summary>
        /// ER_OK means a transfer or start succeeded; ER_COMPLETED, ER_APPLET_FAIL and
        /// ER_STILL_RUNNING come only from Test_For_Go_Completed and describe the applet's run.
        /// </summary>
        public enum EResultType : int
        {
            ER_OK = 0,
            ER_STILL_RUNNING = 1,
            ER_COMPLETED = 2,
            ER_WRITE_FAIL = 3,
            ER_READ_FAIL = 4,
            ER_GO_FAIL = 5,
            ER_APPLET_FAIL = 6,
        }

        /// <summary>
        /// Two words, eight bytes, which is why every argument struct in FlashParameters starts at
        /// offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MailBoxHeader
        {
            public uint command;
            public uint status;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LowLevelInitBody
        {
            public uint comType;
            public uint traceLevel;
            public uint mode;
            public uint crystalFreq;
            public uint extClk;
        }

        /// <summary>
        /// Header then body, 8 + 20 = 28 bytes, moved to or from the mailbox in one copy.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LowLevelInitParameters
        {
            public MailBoxHeader header;
            public LowLevelInitBody body;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FlashInitCommandIn
        {
            public uint comType;
            public uint traceLevel;
            public uint bank;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FlashInitCommandOut
        {
            public uint memorySize;
            public uint bufferAddress;
            public uint bufferSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FlashWriteCommandIn
        {
            public uint bufferAddr;
            public uint bufferSize;
            public uint memoryOffset;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FlashGpnvmCommandIn
        {
            public uint action;
            public uint bitsOfNVM;
        }

        /// <summary>
        /// The flash applet's arguments share the words after the header, as the applet's union
        /// does, so one copy moves whichever command is filled in.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct FlashParameters
        {
            [FieldOffset(0)] public MailBoxHeader header;
            /// <summary>
            /// All four argument structs start at the same offset, so filling one overwrites the
            /// others; the size is 8 plus the largest, 12, giving 20 bytes per copy.
            /// </summary>
            [FieldOffset(8)] public FlashInitCommandIn initCommandIn;
            [FieldOffset(8)] public FlashInitCommandOut initCommandOut;
            [FieldOffset(8)] public FlashWriteCommandIn writeCommandIn;
            [FieldOffset(8)] public FlashGpnvmCommandIn gpnvmCommandIn;
        }

        /// <summary>
        /// Copies its parameters whole to and from the applet mailbox on the board.
        /// </summary>
        public class MailBox<T> where T : struct
        {
            /// <summary>
            /// Write copies this value out as it stands, and Read replaces it whole with what the
            /// board holds.
            /// </summary>
            public T parameters;
            private readonly Atmel atmel;

            // Public Constructors

            public MailBox(Atmel atmelIn)
            {
                atmel = atmelIn;
            }

            // Public Methods

            public EResultType Write(int handle)
            {
                // The struct is laid out into a pinned byte array because StructureToPtr needs a
                // fixed address; the pin is released before the native call, which pins the array
                // itself through its ref argument.
                byte[] data = new byte[Marshal.SizeOf<T>()];
                GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                Marshal.StructureToPtr(parameters, pin.AddrOfPinnedObject(), false);
                pin.Free();

                // Every layout starts with the header, so the first word is the command.
                atmel.lastCommand = BitConverter.ToUInt32(data, 0);
                // 0x20000840 is below int.MaxValue, so the cast to int here and back to uint in
                // Boot_Write_Data keeps the address unchanged.
                return atmel.Boot_Write_Data(handle, (int)MAILBOX_ADDRESS, ref data[0], data.Length);
            }

            public EResultType Read(int handle)
            {
                // Reads Marshal.SizeOf<T>() bytes, the same count Write sends, into parameters.
                return atmel.ReadMailBox(handle, ref parameters);
            }
        }

        public class LowLevelInitMailBox : MailBox<LowLevelInitParameters>
        {
            public LowLevelInitMailBox(Atmel atmelIn) : base(atmelIn)
            {
            }
        }

        public class FlashMailBox : MailBox<FlashParameters>
        {
            public FlashMailBox(Atmel atmelIn) : base(atmelIn)
            {
            }
        }

        // Boot Library

        [DllImport("AT91Boot_DLL.dll")]
        private static extern void AT91Boot_Scan(IntPtr[] pDevList);

        [DllImport("AT91Boot_DLL.dll")]
        private static extern void AT91Boot_Open(string pDevName, ref int h_handle);

        [DllImport("AT91Boot_DLL.dll")]
        private static extern void AT91Boot_Close(int h_handle);

        /// <summary>
        /// Boot_Write_Data treats any nonzero err_code as a failed write.
        /// </summary>
        [DllImport("AT91Boot_DLL.dll")]
        private static extern void AT91Boot_Write_Data(int h_handle, uint uAddress,
            ref byte bufferData, int uSize, ref int err_code);

        [DllImport("AT91Boot_DLL.dll")]
        private static extern void AT91Boot_Read_Data(int h_handle, uint uAddress,
            ref byte bufferData, int uSize, ref int err_code);

        [DllImport("AT91Boot_DLL.dll")]
        private static extern void AT91Boot_Go(int h_handle, uint uAddress, ref int err_code);

        // Public Methods

        public List<string> Boot_Scan(EPortType portType)
        {
            IntPtr[] names = new IntPtr[SCAN_ENTRIES];
            List<string> ports = new List<string>();
            try
            {
                for (int i = 0; i < SCAN_ENTRIES; i++)
                {
                    // The library fills memory the caller owns, so every buffer is allocated
                    // before the scan.
                    names[i] = Marshal.AllocHGlobal(SCAN_NAME_LENGTH);
                    Marshal.WriteByte(names[i], 0);
                }
                AT91Boot_Scan(names);

                // The whole name is kept, as Boot_Open takes it back.
                foreach (IntPtr name in names)
                {
                    // PtrToStringAnsi stops at the first zero byte, so an unused entry gives an
                    // empty string, which no nonempty prefix matches.
                    string port = Marshal.PtrToStringAnsi(name);
                    // A name such as \USBserial\board passes the EPT_CDC prefix.
                    if (port.StartsWith(portPrefixes[(int)portType])) ports.Add(port);
                }
            }
            finally
            {
                // Runs even when allocation or the scan throws; FreeHGlobal ignores IntPtr.Zero,
                // so entries never allocated are skipped.
                foreach (IntPtr name in names) Marshal.FreeHGlobal(name);
            }
            return ports;
        }

        public void Boot_Open(string portName, out int handle)
        {
            // Zeroed first, so if the library does not write it the handle stays 0 and Dispose
            // skips closing it.
            handle = 0;
            AT91Boot_Open(portName, ref handle);
            openHandle = handle;
        }

        public void Boot_Close(int handle)
        {
            AT91Boot_Close(handle);
            // Reset whatever handle was passed in.
            openHandle = 0;
        }

        public EResultType Boot_Write_Data(int handle, int address, ref byte data, int length)
        {
            int error = 0;
            AT91Boot_Write_Data(handle, (uint)address, ref data, length, ref error);
            return (error == 0) ? EResultType.ER_OK : EResultType.ER_WRITE_FAIL;
        }

        /// <summary>
        /// Reads the applet binary from the applets folder beside the program, or null when it is
        /// not there.
        /// </summary>
        public byte[] LoadApplet(EAppletType appletType)
        {
            // Resolved from the program's base directory rather than the working directory, so the
            // applets folder must sit next to the executable.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "applets",
                appletFiles[(int)appletType]);
            // A missing file gives null; an empty file still returns an empty array.
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public EResultType WriteApplet(int handle, byte[] applet)
        {
            // applet[0] needs at least one byte; an empty array throws IndexOutOfRangeException
            // here instead of returning a result code.
            return Boot_Write_Data(handle, (int)APPLET_ADDRESS, ref applet[0], applet.Length);
        }

        public EResultType Go(int handle)
        {
            int error = 0;
            // Execution starts at the same address WriteApplet copied the applet to.
            AT91Boot_Go(handle, APPLET_ADDRESS, ref error);
            return (error == 0) ? EResultType.ER_OK : EResultType.ER_GO_FAIL;
        }

        public EResultType Test_For_Go_Completed(int handle, int timeoutMs)
        {
            // The deadline is fixed once; the do-while reads the mailbox at least once even for a
            // zero or negative timeoutMs.
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            MailBoxHeader header = new MailBoxHeader();
            do
            {
                // Only the two header words, eight bytes, are read, whichever mailbox type was
                // written.
                if (ReadMailBox(handle, ref header) != EResultType.ER_OK)
                    return EResultType.ER_READ_FAIL;

                // Completion shows as the command word turned into its bitwise complement, so a
                // command of 0x00000001 comes back as 0xFFFFFFFE; the status word then decides,
                // with 0 meaning success.
                if (header.command == ~lastCommand)
                {
                    return (header.status == 0) ?
                        EResultType.ER_COMPLETED : EResultType.ER_APPLET_FAIL;
                }
                // With a 100 ms timeout this gives roughly ten reads before ER_STILL_RUNNING.
                Thread.Sleep(10);
            }
            while (DateTime.Now < end);

            return EResultType.ER_STILL_RUNNING;
        }

        public void Dispose()
        {
            if (openHandle != 0) Boot_Close(openHandle);
        }

        // Private Methods

        private EResultType ReadMailBox<T>(int handle, ref T parameters) where T : struct
        {
            // The read length follows T: a header read fetches 8 bytes, a FlashParameters read 20.
            byte[] data = new byte[Marshal.SizeOf<T>()];
            int error = 0;
            AT91Boot_Read_Data(handle, MAILBOX_ADDRESS, ref data[0], data.Length, ref error);
            // On a read error parameters is left as it was.
            if (error != 0) return EResultType.ER_READ_FAIL;

            // Decodes with the same pinned-array pattern as MailBox.Write, in reverse.
            GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            parameters = Marshal.PtrToStructure<T>(pin.AddrOfPinnedObject());
            pin.Free();
            return EResultType.ER_OK;
        }
    }
}
