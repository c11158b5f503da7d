/*
 * Checks HexHelper against Intel HEX files written by Helpers.WriteHex or by hand. It covers how
 * GetAddress packs data into 65-byte program packets, how ReadHexFile applies type 04 records and
 * reads a file open elsewhere, and that empty or missing names are refused.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace FirmwareUpdate.Tests
{
    public class HexHelperTests
    {
        [Fact]
        public void GetAddressPairsChunksWithBigEndianAddressAndXoredData()
        {
            // 40 bytes are three 16-byte chunks: 16 and 16 in one packet, 8 alone in the last.
            byte[] data = Helpers.WriteHex("hex", "odd.hex", 0x00021000, 40);
            HexHelper hexHelper = new HexHelper();

            Assert.True(hexHelper.ReadHexFile(Helpers.BaseDir + "hex/odd.hex"));
            Assert.True(hexHelper.GetAddress());

            // Forty bytes give two packets: 32 bytes, then the remaining 8.
            Assert.Equal(2, hexHelper.listProgramData.Count);
            AssertPacket(hexHelper.listProgramData[0], 0x00021000, data, 0, 32);
            AssertPacket(hexHelper.listProgramData[1], 0x00021020, data, 32, 8);
        }

        private static void AssertPacket(byte[] packet, int address, byte[] data, int offset, int length)
        {
            byte[] expected = new byte[65];
            // Byte 4 is the data length plus 5, so 32 gives 37. Unused data bytes are zero before
            // the XOR, so they appear as 0x55.
            expected[4] = (byte)(length + 5);
            expected[5] = 0xB0;
            expected[6] = 0x02;
            expected[7] = (byte)length;
            expected[8] = (byte)(address >> 24);
            expected[9] = (byte)(address >> 16);
            expected[10] = (byte)(address >> 8);
            expected[11] = (byte)address;
            for (int i = 12; i < expected.Length; i++)
            {
                expected[i] = (byte)((i - 12 < length ? data[offset + i - 12] : 0) ^ 0x55);
            }
            Assert.Equal(expected, packet);
        }

        [Fact]
        public void ReadHexFileTakesElevenUpperAddressRecordsFromAFileOpenForReadingElsewhere()
        {
            string path = Helpers.BaseDir + "hex/many04.hex";
            Directory.CreateDirectory(Helpers.BaseDir + "hex");
            // Eleven identical type 04 records set the upper bits to 0x0002, and the data record
            // at 0x1000 then lies at 0x00021000. szAdd keeps that address once.
            File.WriteAllLines(path, Enumerable.Repeat(":020000040002F8", 11).Concat(new[] { ":0110000001EE", ":00000001FF" }));
            HexHelper hexHelper = new HexHelper();

            // This stream stays open with FileShare.Read while ReadHexFile reads the same file.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.True(hexHelper.ReadHexFile(path));
            }
            Assert.Equal(new[] { 0x00021000 }, hexHelper.szAdd);
        }

        [Theory]
        [InlineData("")]
        [InlineData("no such file.hex")]
        public void ReadHexFileRefusesAnEmptyOrMissingName(string fileName)
        {
            Assert.False(new HexHelper().ReadHexFile(fileName));
        }
    }
}
