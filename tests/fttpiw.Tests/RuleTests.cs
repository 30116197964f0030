/*
 * Unit tests that call the Intel HEX reader and writer and the AVR device table directly, without
 * starting the program. Errors from WriteToBuffer are read from the static HFErrorReport, which
 * the constructor clears before each test because xUnit makes a new instance per test.
 * WriteToBuffer returns the count of data bytes placed, and ByteArrayToHexFormat turns a buffer
 * into records that skip blank words.
 */
using IntelHexFormat;
using TPIWriterLib;
using Xunit;

namespace fttpiw.Tests
{
    /// <summary>
    /// The Intel HEX rules and the device table that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        private const string END = ":00000001FF";

        public RuleTests()
        {
            // HFErrorReport is static, so an error left by an earlier test would otherwise still
            // show.
            HFErrorReport.Reset();
        }

        [Fact]
        public void HexRecordsFillTheBufferAtTheirAddresses()
        {
            var buf = new byte[0x18002];
            // The segment record moves the next data records to 0x10000, those from 0x8000 up too;
            // nothing after the end record is read.
            int count = HexFormat.WriteToBuffer(new[] { ":020000000AC034", ":020000021000EC", ":02001000AABB89", ":02800000CCDDD5", END, "not a record" }, buf);

            Assert.False(HFErrorReport.IsError);
            Assert.Equal(6, count);
            Assert.Equal(new byte[] { 0x0A, 0xC0 }, buf[0..2]);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, buf[0x10010..0x10012]);
            Assert.Equal(new byte[] { 0xCC, 0xDD }, buf[0x18000..0x18002]);
        }

        [Theory]
        [InlineData(":020000000AC035", "HexFormat / Checksum error.")]
        [InlineData("020000000AC034", "HexFormat / Checksum error.")]
        [InlineData(":040000000AC034", "HexFormat / Checksum error.")]
        [InlineData(":020400000102F7", "Address error.")]
        public void HexRecordErrors(string line, string mes)
        {
            // A rejected line places no bytes, so 0 is returned; the cases are a wrong checksum, a
            // missing colon, a length larger than the data, and a 2-byte record at 0x0400 that
            // lies past the end of the 1024-byte buffer.
            Assert.Equal(0, HexFormat.WriteToBuffer(new[] { line, END }, new byte[1024]));
            Assert.True(HFErrorReport.IsError);
            Assert.Equal(mes, HFErrorReport.Mes);
            Assert.Equal(line, HFErrorReport.Line);
        }

        [Fact]
        public void HexRecordsSkipBlankWords()
        {
            var flash = new byte[1024];
            System.Array.Fill(flash, (byte)0xFF);
            flash[0] = 0x0A;
            flash[1] = 0xC0;
            flash[0x10] = 0x5A;
            new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 }.CopyTo(flash, 0x20);

            // The word at 0x0010 holds one non-blank byte, so it is written whole as 5A FF, while
            // the blank words between records are skipped.
            Assert.Equal(new[] { ":020000000AC034", ":020010005AFF95", ":0600200011223344556675", END },
                         HexFormat.ByteArrayToHexFormat(flash));
        }

        [Fact]
        public void HexRecordsPastSegmentStartWithSegmentRecord()
        {
            var datas = new byte[0x10002];
            System.Array.Fill(datas, (byte)0xFF);
            datas[0x10000] = 0x0A;
            datas[0x10001] = 0xC0;

            // Data at 0x10000 needs the segment record ahead of it, and the record that follows
            // starts again at offset 0.
            Assert.Equal(new[] { ":020000021000EC", ":020000000AC034", END }, HexFormat.ByteArrayToHexFormat(datas));
        }

        [Fact]
        public void HexRecordsOfAnySizeReadBackPastSegmentStart()
        {
            // 255-byte records never start at 0x10000, yet the data past it keeps its address.
            var datas = new byte[0x10200];
            // Values run from 0 to 250, so no byte is FF and no word is skipped, which is why the
            // count must equal the whole length.
            for (int i = 0; i < datas.Length; i++)
                datas[i] = (byte)(i % 251);
            var buf = new byte[datas.Length];

            Assert.Equal(datas.Length, HexFormat.WriteToBuffer(HexFormat.ByteArrayToHexFormat(datas, 255), buf));
            Assert.Equal(datas, buf);
        }

        [Fact]
        public void DeviceTableMatchesAllThreeSignatureBytes()
        {
            // A match needs all three signature bytes and the full name, so a third byte that
            // differs, a two-byte array or "Tiny10" each give null.
            Assert.Equal("ATtiny4", AvrInfoMgr.GetDeviceInfo(new byte[] { 0x1E, 0x8F, 0x0A }).Name);
            Assert.Equal(512, AvrInfoMgr.GetDeviceInfo(new byte[] { 0x1E, 0x8F, 0x0A }).FlashSizeByte);
            Assert.Null(AvrInfoMgr.GetDeviceInfo(new byte[] { 0x1E, 0x90, 0x0A }));
            Assert.Null(AvrInfoMgr.GetDeviceInfo(new byte[] { 0x1E, 0x90 }));
            Assert.Null(AvrInfoMgr.GetDeviceInfo("Tiny10"));
        }
    }
}
