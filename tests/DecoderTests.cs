/*
 * In-process tests of the file's own decoders and dump: getBDFreeSize, check_disc_profile and
 * PrintSPTDStruct.
 */
using System;
using System.IO;
using PCDriveUpdater;
using Xunit;

namespace PCDriveUpdater.Tests
{
    /// <summary>
    /// Calls the decoders directly inside the test process, so no drive is opened and no command is
    /// sent.
    /// </summary>
    public class DecoderTests
    {
        /// <summary>
        /// Built but never opened, and shared by every test in the class.
        /// </summary>
        private static readonly DriveInfo drive = new DriveInfo("/");

        /// <summary>
        /// Writes the value big-endian into bytes 4 to 7 and the type into byte 8. For example,
        /// 12219392 = 0xBA7400 fills bytes 4 to 7 as 00 ba 74 00.
        /// </summary>
        private static byte[] Capacity(long blocks, byte type)
        {
            byte[] rfc_data = new byte[12];
            rfc_data[4] = (byte)(blocks >> 24);
            rfc_data[5] = (byte)(blocks >> 16);
            rfc_data[6] = (byte)(blocks >> 8);
            rfc_data[7] = (byte)blocks;
            rfc_data[8] = type;
            return rfc_data;
        }

        [Fact]
        public void GetBDFreeSizeDividesSnapsOrRefuses()
        {
            // Type 1 with isRW 0 gives the value divided by 512. Type 2 with isRW 1 maps three
            // listed values to fixed results, and -1 comes back for a value one 512 step past the
            // largest, or for type 2 with isRW 0.
            Assert.Equal(12345, drive.getBDFreeSize(Capacity(12345L * 512, 1), 0));
            Assert.Equal(23866, drive.getBDFreeSize(Capacity(11826176, 2), 1));
            Assert.Equal(47732, drive.getBDFreeSize(Capacity(23652352, 2), 1));
            Assert.Equal(190928, drive.getBDFreeSize(Capacity(97755136, 2), 1));
            Assert.Equal(-1, drive.getBDFreeSize(Capacity(97755136 + 512, 2), 1));
            Assert.Equal(-1, drive.getBDFreeSize(Capacity(12219392, 2), 0));
        }

        [Theory]
        [InlineData(0x10, true, 0, 1, 0, 0, 0)]
        [InlineData(0x2B, true, 0, 1, 0, 1, 1)]
        [InlineData(0x43, true, 1, 0, 1, 0, 0)]
        [InlineData(0x12, false, 0, 0, 0, 0, 0)]
        [InlineData(0x0A, false, 0, 0, 0, 0, 0)]
        public void CheckDiscProfileClassifies(byte profile, bool known, int bd, int dvd, int rw, int plus, int dl)
        {
            // Every flag starts at 9, so the assertion proves each one is written, even to 0 for
            // the unknown profiles 0x12 and 0x0A.
            int isBD = 9, isDVD = 9, isRW = 9, isPLUS = 9, isDL = 9;
            Assert.Equal(known, drive.check_disc_profile(profile, ref isBD, ref isDVD, ref isRW, ref isPLUS, ref isDL));
            Assert.Equal(new[] { bd, dvd, rw, plus, dl }, new[] { isBD, isDVD, isRW, isPLUS, isDL });
        }

        [Fact]
        public unsafe void PrintSPTDStructPrintsTheBytes()
        {
            // Seventeen bytes make the dump wrap, so 0x10 must open a second line after the
            // dash-split row of sixteen.
            byte[] bytes = new byte[17];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)i;
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            fixed (byte* pBytes = bytes)
                DriveInfoEjectLoadExtensions.PrintSPTDStruct(pBytes, bytes.Length);
            // Put back before the assertion so later output reaches the real console.
            Console.SetOut(console);
            Assert.EndsWith(" 0  1  2  3  4  5  6  7 -  8  9  a  b  c  d  e  f \n10 ", output.ToString());
        }
    }
}
