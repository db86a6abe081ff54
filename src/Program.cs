/*
 * The program's start: PCDriveUpdater <drive> <command> [args] opens the drive, runs the one
 * command of DriveInfoEjectLoadExtensions that bears the name given, and closes the drive. Numbers
 * are hex and booleans true or false; status and sense are printed in hex, and returned bytes are
 * dumped through PrintDataBuffer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;

namespace PCDriveUpdater
{
    /// <summary>
    /// Checks the command line against Commands, opens the drive, runs the one matching case of the
    /// switch and closes the drive after it. Exit code 1 means a usage error or one of the four
    /// caught exception types, and 0 means the command ran.
    /// </summary>
    internal static class Program
    {
        // Each command and the number of arguments it needs after its name.
        private static readonly Dictionary<string, int> Commands = new Dictionary<string, int>
        {
            { "START_STOP_UNIT", 2 }, { "TEST_UNIT_READY", 0 }, { "MediaRemoval", 1 },
            { "Prevent_Allow_Medium_Removal", 1 }, { "Inquiry", 0 }, { "Mode_Sense_10", 1 },
            { "Get_Configuration_Type", 0 }, { "Read_Format_Capacity", 0 }, { "Read_Disc_Information", 0 },
            { "Get_DVDLimit16x_Setting", 0 }, { "Write_Buffer", 3 }, { "Read_Buffer", 3 },
            { "PLDS_Vendor_Command_df", 3 }, { "kPower", 0 }, { "check_disc_profile", 0 }, { "getBDFreeSize", 0 },
        };

        /// <summary>
        /// Takes hex digits with no 0x prefix, so "1f" gives 31 and "0x1f" throws FormatException.
        /// Up to eight digits fit, and "ffffffff" gives -1. Longer input throws OverflowException,
        /// and Main catches both.
        /// </summary>
        private static int Hex(string s)
        {
            return int.Parse(s, NumberStyles.HexNumber);
        }

        private static void PrintSense(byte[] sensekey)
        {
            // Needs at least three bytes and prints each as two lowercase hex digits, so { 2,
            // 0x3a, 1 } prints "sense 02 3a 01".
            Console.WriteLine("sense {0:x2} {1:x2} {2:x2}", sensekey[0], sensekey[1], sensekey[2]);
        }

        private static void PrintStatus(byte status, byte[] sensekey)
        {
            // Write, not WriteLine, so the sense from the next call ends the same line, as in
            // "status 02 sense 02 3a 01".
            Console.Write("status {0:x2} ", status);
            PrintSense(sensekey);
        }

        private static unsafe void Dump(byte[] data)
        {
            // The array is pinned because the struct keeps a raw pointer into it, so the print has
            // to happen inside this block.
            fixed (byte* pData = data)
            {
                // Only DataBuffer and DataTransferLength are set, which is enough to let
                // PrintDataBuffer show a managed array that no drive call filled.
                DriveInfoEjectLoadExtensions.SCSI_PASS_THROUGH_DIRECT sptd = new DriveInfoEjectLoadExtensions.SCSI_PASS_THROUGH_DIRECT();
                sptd.DataBuffer = (IntPtr)pData;
                sptd.DataTransferLength = data.Length;
                DriveInfoEjectLoadExtensions.PrintDataBuffer(sptd);
            }
            Console.WriteLine();
        }

        // Reads the configuration and classifies its current profile, whose low byte is byte 7.
        private static int Classify(DriveInfo drive)
        {
            // Starts at 0xff so a call that leaves the status untouched does not print as a false
            // 00.
            byte status = 0xff;
            byte[] sensekey = new byte[3];
            byte[] config_data = new byte[256];
            int isBD = 0, isDVD = 0, isRW = 0, isPLUS = 0, isDL = 0;
            // The status is printed but not checked, so a failed read still goes on to classify
            // whatever byte 7 then holds.
            drive.Get_Configuration_Type(ref status, ref sensekey, ref config_data);
            PrintStatus(status, sensekey);
            bool known = drive.check_disc_profile(config_data[7], ref isBD, ref isDVD, ref isRW, ref isPLUS, ref isDL);
            Console.WriteLine("profile {0:x2} isBD {1} isDVD {2} isRW {3} isPLUS {4} isDL {5} returned {6}",
                config_data[7], isBD, isDVD, isRW, isPLUS, isDL, known);
            // Only isRW goes back, because getBDFreeSize needs it. Profile 0x43, for example,
            // gives isRW 1.
            return isRW;
        }

        private static int Main(string[] args)
        {
            int needed;
            // The count test comes first so args[1] exists, and lookup is by exact, case-sensitive
            // name. Extra arguments are allowed: Write_Buffer needs 3 after its name, so five or
            // more items pass.
            if (args.Length < 2 || !Commands.TryGetValue(args[1], out needed) || args.Length < 2 + needed)
            {
                Console.WriteLine("usage: PCDriveUpdater <drive> <command> [args], command one of: " + string.Join(", ", Commands.Keys));
                return 1;
            }
            byte status = 0xff;
            byte[] sensekey = new byte[3];
            byte[] data;
            try
            {
                DriveInfo drive = new DriveInfo(args[0]);
                // open_drive has to run before any command. Here its failure surfaces as the
                // Win32Exception or NotSupportedException caught below.
                drive.open_drive();
                switch (args[1])
                {
                    case "START_STOP_UNIT":
                        // bool.Parse takes "true" or "false" in any case; anything else throws
                        // FormatException. In the job tests, false false opens the tray and true
                        // true closes it.
                        drive.START_STOP_UNIT(bool.Parse(args[2]), bool.Parse(args[3]));
                        break;
                    case "TEST_UNIT_READY":
                        drive.TEST_UNIT_READY(ref status, ref sensekey);
                        PrintStatus(status, sensekey);
                        break;
                    case "MediaRemoval":
                        drive.MediaRemoval(ref status, ref sensekey, bool.Parse(args[2]));
                        PrintStatus(status, sensekey);
                        break;
                    case "Prevent_Allow_Medium_Removal":
                        drive.Prevent_Allow_Medium_Removal(bool.Parse(args[2]));
                        break;
                    case "Inquiry":
                        // Each command gets a fixed-size buffer, and Dump prints all of it,
                        // including any bytes the drive left zero.
                        data = new byte[36];
                        drive.Inquiry(ref status, ref data, ref sensekey);
                        PrintStatus(status, sensekey);
                        Dump(data);
                        break;
                    case "Mode_Sense_10":
                        data = new byte[96];
                        // The page code goes over as the raw string, not through Hex, so "2A" and
                        // "1d" are passed as typed.
                        drive.Mode_Sense_10(args[2], ref status, ref data, ref sensekey);
                        PrintStatus(status, sensekey);
                        Dump(data);
                        break;
                    case "Get_Configuration_Type":
                        data = new byte[256];
                        drive.Get_Configuration_Type(ref status, ref sensekey, ref data);
                        PrintStatus(status, sensekey);
                        Dump(data);
                        break;
                    case "Read_Format_Capacity":
                        data = new byte[128];
                        drive.Read_Format_Capacity(ref status, ref sensekey, ref data);
                        PrintStatus(status, sensekey);
                        Dump(data);
                        break;
                    case "Read_Disc_Information":
                        data = new byte[42];
                        drive.Read_Disc_Information(ref status, ref sensekey, ref data);
                        PrintStatus(status, sensekey);
                        Dump(data);
                        break;
                    case "Get_DVDLimit16x_Setting":
                        data = new byte[4];
                        drive.Get_DVDLimit16x_Setting(ref status, ref sensekey, ref data);
                        PrintStatus(status, sensekey);
                        Dump(data);
                        break;
                    case "Write_Buffer":
                        // This call takes no status argument, so only the sense is printed.
                        drive.Write_Buffer(Hex(args[2]), Hex(args[3]), Hex(args[4]), ref sensekey);
                        PrintSense(sensekey);
                        break;
                    case "Read_Buffer":
                        // The length comes from args[4] in hex, so "10" gives 16 bytes, and
                        // data.Length is what gets passed, so buffer and request always agree.
                        // "ffffffff" gives -1, and new byte[-1] throws OverflowException.
                        data = new byte[Hex(args[4])];
                        Console.WriteLine("returned {0}", drive.Read_Buffer(Hex(args[2]), Hex(args[3]), data.Length, ref data, ref sensekey));
                        PrintSense(sensekey);
                        Dump(data);
                        break;
                    case "PLDS_Vendor_Command_df":
                        data = new byte[Hex(args[4])];
                        // Seven or more items pick the overload with two bytes, where each cast
                        // keeps only the low byte, so "1ff" becomes ff. Six items pass args[5] as
                        // an int, and five pass 0. For example, "0 1 4 3 10" sends bytes 3 and
                        // 0x10.
                        int result = args.Length > 6
                            ? drive.PLDS_Vendor_Command_df(Hex(args[2]), Hex(args[3]), data.Length, ref data, ref sensekey, (byte)Hex(args[5]), (byte)Hex(args[6]))
                            : drive.PLDS_Vendor_Command_df(Hex(args[2]), Hex(args[3]), data.Length, ref data, ref sensekey, args.Length > 5 ? Hex(args[5]) : 0);
                        Console.WriteLine("returned {0}", result);
                        PrintSense(sensekey);
                        Dump(data);
                        break;
                    case "kPower":
                        drive.kPower(ref status, ref sensekey);
                        PrintStatus(status, sensekey);
                        break;
                    case "check_disc_profile":
                        Classify(drive);
                        break;
                    case "getBDFreeSize":
                        // Classify runs first so its isRW can steer getBDFreeSize. With profile 43
                        // and value 11826176 the printed free size is 23866.
                        int isRW = Classify(drive);
                        data = new byte[128];
                        drive.Read_Format_Capacity(ref status, ref sensekey, ref data);
                        PrintStatus(status, sensekey);
                        Console.WriteLine("free size {0}", drive.getBDFreeSize(data, isRW));
                        break;
                }
                // Reached only when no exception was thrown, so on the error path the drive is not
                // closed here.
                drive.close_drive();
            }
            catch (Exception e) when (e is NotSupportedException || e is Win32Exception || e is FormatException || e is OverflowException)
            {
                // Only the message is printed, giving output such as "Not a directory" and exit
                // code 1. Exceptions of any other type leave Main.
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
