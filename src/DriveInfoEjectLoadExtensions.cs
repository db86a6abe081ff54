/*
 * Sends SCSI and MMC commands to CD-ROM and removable drives through Windows DeviceIoControl with
 * IOCTL_SCSI_PASS_THROUGH_DIRECT, and decodes a profile number and capacity bytes supplied by
 * callers. Each command method opens its own volume handle through Open and fills a
 * SCSI_PASS_THROUGH_DIRECT. It then marshals that struct into an unmanaged block with a 24-byte
 * sense area directly after the header, and passes the block as both input and output of one
 * synchronous call. Afterwards the drive's status is read from byte 2 of the block, and sense key,
 * ASC and ASCQ from sense bytes 2, 12 and 13. Commands with a data phase point DataBuffer at a
 * pinned managed array and copy it into caller arrays that must already be long enough. The static
 * volume field is shared only by open_drive and close_drive.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace PCDriveUpdater
{
    /// <summary>
    /// Extension methods on DriveInfo, so a caller writes drive.Inquiry(...) on a CD-ROM or
    /// removable volume; any other drive type makes Open throw NotSupportedException before a
    /// command is built.
    /// </summary>
    internal static class DriveInfoEjectLoadExtensions
    {
        /// <summary>
        /// http://social.msdn.microsoft.com/Forums/ja-JP/windowsgeneraldevelopmentissues/thread/4f76c89f-12e7-49c4-979b-3f05cbc49fa4
        /// </summary>
        static private class IOControl
        {
            /// <summary>
            /// Byte count of the sense area that each command appends after the marshaled struct;
            /// the methods size their blocks and set the struct's SenseInfoLength from it.
            /// </summary>
            public const byte SenseInfoLength = 24;

            // Values take from winioctl.h
            public const uint FILE_ANY_ACCESS = 0;
            public const uint FILE_SPECIAL_ACCESS = 0;
            public const uint FILE_READ_ACCESS = 1;
            public const uint FILE_WRITE_ACCESS = 2;
            /// <summary>
            /// DATA_IN tells the port driver to fill DataBuffer from the device; DATA_UNSPECIFIED
            /// is used here for commands with no data phase and a DataTransferLength of zero.
            /// </summary>
            public const byte SCSI_IOCTL_DATA_OUT = 0;
            public const byte SCSI_IOCTL_DATA_IN = 1;
            public const byte SCSI_IOCTL_DATA_UNSPECIFIED = 2;
            public const uint METHOD_BUFFERED = 0;
            public const uint METHOD_IN_DIRECT = 1;
            public const uint METHOD_OUT_DIRECT = 2;
            public const uint METHOD_NEITHER = 3;
            public const uint FILE_DEVICE_CONTROLLER = 0x00000004;
            public const uint FILE_DEVICE_FILE_SYSTEM = 0x00000009;
            public const uint FILE_DEVICE_MASS_STORAGE = 0x0000002d;

            /// <summary>
            /// The call is synchronous because lpOverlapped is IntPtr.Zero and CreateFile gets no
            /// overlapped flag, so when it returns the drive has finished and the buffers hold its
            /// results; SetLastError lets callers read the Win32 code with
            /// Marshal.GetLastWin32Error right after a false return.
            /// </summary>
            [DllImport("kernel32", SetLastError = true)]
            public static extern bool DeviceIoControl(
                IntPtr hDevice,
                uint dwIoControlCode,
                IntPtr lpInBuffer,
                uint nInBufferSize,
                IntPtr lpOutBuffer,
                uint nOutBufferSize,
                out uint lpBytesReturned,
                IntPtr lpOverlapped);

            /// <summary>
            /// Packs an IOCTL code as device type in bits 16-31, access in bits 14-15, function in
            /// bits 2-13 and method in bits 0-1; for example the pass-through code below is (4
            /// &lt;&lt; 16) | (3 &lt;&lt; 14) | (0x405 &lt;&lt; 2) | 0 = 0x4D014.
            /// </summary>
            private static uint CTL_CODE(uint t, uint f, uint m, uint a) // tutujuan, kode fungsi, metode transfer, hak akses
            {
                return ((t) << 16) | ((a) << 14) | ((f) << 2) | (m);
            }

            /// <summary>
            /// Sends a control code with no input or output buffer, for codes such as
            /// FSCTL_LOCK_VOLUME or IOCTL_STORAGE_EJECT_MEDIA that act on the handle alone; it
            /// returns DeviceIoControl's success flag and discards the byte count.
            /// </summary>
            public static bool IOCtl(IntPtr hDevice, uint dwIoControlCode)
            {
                uint len;
                return DeviceIoControl(hDevice, dwIoControlCode, IntPtr.Zero, 0, IntPtr.Zero, 0, out len, IntPtr.Zero);
            }

            /// <summary>
            /// These readonly fields are computed once through CTL_CODE when the class is first
            /// used; every command method below sends IOCTL_SCSI_PASS_THROUGH_DIRECT.
            /// </summary>
            public static readonly uint IOCTL_SCSI_BASE = FILE_DEVICE_CONTROLLER;
            /// <summary>
            /// The access value 3 in this code is the reason Open adds GENERIC_WRITE even for
            /// CD-ROM handles.
            /// </summary>
            public static readonly uint IOCTL_SCSI_PASS_THROUGH_DIRECT =
                CTL_CODE(IOCTL_SCSI_BASE, 0x0405, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);
            public static readonly uint FSCTL_BASE = FILE_DEVICE_FILE_SYSTEM;
            /// <summary>
            /// Function 6 on the file system device type gives (9 &lt;&lt; 16) | (6 &lt;&lt; 2) =
            /// 0x90018; dismount uses function 8 and gives 0x90020.
            /// </summary>
            public static readonly uint FSCTL_LOCK_VOLUME = CTL_CODE(FSCTL_BASE, 6, METHOD_BUFFERED, FILE_ANY_ACCESS);
            public static readonly uint FSCTL_DISMOUNT_VOLUME = CTL_CODE(FSCTL_BASE, 8, METHOD_BUFFERED, FILE_ANY_ACCESS);

        //http://www.coderskitchen.com/create-cd-dvd-drive-from-c-with-winapi-and-dllimport/

            public static readonly uint IOCTL_STORAGE_BASE = FILE_DEVICE_MASS_STORAGE;
            /// <summary>
            /// Storage codes use device type 0x2D and read access, so eject is (0x2D &lt;&lt; 16) |
            /// (1 &lt;&lt; 14) | (0x202 &lt;&lt; 2) = 0x2D4808; they need only a handle and no
            /// buffers, which fits IOCtl.
            /// </summary>
            public static readonly uint IOCTL_STORAGE_CHECK_VERIFY = CTL_CODE(IOCTL_STORAGE_BASE, 0x0200, METHOD_BUFFERED, FILE_READ_ACCESS);
            public static readonly uint IOCTL_STORAGE_MEDIA_REMOVAL = CTL_CODE(IOCTL_STORAGE_BASE, 0x0201, METHOD_BUFFERED, FILE_READ_ACCESS);
            public static readonly uint IOCTL_STORAGE_EJECT_MEDIA = CTL_CODE(IOCTL_STORAGE_BASE, 0x0202, METHOD_BUFFERED, FILE_READ_ACCESS); // means EJECT
            public static readonly uint IOCTL_STORAGE_LOAD_MEDIA = CTL_CODE(IOCTL_STORAGE_BASE, 0x0203, METHOD_BUFFERED, FILE_READ_ACCESS);
        }

        /// <summary>
        /// Managed copy of the Windows pass-through header; with Pack = 8 the marshaled size is 44
        /// bytes in a 32-bit process and 56 in a 64-bit one, because DataBuffer moves to an 8-byte
        /// boundary, so every method takes the size from Marshal.SizeOf instead of a constant.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct SCSI_PASS_THROUGH_DIRECT
        {
            /// <summary>
            /// Must hold the marshaled header size alone, not header plus sense area; the methods
            /// set it from Marshal.SizeOf.
            /// </summary>
            public short Length;
            /// <summary>
            /// Sits at offset 2 of the marshaled bytes; after DeviceIoControl the methods read the
            /// drive's SCSI status from byte 2 of the unmanaged block.
            /// </summary>
            public byte ScsiStatus;
            public byte PathId;
            public byte TargetId;
            public byte Lun;
            public byte CdbLength;
            public byte SenseInfoLength;
            public byte DataIn;
            /// <summary>
            /// Number of bytes DataBuffer points to; it stays zero for commands without a data
            /// phase, which also leave DataBuffer as IntPtr.Zero.
            /// </summary>
            public int DataTransferLength;
            public int TimeOutValue;
            /// <summary>
            /// Points at caller memory that must stay pinned until DeviceIoControl returns; the
            /// methods use either a fixed block or a pinned GCHandle for that.
            /// </summary>
            public IntPtr DataBuffer;
            /// <summary>
            /// Byte offset from the start of the header to the sense area; the methods set it to
            /// the header size, so sense data lands right after the struct inside the same
            /// allocation.
            /// </summary>
            public uint SenseInfoOffset;

            /// <summary>
            /// The marshaler copies exactly 16 bytes inline, and each method assigns a fresh new
            /// byte[16] before StructureToPtr; only the first CdbLength bytes are sent to the
            /// drive.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] Cdb;
        }

        /// <summary>
        /// Flags for CreateFile; both share flags are passed so that handles already open on the
        /// volume elsewhere don't make the open fail with a sharing error.
        /// </summary>
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;

        /// <summary>
        /// CreateFile returns -1, not zero, on failure, so Open compares the raw handle against
        /// this value.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private const int EXIT_SUCCESS = 0;

        /// <summary>
        /// Shared handle used only by open_drive and close_drive; the command methods never read it
        /// and each opens and disposes its own handle, and calling open_drive twice without
        /// close_drive replaces the reference to the first handle.
        /// </summary>
        public static SafeFileHandle volume = null;
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(SafeFileHandle hObject);

        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// Opens the drive with write access and keeps the handle in volume until close_drive;
        /// Open's exceptions for unsupported drive types or CreateFile failures pass straight to
        /// the caller.
        /// </summary>
        public static void open_drive(this DriveInfo drive)
        {
            volume = Open(drive, true);
        }
        /// <summary>
        /// Closes whatever handle volume holds, so it must follow an earlier open_drive, because
        /// volume starts as null.
        /// </summary>
        public static void close_drive(this DriveInfo drive)
        {
            volume.Dispose();
        }

        //https://msdn.microsoft.com/en-us/library/windows/desktop/aa363858.aspx
        private static SafeFileHandle Open(DriveInfo drive, bool accessWrite)
        {
            // Chooses access from the drive type: CD-ROM starts with GENERIC_READ, removable with
            // read and write, and any other type throws NotSupportedException; accessWrite then
            // adds GENERIC_WRITE, and since every caller in this class passes true, a CD-ROM
            // handle is opened read/write too.
            uint access;
            if (drive.DriveType == DriveType.CDRom)
                access = GENERIC_READ;
            else if (drive.DriveType == DriveType.Removable)
                access = GENERIC_READ | GENERIC_WRITE;
            else
                throw new NotSupportedException("Invalid Device Type");

            if (accessWrite)
                access |= GENERIC_WRITE;

            // Builds the device path from the drive letter, so a DriveInfo named E:\ gives \\.\E:,
            // which opens the volume itself rather than a file on it; OPEN_EXISTING means nothing
            // is created.
            IntPtr hFile = CreateFile(@"\\.\" + drive.Name[0] + ':', access,
                FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero,
                OPEN_EXISTING, 0, IntPtr.Zero);

            // The Win32 error is read immediately, before any other call can overwrite the
            // thread's last-error value, and is thrown as a Win32Exception.
            if (hFile == INVALID_HANDLE_VALUE)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

            // ownsHandle true makes the SafeFileHandle close the raw handle on Dispose, which the
            // using block in each command method relies on.
            return new SafeFileHandle(hFile, true);
        }
        /// <summary>
        /// Writes the first CdbLength bytes of the command block as space-separated hex padded to
        /// width two, so 0x1B prints as 1b and 0x03 as a space followed by 3.
        /// </summary>
        public static void PrintYourCommand(SCSI_PASS_THROUGH_DIRECT sptd)
        {
            Console.WriteLine("\nYour command");
            for (int i = 0; i < sptd.CdbLength; i++)
            {
                Console.Write("{0,2:x} ", sptd.Cdb[i]);
            }
        }
        public static unsafe void PrintSPTDStruct(Byte* SPTDStruct, int size)
        {
            Console.WriteLine("\nSCSI Pass Through Direct struct");
            for (int i = 0; i < size; i++)
            {
                Console.Write("{0,2:x} ", SPTDStruct[i]);
                if ((i + 1) % 16 == 0) Console.Write("\n");
                if ((i + 1) % 8 == 0 && (i + 1) % 16 != 0) Console.Write("- ");
            }
        }
        /// <summary>
        /// Copies DataTransferLength bytes from the memory DataBuffer points at into a new array
        /// while dumping them as hex; the target must still be pinned when this runs, so call it
        /// inside the fixed block or while the GCHandle is held.
        /// </summary>
        public static unsafe Byte[] PrintDataBuffer(SCSI_PASS_THROUGH_DIRECT sptd)
        {
            Console.WriteLine("\nDataBuffer");
            Byte[] buff = new Byte[sptd.DataTransferLength];
            for (int i = 0; i < sptd.DataTransferLength; i++)
            {
                // DataBuffer comes from the struct copy passed by value, so the pointer is the
                // same on every pass of the loop.
                Byte* pDataBuffer = (Byte*)sptd.DataBuffer;

                Console.Write("{0,2:x} ", pDataBuffer[i]);
                //1型式強制ドライブの強制イジェクト確認のため
                //pDataBuffer[i]はFixedなメモリ空間だからここのメモリ確保はおそらく無駄です
                //ですが、型キャストしたものを直接代入したため、配列にコピーする必要がありました。
                buff[i] = pDataBuffer[i];
                // When i + 1 is a multiple of 16 the row ends, and when it is a multiple of 8 but
                // not of 16 a dash is added, so each row of 16 bytes is split into two halves of
                // 8.
                if ((i + 1) % 16 == 0) Console.Write("\n");
                if ((i + 1) % 8 == 0 && (i + 1) % 16 != 0) Console.Write("- ");

            }
            return buff;
        }
        /// <summary>
        /// Zeros the bytes from size up to inputSize, which is the sense area after the header;
        /// AllocHGlobal memory is not cleared, so without this a command that returns no sense
        /// would leave arbitrary bytes where sensekey is read from.
        /// </summary>
        public static unsafe void ClearSenseInfo(Byte* SPTDStruct, int size, int inputSize)
        {
            for (int i = size; i < inputSize; i++)
            {
                SPTDStruct[i] = 0;
            }
        }
        /// <summary>
        /// Dumps the sense area in hex; the (i + 5) tests place breaks by absolute buffer position,
        /// so with a 44-byte header the first row is sense bytes 0-7 (positions 44-51, since 51 + 5
        /// = 56), while with a 56-byte header the first row holds only 4 bytes.
        /// </summary>
        public static unsafe void PrintSenseInfo(Byte* SPTDStruct, int size, int inputSize)
        {
            Console.WriteLine("\nSenseInfo");
            for (int i = size; i < inputSize; i++)
            {
                Console.Write("{0,2:x} ", SPTDStruct[i]);
                if ((i + 5) % 8 == 0) Console.Write("\n");
                if ((i + 5) % 4 == 0 && (i + 5) % 8 != 0) Console.Write("  ");
            }
        }
        /// <summary>
        /// Bytes 4-7 form a big-endian count, e.g. 00 BA 74 00 gives 0xBA7400 = 12219392; the
        /// result is that count divided by 512, or -1 when the cases below reject it.
        /// </summary>
        public static long getBDFreeSize(this DriveInfo drive, byte[] rfc_data, int isRW)
        {
            //この関数に入る前に何かしらの情報を元にすでにカウントされた（プロフィール確認済み）のでここでは確認しない
            long fbs = ((long)rfc_data[4] << 24); // BD_FREE_SIZE
            // The shifts work on long, so a byte 4 value of 0x80 or more doesn't turn the total
            // negative the way a 24-bit shift in int would.
            fbs += ((long)rfc_data[5] << 16);
            fbs += ((long)rfc_data[6] << 8);
            fbs += rfc_data[7];
            //http://www.t10.org/drafts.htm/mmc5/revision_completed_comments/page_5/OVERWRITE_PROTECT.docx.pdf
            if ((rfc_data[8] & 0x03) == 0x01) // if blank this is the value for 25GB and 50GB discs which is in sectors count
            {
                // The low two bits of byte 8 are the descriptor type; for type 1 any count is
                // accepted, e.g. 12219392 / 512 = 23866.
                return fbs / 512;
            }
            else
            {
                // For other descriptor types only rewritable media (isRW == 1, as
                // check_disc_profile sets it) can yield a value; any other case ends at -1.
                if (isRW == 1)
                {
                    // Either listed count is snapped to the larger one before dividing, so both
                    // give 12219392 / 512 = 23866.
                    if (fbs == 11826176 || fbs == 12219392)  //--bdre 25gb
                    {
                        fbs = 12219392; // bdRE 25gb
                        return fbs / 512;
                    }
                    else if (fbs == 23652352 || fbs == 24438784) // bdre 50gb
                    {
                        // Same snapping for the second pair: both counts become 24438784, which
                        // gives 47732.
                        fbs = 24438784; // bdRE 50gb
                        return fbs / 512;
                    }
                    else
                    {
                        // Counts above 24438784 and up to 97755136 pass through unchanged, so the
                        // largest accepted result is 97755136 / 512 = 190928; any count that
                        // matches none of the four listed values and lies outside this range
                        // returns -1.
                        if (fbs > 24438784 && fbs <= 97755136)
                        {
                            return fbs / 512;
                        }
                    }
                }
                // -1 is the only failure signal, so callers must test for it before using the
                // result as a size.
                return -1;

            }
        }
        /// <summary>
        /// Every flag is reset first, so a profile that no case lists, or one of the empty cases
        /// 0x12 and 0x17-0x19, leaves all five at 0 and makes the method return false.
        /// </summary>
        public static bool check_disc_profile(this DriveInfo drive, byte profile, ref int isBD, ref int isDVD, ref int isRW, ref int isPLUS, ref int isDL)
        {
            isRW = 0;
            isBD = 0;
            isDVD = 0;
            isPLUS = 0;
            isDL = 0;
            // For example, profile 0x1A sets isRW, isDVD and isPLUS; 0x43 sets isRW and isBD; 0x2B
            // sets isDVD, isPLUS and isDL; each of these returns true.
            switch (profile)
            {
                case 0x10:
                case 0x11:
                    isDVD = 1;
                    break;
                case 0x13:
                case 0x14:
                    isRW = 1;
                    isDVD = 1;
                    break;
                case 0x15:
                case 0x16:
                    isDVD = 1;
                    isDL = 1;
                    break;
                case 0x1A:
                    isRW = 1;
                    isDVD = 1;
                    isPLUS = 1;
                    break;
                case 0x1B:
                    isDVD = 1;
                    isPLUS = 1;
                    break;
                case 0x2B:
                    isDVD = 1;
                    isPLUS = 1;
                    isDL = 1;
                    break;
                case 0x40:
                case 0x41:
                case 0x42:
                    isBD = 1;
                    break;
                case 0x43:
                    isRW = 1;
                    isBD = 1;
                    break;
                case 0x12:
                    break;
                case 0x17:
                    break;
                case 0x18:
                    break;
                case 0x19:
                    break;
            }
            // The return value depends only on isBD and isDVD; isRW, isPLUS and isDL only refine
            // the answer for the caller.
            if (isBD == 1 || isDVD == 1)
                return true;
            else
                return false;
        }
        /// <summary>
        /// START STOP UNIT with no data phase and no sense requested (SenseInfoLength stays 0), so
        /// the only outcome a caller can see is a Win32 error code on the console; nothing is
        /// returned.
        /// </summary>
        public static unsafe void START_STOP_UNIT(this DriveInfo drive, bool load, bool immed)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                sptd.Cdb = new byte[16];

                int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                // Header plus 24 bytes, e.g. 44 + 24 = 68 in a 32-bit process or 56 + 24 = 80 in a
                // 64-bit one; this command leaves SenseInfoOffset at 0 even so.
                int inputSize = size + IOControl.SenseInfoLength;

                sptd.Length = (short)size;
                sptd.PathId = 0;
                sptd.TargetId = 0;
                sptd.Lun = 0;
                sptd.CdbLength = 6;
                sptd.DataIn = IOControl.SCSI_IOCTL_DATA_UNSPECIFIED;
                // TimeOutValue is in seconds; after 30 the port driver gives up on the command.
                sptd.TimeOutValue = 30;

                // Opcode 0x1B is the 6-byte START STOP UNIT, matching CdbLength 6; byte 4 is 0x03
                // (LOEJ with START) to load and 0x02 (LOEJ alone) to eject.
                sptd.Cdb[0] = 0x1B;

                // Bit 0 of byte 1 is IMMED, so the drive reports status before the tray finishes
                // moving and the call returns sooner.
                if (immed)
                    sptd.Cdb[1] = 0x01;
                // http://www.13thmonkey.org/documentation/SCSI/mmc-r10a.pdf s337
                // http://www.13thmonkey.org/documentation/SCSI/sbc3r25.pdf s256
                //→ここでsbcは「Block commands」だ
                if (load)
                    sptd.Cdb[4] = 0x03; // CDB[4] is start | loej, and loej is set here
                else
                    sptd.Cdb[4] = 0x02;

                // A fresh unmanaged block; StructureToPtr gets false because the block holds no
                // earlier struct whose references would need releasing.
                IntPtr buffer = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(sptd, buffer, false);

                uint length;
                bool succeeded;
                // One buffer serves as input and output, so after the call the driver's updated
                // header and sense bytes sit at the same addresses the struct was written to.
                succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                    IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, buffer, (uint)inputSize,
                    buffer, (uint)inputSize, out length, IntPtr.Zero);

                if (!succeeded)
                {
                    int error = Marshal.GetLastWin32Error();
                    Console.Write("{0} ", error);
                }

                // Freed before the using block disposes the handle; the pointer taken above must
                // not be used after this line.
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// TEST UNIT READY, opcode 0 with no data; status starts at 0xFF so a failed
        /// DeviceIoControl can be told apart from a status the drive reports, and sensekey, which
        /// needs at least three elements, is zeroed so a good status returns all zeros.
        /// </summary>
        public static unsafe void TEST_UNIT_READY(this DriveInfo drive, ref byte status, ref byte[] sensekey)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                status = 0xff;
                sensekey[0] = sensekey[1] = sensekey[2] = 0;

                SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                sptd.Cdb = new byte[16];

                int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                int inputSize = size + IOControl.SenseInfoLength;

                sptd.Length = (short)size;
                sptd.PathId = 0;
                sptd.TargetId = 0;
                sptd.Lun = 0;
                sptd.CdbLength = 6;
                sptd.DataIn = IOControl.SCSI_IOCTL_DATA_UNSPECIFIED;
                sptd.TimeOutValue = 30;
                // Sense goes directly after the header: with a 44-byte header the sense area takes
                // bytes 44-67 of the 68-byte block.
                sptd.SenseInfoOffset = (uint)size;
                sptd.SenseInfoLength = IOControl.SenseInfoLength;

                sptd.Cdb[0] = 0;

                IntPtr buffer = Marshal.AllocHGlobal(inputSize);

                Marshal.StructureToPtr(sptd, buffer, false);

                // Must run after StructureToPtr and before DeviceIoControl so the sense bytes
                // start at zero.
                ClearSenseInfo((Byte*)buffer, size, inputSize);

                uint length;
                bool succeeded;
                succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                    IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, buffer, (uint)inputSize,
                    buffer, (uint)inputSize, out length, IntPtr.Zero);

                Byte* pSPTDStruct = (Byte*)buffer; 
                if (!succeeded)
                {
                    int error = Marshal.GetLastWin32Error();
                    Console.Write("{0} ", error);
                }
                else
                {
                    // Byte 2 is the ScsiStatus the driver wrote back; any nonzero value, such as
                    // CHECK CONDITION 0x02, means the drive may have returned sense.
                    status = pSPTDStruct[2];
                    if (status > 0)
                    {
                        // In fixed-format sense, byte 2 carries the sense key in its low four bits
                        // and bytes 12 and 13 are ASC and ASCQ; the whole of byte 2 is copied, so
                        // any flag bits above the key come with it.
                        sensekey[0] = pSPTDStruct[size + 2];
                        sensekey[1] = pSPTDStruct[size + 12];
                        sensekey[2] = pSPTDStruct[size + 13];
                    }
                }
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// PREVENT ALLOW MEDIUM REMOVAL (0x1E), reporting status and sense the same way as
        /// TEST_UNIT_READY; lockTray true puts 1 in byte 4 so the drive refuses to eject, and false
        /// puts 0 to allow removal.
        /// </summary>
        public static unsafe void MediaRemoval(this DriveInfo drive, ref byte status, ref byte[] sensekey, bool lockTray)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                status = 255;
                sensekey[0] = sensekey[1] = sensekey[2] = 0;

                SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                sptd.Cdb = new byte[16];

                int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                int inputSize = size + IOControl.SenseInfoLength;

                sptd.Length = (short)size;
                sptd.PathId = 0;
                sptd.TargetId = 0;
                sptd.Lun = 0;
                sptd.CdbLength = 6;
                sptd.DataIn = IOControl.SCSI_IOCTL_DATA_UNSPECIFIED;
                sptd.TimeOutValue = 30;
                sptd.SenseInfoOffset = (uint)size;
                sptd.SenseInfoLength = IOControl.SenseInfoLength;

                sptd.Cdb[0] = 0x1E;

                if (lockTray)
                {
                    sptd.Cdb[4] = 0x01;
                }
                else
                {
                    sptd.Cdb[4] = 0x00;
                }


                IntPtr buffer = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(sptd, buffer, false);

                ClearSenseInfo((Byte*)buffer, size, inputSize);

                uint length;
                bool succeeded;

                succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                    IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, buffer, (uint)inputSize,
                    buffer, (uint)inputSize, out length, IntPtr.Zero);

                Byte* pSPTDStruct = (Byte*)buffer;
                if (!succeeded)
                {
                    int error = Marshal.GetLastWin32Error();
                    Console.Write("{0} ", error);
                }
                else
                {
                    status = pSPTDStruct[2];
                    if (status > 0)
                    {
                        sensekey[0] = pSPTDStruct[size + 2];
                        sensekey[1] = pSPTDStruct[size + 12];
                        sensekey[2] = pSPTDStruct[size + 13];
                    }

                }
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// INQUIRY (0x12) reading outdata.Length bytes; outdata must have 1 to 255 elements because
        /// only the low byte goes into the allocation length, and it is filled only when status is
        /// 0; sensekey is not cleared here, so callers should zero it to avoid reading old values.
        /// </summary>
        public static unsafe void Inquiry(this DriveInfo drive, ref byte status, ref byte[] outdata, ref byte[] sensekey)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                int inputSize = outdata.Length;

                Byte[] inputData = new Byte[inputSize];
                // fixed pins inputData for the whole command, so the pointer stored in DataBuffer
                // stays valid until the copy below finishes.
                fixed (Byte* pinputData = inputData)
                {
                    SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                    sptd.Cdb = new byte[16];

                    int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                    // Only header plus sense is allocated here; the data travels through
                    // DataBuffer, so the size of outdata doesn't affect this block.
                    int totalInput = size + IOControl.SenseInfoLength;

                    sptd.Length = (short)size;
                    sptd.PathId = 0;
                    sptd.TargetId = 0;
                    sptd.Lun = 0;
                    sptd.CdbLength = 10;
                    sptd.DataIn = IOControl.SCSI_IOCTL_DATA_IN;
                    sptd.DataTransferLength = inputSize;
                    sptd.SenseInfoOffset = (uint)size;
                    sptd.SenseInfoLength = IOControl.SenseInfoLength;
                    sptd.TimeOutValue = 30;
                    sptd.DataBuffer = (IntPtr)pinputData;

                    sptd.Cdb[0] = 0x12;
                    sptd.Cdb[4] = (byte)inputSize;

                    IntPtr buffer = Marshal.AllocHGlobal(totalInput);
                    Marshal.StructureToPtr(sptd, buffer, false);

                    uint length;
                    bool succeeded;
                    succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                        IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, buffer, (uint)totalInput,
                        buffer, (uint)totalInput, out length, IntPtr.Zero);

                    Byte* pSPTDStruct = (Byte*)buffer;
                    // Set after the call, so a false return leaves 0xFF, the value callers test
                    // for a failed transfer.
                    status = 0xFF;
                    if (!succeeded)
                    {
                        int error = Marshal.GetLastWin32Error();
                        Console.Write("{0} ", error);
                    }
                    else
                    {
                        status = pSPTDStruct[2];
                        if (status > 0)
                        {
                            sensekey[0] = pSPTDStruct[size + 2];
                            sensekey[1] = pSPTDStruct[size + 12];
                            sensekey[2] = pSPTDStruct[size + 13];
                        }
                        else
                        {
                            // DataBuffer still holds the pinned address of inputData, so this
                            // copies straight out of inputData into outdata.
                            Byte* pDataBuffer = (Byte*)sptd.DataBuffer;
                            for (int k = 0; k < sptd.DataTransferLength; k++)
                            {
                                outdata[k] = pDataBuffer[k];
                            }
                        }
                    }
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
        /// <summary>
        /// MODE SENSE(10) for a page given as a hex string, e.g. "2A" parses to 0x2A in byte 2; a
        /// string that isn't hex, or is above FF, throws FormatException or OverflowException after
        /// the handle is opened, and the using block still closes it.
        /// </summary>
        public static unsafe void Mode_Sense_10(this DriveInfo drive, String page, ref byte status, ref byte[] outdata, ref byte[] sensekey)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                // Fixed 96-byte transfer; outdata must have at least 96 elements or the copy loop
                // throws IndexOutOfRangeException.
                int inputSize = 96;

                Byte[] inputData = new Byte[inputSize];
                fixed (Byte* pinputData = inputData)
                {
                    SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                    sptd.Cdb = new byte[16];

                    int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                    int totalInput = size + IOControl.SenseInfoLength;

                    sptd.Length = (short)size;
                    sptd.PathId = 0;
                    sptd.TargetId = 0;
                    sptd.Lun = 0;
                    sptd.CdbLength = 10;
                    sptd.DataIn = IOControl.SCSI_IOCTL_DATA_IN;
                    sptd.DataTransferLength = 96;
                    sptd.SenseInfoOffset = (uint)size;
                    sptd.SenseInfoLength = IOControl.SenseInfoLength;
                    sptd.TimeOutValue = 30;
                    sptd.DataBuffer = (IntPtr)pinputData;

                    sptd.Cdb[0] = 0x5A;
                    // 0x08 sets DBD, so the drive leaves out block descriptors and the page
                    // follows the 8-byte header directly.
                    sptd.Cdb[1] = 0x08;
                    sptd.Cdb[2] = byte.Parse(page, System.Globalization.NumberStyles.HexNumber);
                    // The allocation length spans bytes 7-8; byte 7 stays 0, so 96 here requests
                    // exactly the 96-byte buffer.
                    sptd.Cdb[8] = 96;

                    IntPtr buffer = Marshal.AllocHGlobal(totalInput);
                    Marshal.StructureToPtr(sptd, buffer, false);
                    uint length;
                    bool succeeded;
                    succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                        IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, buffer, (uint)totalInput,
                        buffer, (uint)totalInput, out length, IntPtr.Zero);

                    Byte* pSPTDStruct = (Byte*)buffer;
                    status = 0xFF;
                    if (!succeeded)
                    {
                        int error = Marshal.GetLastWin32Error();
                        Console.Write("{0} ", error);
                    }
                    else
                    {
                        status = pSPTDStruct[2];
                        if (status > 0)
                        {
                            sensekey[0] = pSPTDStruct[size + 2];
                            sensekey[1] = pSPTDStruct[size + 12];
                            sensekey[2] = pSPTDStruct[size + 13];
                        }
                        else
                        {
                            Byte* pDataBuffer = (Byte*)sptd.DataBuffer;
                            for (int k = 0; k < sptd.DataTransferLength; k++)
                            {
                                outdata[k] = pDataBuffer[k];
                            }
                        }
                    }
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
        /// <summary>
        /// GET CONFIGURATION (0x46) into a 256-byte buffer; config_data needs at least 256 elements
        /// and is written only when status is 0.
        /// </summary>
        public static unsafe void Get_Configuration_Type(this DriveInfo drive, ref byte status, ref byte[] sensekey, ref byte[] config_data)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                byte[] data = new byte[256];
                fixed (byte* data_results = data)
                {


                    SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                    sptd.Cdb = new byte[16];

                    int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                    int inputSize = size + IOControl.SenseInfoLength;

                    sptd.Length = (short)size;
                    sptd.PathId = 0;
                    sptd.TargetId = 0;
                    sptd.Lun = 0;
                    sptd.CdbLength = 10;
                    sptd.DataIn = IOControl.SCSI_IOCTL_DATA_IN;
                    sptd.DataTransferLength = 256;
                    sptd.SenseInfoOffset = (uint)size;
                    sptd.SenseInfoLength = IOControl.SenseInfoLength;
                    sptd.TimeOutValue = 30;
                    sptd.DataBuffer = (IntPtr)data_results;

                    sptd.Cdb[0] = 0x46;
                    // An RT value of 2 asks for the single feature numbered in bytes 2-3, here 0,
                    // so the reply is the header plus that one descriptor.
                    sptd.Cdb[1] = 0x02;
                    sptd.Cdb[2] = 0x00;
                    sptd.Cdb[3] = 0x00;
                    // The allocation length is 0x0100 = 256 across bytes 7-8, matching
                    // DataTransferLength.
                    sptd.Cdb[7] = 0x01;
                    sptd.Cdb[8] = 0x00;


                    IntPtr buffer = Marshal.AllocHGlobal(inputSize);
                    Marshal.StructureToPtr(sptd, buffer, false);
                    uint length;
                    bool succeeded;
                    succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                        IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, buffer, (uint)inputSize,
                        buffer, (uint)inputSize, out length, IntPtr.Zero);

                    Byte* pSPTDStruct = (Byte*)buffer;
                    status = 0xFF;
                    if (!succeeded)
                    {
                        int error = Marshal.GetLastWin32Error();
                        Console.Write("LastWin32Error {0} ", error);
                    }
                    else
                    {
                        status = pSPTDStruct[2];
                        if (status > 0)
                        {
                            sensekey[0] = pSPTDStruct[size + 2];
                            sensekey[1] = pSPTDStruct[size + 12];
                            sensekey[2] = pSPTDStruct[size + 13];
                        }
                        else
                        {
                            // All 256 bytes are copied whatever the drive returned; bytes it
                            // didn't send stay 0 from the new array.
                            for (int i = 0; i < 256; i++)
                            {
                                config_data[i] = data[i];
                            }
                        }
                    }
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
        /// <summary>
        /// READ BUFFER (0x3C) for a 4-byte block with mode 0x08 and buffer ID 0x20; config_data
        /// needs at least 4 elements and is written only when status is 0.
        /// </summary>
        public static unsafe void Get_DVDLimit16x_Setting(this DriveInfo drive, ref byte status, ref byte[] sensekey, ref byte[] config_data)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                byte[] data = new byte[4];
                fixed (byte* data_results = data)
                {
                    SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                    sptd.Cdb = new byte[16];

                    int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                    int inputSize = size + IOControl.SenseInfoLength;

                    sptd.Length = (short)size;
                    sptd.PathId = 0;
                    sptd.TargetId = 0;
                    sptd.Lun = 0;
                    sptd.CdbLength = 10;
                    sptd.DataIn = IOControl.SCSI_IOCTL_DATA_IN;
                    sptd.DataTransferLength = 4;
                    sptd.SenseInfoOffset = (uint)size;
                    sptd.SenseInfoLength = IOControl.SenseInfoLength;
                    sptd.TimeOutValue = 30;
                    sptd.DataBuffer = (IntPtr)data_results;

                    sptd.Cdb[0] = 0x3C;
                    sptd.Cdb[1] = 0x08;
                    sptd.Cdb[2] = 0x20;
                    sptd.Cdb[3] = 0x00;
                    // The allocation length spans bytes 6-8; only byte 8 is set, which gives 4.
                    sptd.Cdb[8] = 0x04;

                    IntPtr buffer = Marshal.AllocHGlobal(inputSize);
                    Marshal.StructureToPtr(sptd, buffer, false);
                    uint length;
                    bool succeeded;
                    succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                        IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, buffer, (uint)inputSize,
                        buffer, (uint)inputSize, out length, IntPtr.Zero);

                    Byte* pSPTDStruct = (Byte*)buffer;
                    status = 0xFF;
                    if (!succeeded)
                    {
                        int error = Marshal.GetLastWin32Error();
                        Console.Write("LastWin32Error {0} ", error);
                    }
                    else
                    {
                        status = pSPTDStruct[2];
                        if (status > 0)
                        {
                            sensekey[0] = pSPTDStruct[size + 2];
                            sensekey[1] = pSPTDStruct[size + 12];
                            sensekey[2] = pSPTDStruct[size + 13];
                        }
                        else
                        {
                            for (int i = 0; i < 4; i++)
                            {
                                config_data[i] = data[i];
                            }
                        }
                    }
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
        /// <summary>
        /// Same PREVENT ALLOW MEDIUM REMOVAL command as MediaRemoval, but nothing is reported back:
        /// the sense area is requested yet neither cleared nor read, and only a failed
        /// DeviceIoControl prints an error code.
        /// </summary>
        public static unsafe void Prevent_Allow_Medium_Removal(this DriveInfo drive, bool _lock)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                sptd.Cdb = new byte[16];

                int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                int inputSize = size + IOControl.SenseInfoLength;

                sptd.Length = (short)size;
                sptd.PathId = 0;
                sptd.TargetId = 0;
                sptd.Lun = 0;
                sptd.CdbLength = 6;
                sptd.DataIn = IOControl.SCSI_IOCTL_DATA_UNSPECIFIED;
                sptd.SenseInfoOffset = (uint)size;
                sptd.SenseInfoLength = IOControl.SenseInfoLength;
                sptd.TimeOutValue = 30;

                sptd.Cdb[0] = 0x1E;
                if (_lock)
                    sptd.Cdb[4] = 0x01;
                else
                    sptd.Cdb[4] = 0x00;

                IntPtr buffer = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(sptd, buffer, false);

                uint length;
                bool succeeded;
                succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                    IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, buffer, (uint)inputSize,
                    buffer, (uint)inputSize, out length, IntPtr.Zero);

                if (!succeeded)
                {
                    int error = Marshal.GetLastWin32Error();
                    Console.Write("{0} ", error);
                }

                Marshal.FreeHGlobal(buffer);
            }
        }
        public static unsafe void kPower(this DriveInfo drive, ref byte status, ref byte[] sensekey)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                status = 255;
                sensekey[0] = sensekey[1] = sensekey[2] = 0;

                //SCSI Pass Through Direct Struct
                //https://msdn.microsoft.com/ja-jp/library/windows/desktop/aa363905(v=vs.85).aspx
                SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                sptd.Cdb = new byte[16];

                int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                int inputSize = size + IOControl.SenseInfoLength;

                sptd.Length = (short)size;
                sptd.PathId = 0;
                sptd.TargetId = 0;
                sptd.Lun = 0;
                sptd.CdbLength = 6;
                sptd.DataIn = IOControl.SCSI_IOCTL_DATA_UNSPECIFIED;
                sptd.TimeOutValue = 30;
                sptd.SenseInfoOffset = (uint)size;
                sptd.SenseInfoLength = IOControl.SenseInfoLength;

                // 0xDF lies in the vendor-specific opcode range, so what it does with 0x50 in byte
                // 2 depends on the drive firmware; status and sense are reported as in
                // TEST_UNIT_READY.
                sptd.Cdb[0] = 0xDF;
                sptd.Cdb[1] = 0x00;
                sptd.Cdb[2] = 0x50;

                IntPtr buffer = Marshal.AllocHGlobal(inputSize);

                Marshal.StructureToPtr(sptd, buffer, false);

                ClearSenseInfo((Byte*)buffer, size, inputSize);

                uint length;
                bool succeeded;
                succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                    IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, buffer, (uint)inputSize,
                    buffer, (uint)inputSize, out length, IntPtr.Zero);

                Byte* pSPTDStruct = (Byte*)buffer;
                if (!succeeded)
                {
                    int error = Marshal.GetLastWin32Error();
                    Console.Write("{0} ", error);
                }
                else
                {
                    status = pSPTDStruct[2];
                    if (status > 0)
                    {
                        sensekey[0] = pSPTDStruct[size + 2];
                        sensekey[1] = pSPTDStruct[size + 12];
                        sensekey[2] = pSPTDStruct[size + 13];
                    }
                }

                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// Vendor opcode 0xDF with mode, buffer ID and additional3 in bytes 1-3, reading bufSize
        /// bytes straight into buffer, which must have at least bufSize elements; a failed
        /// DeviceIoControl returns -1, while a nonzero drive status copies sense and still returns
        /// 0, so callers should zero sensekey first and check it.
        /// </summary>
        public static unsafe int PLDS_Vendor_Command_df(this DriveInfo drive, int mode, int bufferId, int bufSize, ref byte[] buffer, ref byte[] sensekey, int additional3 = 0)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                // Pins the caller's array so its address can go in DataBuffer; the drive writes
                // into it directly, so the data appears in buffer without a copy step.
                GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                sptd.Cdb = new byte[16];

                int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                int totalInput = size + IOControl.SenseInfoLength;

                sptd.Length = (short)size;
                sptd.PathId = 0;
                sptd.TargetId = 0;
                sptd.Lun = 0;
                sptd.CdbLength = 12;
                sptd.DataIn = IOControl.SCSI_IOCTL_DATA_IN;
                sptd.DataTransferLength = bufSize; // the length of DataBuffer @see PrintDataBuffer
                sptd.SenseInfoOffset = (uint)size;
                sptd.SenseInfoLength = IOControl.SenseInfoLength;
                // A 10-second timeout, shorter than the 30 used by the standard commands.
                sptd.TimeOutValue = 10;
                sptd.DataBuffer = handle.AddrOfPinnedObject();

                sptd.Cdb[0] = 0xdf;
                sptd.Cdb[1] = (byte)mode;
                sptd.Cdb[2] = (byte)bufferId;
                sptd.Cdb[3] = (byte)additional3;
                sptd.Cdb[4] = 0x00;
                sptd.Cdb[5] = 0x00;
                sptd.Cdb[6] = 0x00;
                sptd.Cdb[7] = 0x00;
                // The length bytes in the command block stay zero; the amount moved is bounded by
                // DataTransferLength alone.
                sptd.Cdb[8] = 0x00; // transfer length
                sptd.Cdb[9] = 0x00;
                sptd.Cdb[10] = 0x00;
                sptd.Cdb[11] = 0x00;

                IntPtr bufferPTR = Marshal.AllocHGlobal(totalInput);
                Marshal.StructureToPtr(sptd, bufferPTR, false);
                uint length;
                bool succeeded;

                succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                    IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, bufferPTR, (uint)totalInput,
                    bufferPTR, (uint)totalInput, out length, IntPtr.Zero);
                handle.Free();


                Byte* pSPTDStruct = (Byte*)bufferPTR;
                if (!succeeded)
                {
                    int error = Marshal.GetLastWin32Error();
                    Console.Write("{0} ", error);
                }

                // Kept separate from the error print above so the failure branch can free the
                // unmanaged block and return -1.
                if (succeeded)
                {
                    int status = pSPTDStruct[2];
                    if (status > 0)
                    {
                        sensekey[0] = pSPTDStruct[size + 2];
                        sensekey[1] = pSPTDStruct[size + 12];
                        sensekey[2] = pSPTDStruct[size + 13];
                        Marshal.FreeHGlobal(bufferPTR);
                    }
                    else
                    {
                        if (sptd.ScsiStatus == 0x00)
                        {
                            Marshal.FreeHGlobal(bufferPTR);
                            return 0;
                        }
                        else
                        {
                            Marshal.FreeHGlobal(bufferPTR);
                            return -2;
                        }
                    }
                }
                else
                {
                    //bad result like command not supported
                    Marshal.FreeHGlobal(bufferPTR);
                    return -1;
                }
            }
            // Reached only when the drive status was nonzero: after the sense copy the if chain
            // falls out of the using block to here.
            return 0;
        }
        /// <summary>
        /// READ FORMAT CAPACITIES (0x23) into 128 bytes; rfc_data needs 128 elements and is written
        /// only when status is 0, and getBDFreeSize reads bytes 4-8 of a buffer laid out like this
        /// reply.
        /// </summary>
        public static unsafe void Read_Format_Capacity(this DriveInfo drive, ref byte status, ref byte[] sensekey, ref byte[] rfc_data)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                // The array size must agree with DataTransferLength and with the 0x0080 allocation
                // length set below, which are 128 each.
                byte[] data = new byte[128];
                fixed (byte* data_results = data)
                {
                    SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                    sptd.Cdb = new byte[16];

                    int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                    int inputSize = size + IOControl.SenseInfoLength;

                    sptd.Length = (short)size;
                    sptd.PathId = 0;
                    sptd.TargetId = 0;
                    sptd.Lun = 0;
                    sptd.CdbLength = 10;
                    sptd.DataIn = IOControl.SCSI_IOCTL_DATA_IN;
                    sptd.DataTransferLength = 128;
                    sptd.SenseInfoOffset = (uint)size;
                    sptd.SenseInfoLength = IOControl.SenseInfoLength;
                    sptd.TimeOutValue = 30;
                    sptd.DataBuffer = (IntPtr)data_results;

                    sptd.Cdb[0] = 0x23;
                    sptd.Cdb[7] = 0x00; // allocation_length Hi
                    sptd.Cdb[8] = 0x80; // allocation_length Lo

                    IntPtr buffer = Marshal.AllocHGlobal(inputSize);
                    Marshal.StructureToPtr(sptd, buffer, false);
                    uint length;
                    bool succeeded;
                    succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                        IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, buffer, (uint)inputSize,
                        buffer, (uint)inputSize, out length, IntPtr.Zero);

                    Byte* pSPTDStruct = (Byte*)buffer;
                    status = 0xFF;
                    if (!succeeded)
                    {
                        int error = Marshal.GetLastWin32Error();
                        Console.Write("{0} ", error);
                    }
                    else
                    {
                        status = pSPTDStruct[2];
                        if (status > 0)
                        {
                            sensekey[0] = pSPTDStruct[size + 2];
                            sensekey[1] = pSPTDStruct[size + 12];
                            sensekey[2] = pSPTDStruct[size + 13];
                        }
                        else
                        {
                            for (int i = 0; i < 128; i++)
                            {
                                rfc_data[i] = data[i];
                            }
                        }
                    }
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
        /// <summary>
        /// WRITE BUFFER (0x3B) with no data phase: mode and buffer ID go in bytes 1-2 and setting
        /// in byte 5, the low byte of the 24-bit buffer offset, so the value travels in the command
        /// itself, e.g. setting 1 gives offset 0x000001; only sense is reported, and sensekey keeps
        /// its old contents when status is 0.
        /// </summary>
        public static unsafe void Write_Buffer(this DriveInfo drive, int mode, int bufferId, int setting, ref byte[] sensekey)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                sptd.Cdb = new byte[16];

                int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                int inputSize = size + IOControl.SenseInfoLength;

                sptd.Length = (short)size;
                sptd.PathId = 0;
                sptd.TargetId = 0;
                sptd.Lun = 0;
                // CdbLength 12 sends bytes 10 and 11 as well, both zero.
                sptd.CdbLength = 12;
                sptd.DataIn = IOControl.SCSI_IOCTL_DATA_UNSPECIFIED;
                sptd.SenseInfoOffset = (uint)size;
                sptd.SenseInfoLength = IOControl.SenseInfoLength;
                sptd.TimeOutValue = 30;

                sptd.Cdb[0] = 0x3B;
                sptd.Cdb[1] = (byte)mode;
                sptd.Cdb[2] = (byte)bufferId;
                sptd.Cdb[3] = 0x00;
                sptd.Cdb[4] = 0x00;
                sptd.Cdb[5] = (byte)setting;
                sptd.Cdb[6] = 0x00;
                sptd.Cdb[7] = 0x00;
                sptd.Cdb[8] = 0x00; // transfer length
                sptd.Cdb[9] = 0x00;
                sptd.Cdb[10] = 0x00;
                sptd.Cdb[11] = 0x00;

                IntPtr buffer = Marshal.AllocHGlobal(inputSize);
                Marshal.StructureToPtr(sptd, buffer, false);

                uint length;
                bool succeeded;
                succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                    IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, buffer, (uint)inputSize,
                    buffer, (uint)inputSize, out length, IntPtr.Zero);

                Byte* pSPTDStruct = (Byte*)buffer;
                if (!succeeded)
                {
                    int error = Marshal.GetLastWin32Error();
                    Console.Write("{0} ", error);
                }
                else
                {
                    int scsiStatus = pSPTDStruct[2];
                    if (scsiStatus > 0)
                    {
                        sensekey[0] = pSPTDStruct[size + 2];
                        sensekey[1] = pSPTDStruct[size + 12];
                        sensekey[2] = pSPTDStruct[size + 13];
                    }
                }
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// READ BUFFER (0x3C) into the caller's pinned array, with mode and buffer ID in bytes 1-2;
        /// return values follow PLDS_Vendor_Command_df: -1 on a failed call, otherwise 0, including
        /// when the status is nonzero and sense was copied.
        /// </summary>
        public static unsafe int Read_Buffer(this DriveInfo drive, int mode, int bufferId, int bufSize, ref byte[] buffer, ref byte[] sensekey)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();


                GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                sptd.Cdb = new byte[16];

                int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                int totalInput = size + IOControl.SenseInfoLength;

                sptd.Length = (short)size;
                sptd.PathId = 0;
                sptd.TargetId = 0;
                sptd.Lun = 0;
                sptd.CdbLength = 12;
                sptd.DataIn = IOControl.SCSI_IOCTL_DATA_IN;
                sptd.DataTransferLength = bufSize; // the length of DataBuffer @see PrintDataBuffer
                sptd.SenseInfoOffset = (uint)size;
                sptd.SenseInfoLength = IOControl.SenseInfoLength;
                // 600 seconds lets the call wait up to ten minutes before the port driver times it
                // out.
                sptd.TimeOutValue = 600;
                sptd.DataBuffer = handle.AddrOfPinnedObject();

                sptd.Cdb[0] = 0x3C;
                sptd.Cdb[1] = (byte)mode;
                sptd.Cdb[2] = (byte)bufferId;
                sptd.Cdb[3] = 0x00;
                sptd.Cdb[4] = 0x00;
                sptd.Cdb[5] = 0x00;
                sptd.Cdb[6] = 0x00;
                sptd.Cdb[7] = 0x00;
                // Only the low byte of bufSize reaches the allocation length (bytes 6-7 stay 0),
                // so bufSize 64 asks for 0x40 bytes while 256 would ask for 0; keep bufSize at 255
                // or below, and buffer at least bufSize long.
                sptd.Cdb[8] = (byte)bufSize; // transfer length
                sptd.Cdb[9] = 0x00;
                sptd.Cdb[10] = 0x00;
                sptd.Cdb[11] = 0x00;

                IntPtr bufferPTR = Marshal.AllocHGlobal(totalInput);
                Marshal.StructureToPtr(sptd, bufferPTR, false);
                uint length;
                bool succeeded;

                succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                    IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, bufferPTR, (uint)totalInput,
                    bufferPTR, (uint)totalInput, out length, IntPtr.Zero);
                handle.Free();


                Byte* pSPTDStruct = (Byte*)bufferPTR;
                if (!succeeded)
                {
                    int error = Marshal.GetLastWin32Error();
                    Console.Write("{0} ", error);
                }

                if (succeeded)
                {
                    int status = pSPTDStruct[2];
                    if (status > 0)
                    {
                        sensekey[0] = pSPTDStruct[size + 2];
                        sensekey[1] = pSPTDStruct[size + 12];
                        sensekey[2] = pSPTDStruct[size + 13];
                        Marshal.FreeHGlobal(bufferPTR);
                    }
                    else
                    {
                        if (sptd.ScsiStatus == 0x00)
                        {
                            Marshal.FreeHGlobal(bufferPTR);
                            return 0;
                        }
                        else
                        {
                            Marshal.FreeHGlobal(bufferPTR);
                            return -2;
                        }
                    }
                }
                else
                {
                    //bad result like command not supported
                    Marshal.FreeHGlobal(bufferPTR);
                    return -1;
                }
            }
            return 0;
        }
        /// <summary>
        /// READ DISC INFORMATION (0x51) into a 42-byte array; di_data needs 42 elements and is
        /// written only when status is 0.
        /// </summary>
        public static unsafe void Read_Disc_Information(this DriveInfo drive, ref byte status, ref byte[] sensekey, ref byte[] di_data)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                byte[] data = new byte[42];
                fixed (byte* data_results = data)
                {
                    SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                    sptd.Cdb = new byte[16];

                    int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                    int inputSize = size + IOControl.SenseInfoLength;

                    sptd.Length = (short)size;
                    sptd.PathId = 0;
                    sptd.TargetId = 0;
                    sptd.Lun = 0;
                    sptd.CdbLength = 10;
                    sptd.DataIn = IOControl.SCSI_IOCTL_DATA_IN;
                    sptd.DataTransferLength = 42;
                    sptd.SenseInfoOffset = (uint)size;
                    sptd.SenseInfoLength = IOControl.SenseInfoLength;
                    sptd.TimeOutValue = 30;
                    sptd.DataBuffer = (IntPtr)data_results;

                    sptd.Cdb[0] = 0x51;
                    // The allocation length is 0x21 = 33, while DataTransferLength and the copy
                    // loop use 42, so bytes the drive doesn't send stay 0 from the fresh array.
                    sptd.Cdb[8] = 0x21;

                    IntPtr buffer = Marshal.AllocHGlobal(inputSize);
                    Marshal.StructureToPtr(sptd, buffer, false);
                    uint length;
                    bool succeeded;
                    succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                        IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, buffer, (uint)inputSize,
                        buffer, (uint)inputSize, out length, IntPtr.Zero);

                    Byte* pSPTDStruct = (Byte*)buffer;
                    status = 0xFF;
                    if (!succeeded)
                    {
                        int error = Marshal.GetLastWin32Error();
                        Console.Write("{0} ", error);
                    }
                    else
                    {
                        status = pSPTDStruct[2];
                        if (status > 0)
                        {
                            sensekey[0] = pSPTDStruct[size + 2];
                            sensekey[1] = pSPTDStruct[size + 12];
                            sensekey[2] = pSPTDStruct[size + 13];
                        }
                        else
                        {
                            for (int i = 0; i < 42; i++)
                            {
                                di_data[i] = data[i];
                            }
                        }
                    }
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
        /// <summary>
        /// Overload of the vendor 0xDF read that puts bufferOffset1 and bufferOffset2 into bytes 3
        /// and 4 instead of one additional3 byte; pinning, timeout and return codes match the other
        /// overload.
        /// </summary>
        public static unsafe int PLDS_Vendor_Command_df(this DriveInfo drive, int mode, int bufferId, int bufSize, ref byte[] buffer, ref byte[] sensekey, byte bufferOffset1, byte bufferOffset2)
        {
            using (SafeFileHandle volumeHandle = Open(drive, true))
            {
                SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();

                GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                sptd.Cdb = new byte[16];

                int size = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH_DIRECT));
                int totalInput = size + IOControl.SenseInfoLength;

                sptd.Length = (short)size;
                sptd.PathId = 0;
                sptd.TargetId = 0;
                sptd.Lun = 0;
                sptd.CdbLength = 12;
                sptd.DataIn = IOControl.SCSI_IOCTL_DATA_IN;
                sptd.DataTransferLength = bufSize; // the length of DataBuffer @see PrintDataBuffer
                sptd.SenseInfoOffset = (uint)size;
                sptd.SenseInfoLength = IOControl.SenseInfoLength;
                sptd.TimeOutValue = 10;
                sptd.DataBuffer = handle.AddrOfPinnedObject();

                sptd.Cdb[0] = 0xdf;
                sptd.Cdb[1] = (byte)mode;
                sptd.Cdb[2] = (byte)bufferId;
                sptd.Cdb[3] = bufferOffset1; //buffer offset
                sptd.Cdb[4] = bufferOffset2; //page size
                sptd.Cdb[5] = 0x00;
                sptd.Cdb[6] = 0x00;
                sptd.Cdb[7] = 0x00;
                sptd.Cdb[8] = 0x00; // transfer length
                sptd.Cdb[9] = 0x00;
                sptd.Cdb[10] = 0x00;
                sptd.Cdb[11] = 0x00;

                IntPtr bufferPTR = Marshal.AllocHGlobal(totalInput);
                Marshal.StructureToPtr(sptd, bufferPTR, false);
                uint length;
                bool succeeded;

                succeeded = IOControl.DeviceIoControl(volumeHandle.DangerousGetHandle(),
                    IOControl.IOCTL_SCSI_PASS_THROUGH_DIRECT, bufferPTR, (uint)totalInput,
                    bufferPTR, (uint)totalInput, out length, IntPtr.Zero);
                handle.Free();


                Byte* pSPTDStruct = (Byte*)bufferPTR;
                if (!succeeded)
                {
                    int error = Marshal.GetLastWin32Error();
                    Console.Write("{0} ", error);
                }

                if (succeeded)
                {
                    int status = pSPTDStruct[2];
                    if (status > 0)
                    {
                        sensekey[0] = pSPTDStruct[size + 2];
                        sensekey[1] = pSPTDStruct[size + 12];
                        sensekey[2] = pSPTDStruct[size + 13];
                        Marshal.FreeHGlobal(bufferPTR);
                    }
                    else
                    {
                        if (sptd.ScsiStatus == 0x00)
                        {
                            Marshal.FreeHGlobal(bufferPTR);
                            return 0;
                        }
                        else
                        {
                            Marshal.FreeHGlobal(bufferPTR);
                            return -2;
                        }
                    }
                }
                else
                {
                    //bad result like command not supported
                    Marshal.FreeHGlobal(bufferPTR);
                    return -1;
                }
            }
            // Same fall-through as the other overload: a nonzero drive status copies sense and
            // ends here with 0.
            return 0;
        }
    }
}
