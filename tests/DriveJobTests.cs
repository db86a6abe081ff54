/*
 * Job tests: each starts the built program, through stubs/windows-drive, in its own temp folder
 * that holds a drive folder E: of its making, and checks the output or the drive's files.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PCDriveUpdater.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test gets a
    /// fresh temp folder and an empty E: folder.
    /// </summary>
    public class DriveJobTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so the folder already exists when Drive
        /// is created inside it.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("drive").FullName;
        private string Drive => Path.Combine(folder, "E:");

        public DriveJobTests()
        {
            Directory.CreateDirectory(Drive);
        }

        public void Dispose()
        {
            // Recursive, so it also removes whatever files the program wrote into E:.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// With the flag set, stubs/windows-drive is started with dotnet and the program's assembly
        /// as its first arguments. Without it, dotnet runs the assembly directly. Either way the
        /// working folder is the test's temp folder.
        /// </summary>
        private (int, string) Start(bool standIn, params string[] args)
        {
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            ProcessStartInfo start = new ProcessStartInfo(standIn ? Path.Combine(root, "stubs", "windows-drive") : "dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (standIn) start.ArgumentList.Add("dotnet");
            start.ArgumentList.Add(typeof(DriveInfoEjectLoadExtensions).Assembly.Location);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using (Process program = Process.Start(start))
            {
                // Both streams are read to their end before waiting, and stdout goes first in the
                // joined output.
                string output = program.StandardOutput.ReadToEnd() + program.StandardError.ReadToEnd();
                program.WaitForExit();
                return (program.ExitCode, output);
            }
        }

        private string Run(params string[] args)
        {
            (int exit, string output) = Start(true, args);
            // The output is the failure message, so a non-zero exit shows what the program
            // printed.
            Assert.True(exit == 0, output);
            return output;
        }

        private void Disc(string line)
        {
            // Lines such as "43 11826176 complete" start with the profile hex that
            // check_disc_profile classifies in the decoder tests.
            File.WriteAllText(Path.Combine(Drive, "disc"), line);
        }

        [Fact]
        public void StartStopUnitEjectsThenLoads()
        {
            Run("E:", "START_STOP_UNIT", "false", "false");
            Assert.True(File.Exists(Path.Combine(Drive, "tray-open")));
            Run("E:", "START_STOP_UNIT", "true", "true");
            Assert.False(File.Exists(Path.Combine(Drive, "tray-open")));
        }

        [Fact]
        public void TestUnitReadyReportsNoDiscThenReady()
        {
            // Before the disc file exists the reply is status 02 with sense 02 3a 01. After it is
            // written, all are zero.
            Assert.Contains("status 02 sense 02 3a 01", Run("E:", "TEST_UNIT_READY"));
            Disc("10 2295104 complete");
            Assert.Contains("status 00 sense 00 00 00", Run("E:", "TEST_UNIT_READY"));
        }

        [Fact]
        public void LockedTrayRefusesEjectUntilAllowed()
        {
            // While MediaRemoval true is in force, an eject leaves no tray-open file. The locked
            // file then follows Prevent_Allow_Medium_Removal: false removes it and true creates
            // it.
            Assert.Contains("status 00", Run("E:", "MediaRemoval", "true"));
            Run("E:", "START_STOP_UNIT", "false", "false");
            Assert.False(File.Exists(Path.Combine(Drive, "tray-open")));
            Run("E:", "Prevent_Allow_Medium_Removal", "false");
            Assert.False(File.Exists(Path.Combine(Drive, "locked")));
            Run("E:", "Prevent_Allow_Medium_Removal", "true");
            Assert.True(File.Exists(Path.Combine(Drive, "locked")));
        }

        [Fact]
        public void InquiryShowsTheDriveText()
        {
            File.WriteAllText(Path.Combine(Drive, "inquiry"), "ACME");
            // The inquiry text appears from byte 8 on, after the dump's dash, as 41 43 4d 45.
            Assert.Contains(" 5 80  0  0 1f  0  0  0 - 41 43 4d 45", Run("E:", "Inquiry"));
        }

        [Fact]
        public void ModeSenseReturnsThePageOrReportsItMissing()
        {
            File.WriteAllBytes(Path.Combine(Drive, "page-2a"), new byte[] { 0x2a, 0x02, 0x01, 0x02 });
            // The page file's bytes come after an eight-byte header. Page 1d has no file, so the
            // reply is status 02 with sense 05 24 00.
            Assert.Contains(" 0  a  0  0  0  0  0  0 - 2a  2  1  2", Run("E:", "Mode_Sense_10", "2A"));
            Assert.Contains("status 02 sense 05 24 00", Run("E:", "Mode_Sense_10", "1d"));
        }

        [Fact]
        public void BDREDiscIsClassifiedAndSized()
        {
            Disc("43 11826176 complete");
            Assert.Contains("isBD 1 isDVD 0 isRW 1 isPLUS 0 isDL 0 returned True", Run("E:", "check_disc_profile"));
            // This uses the same value as the decoder test, 11826176, which gives 23866.
            Assert.Contains("free size 23866", Run("E:", "getBDFreeSize"));
        }

        [Fact]
        public void ReadFormatCapacityListsTheBlocks()
        {
            Disc("43 12219392 blank");
            // 12219392 shows up in bytes 4 to 7 as 00 ba 74 00, followed by type 1.
            Assert.Contains(" 0  0  0  8  0 ba 74  0 -  1  0  8  0", Run("E:", "Read_Format_Capacity"));
        }

        [Fact]
        public void ReadDiscInformationGivesTheDiscStatus()
        {
            Disc("41 100 appendable");
            Assert.Contains(" 0 20  1  0", Run("E:", "Read_Disc_Information"));
        }

        [Fact]
        public void WriteBufferSettingIsReadBack()
        {
            Run("E:", "Write_Buffer", "8", "20", "5");
            // The value written in one run is read back at byte 0 in a separate run, so it has to
            // persist in the drive folder.
            Assert.Contains("DataBuffer\n 5  0  0  0", Run("E:", "Get_DVDLimit16x_Setting"));
        }

        [Fact]
        public void ReadBufferAndVendorCommandReadTheBuffer()
        {
            File.WriteAllText(Path.Combine(Drive, "buffer-01"), "abcdefgh");
            // Read_Buffer 2 1 8 returns all of "abcdefgh". For the vendor command, a fourth
            // argument of 2 starts the data at c and 3 starts it at d.
            Assert.Contains("returned 0\nsense 00 00 00\n\nDataBuffer\n61 62 63 64 65 66 67 68", Run("E:", "Read_Buffer", "2", "1", "8"));
            Assert.Contains("63 64 65 66", Run("E:", "PLDS_Vendor_Command_df", "0", "1", "4", "2"));
            Assert.Contains("64 65 66 67", Run("E:", "PLDS_Vendor_Command_df", "0", "1", "4", "3", "10"));
        }

        [Fact]
        public void KPowerIsAccepted()
        {
            Assert.Contains("status 00 sense 00 00 00", Run("E:", "kPower"));
        }

        [Fact]
        public void UnopenableOrOrdinaryDriveFails()
        {
            // Run without stubs/windows-drive, the open fails with "Invalid Device Type". After E:
            // is made a plain file, the reply is "Not a directory". Both exit with 1.
            Assert.Equal((1, "Invalid Device Type\n"), Start(false, "E:", "Inquiry"));
            Directory.Delete(Drive);
            File.WriteAllText(Drive, "");
            Assert.Equal((1, "Not a directory\n"), Start(true, "E:", "Inquiry"));
        }
    }
}
