/*
 * Each test drives the built program through its own Fttpiw object, and xUnit makes a new instance
 * for each test, so chip contents written by one Run are seen by later Run calls in the same test
 * but never by another test. The private Run appends -w2 -ftl0 -ftw0 to every call, while some
 * tests call the Fttpiw object directly to leave these out. Assertions check the exit code and the
 * text the program prints: 0 on success, 11 for help or an invalid option with -gui, 12 for a
 * missing file, 13 for a bad hex record, 14 for an open error, 16 for an unsupported device and 99
 * when the chip does not answer.
 */
using System.Linq;
using Xunit;

namespace fttpiw.Tests
{
    /// <summary>
    /// One run of the built program a job, against the FT232R + ATtiny10 stand-in.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// A_HEX holds 16 bytes at 0x0000 and B_HEX 6 bytes at 0x0020, so together they reach
        /// 0x0025 and leave 0x0010 to 0x001F blank.
        /// </summary>
        private const string A_HEX = ":100000000AC00FC00EC00DC00CC00BC00AC009C092";
        private const string B_HEX = ":0600200011223344556675";
        private const string END = ":00000001FF";

        private readonly Fttpiw fttpiw = new Fttpiw();

        /// <summary>
        /// The fixed options come after the test's own arguments.
        /// </summary>
        private int Run(params string[] args) => this.fttpiw.Run(args.Concat(new[] { "-w2", "-ftl0", "-ftw0" }).ToArray());

        private string Output => this.fttpiw.Output;

        private void WriteAB()
        {
            // Both files go in one run, which writes and then verifies the flash.
            Assert.Equal(0, this.Run(this.fttpiw.WriteFile("a.hex", A_HEX, END), this.fttpiw.WriteFile("b.hex", B_HEX, END)));
        }

        [Fact]
        public void Help()
        {
            // With no arguments the program prints help and waits at "Press any key.", which
            // RunInTerminal answers; with -gui it returns 11 and does not wait.
            Assert.Equal(0, this.fttpiw.RunInTerminal());
            Assert.Contains("[Support AVR]", this.Output);
            Assert.Contains("ATtiny10 ATtiny9 ATtiny5 ATtiny4", this.Output);
            Assert.Contains("Press any key.", this.Output);

            Assert.Equal(11, this.fttpiw.Run("-gui"));
            Assert.Contains("[Options]", this.Output);
            Assert.DoesNotContain("Press any key.", this.Output);
        }

        [Fact]
        public void IniOptionsTakeEffectAndCommandLineWins()
        {
            // The comment line's -dev5 must not apply and leading spaces are allowed; the ini's
            // -dev1 alone would fail to open (exit 14), so success shows that -dev0 on the command
            // line overrides it.
            this.fttpiw.WriteFile("fttpiw.ini", "// a comment line -dev5", "-w2 -ftl0", "  -ftw0 -dev1");
            Assert.Equal(0, this.fttpiw.Run("-r", "-dev0"));
            Assert.Contains("Target device = ATtiny10", this.Output);
        }

        [Theory]
        [InlineData("-fl0011")]
        [InlineData("-pa12")]
        [InlineData("-devx")]
        public void InvalidOption(string option)
        {
            // Each value is rejected even when it comes before other valid options.
            Assert.Equal(11, this.fttpiw.Run(option, "-r", "-gui"));
            Assert.Contains($"Invalid Option. '{option}'", this.Output);
        }

        [Fact]
        public void HexFileErrors()
        {
            Assert.Equal(12, this.fttpiw.Run("missing.hex", "-gui"));
            Assert.Contains("File not found. missing.hex", this.Output);

            // This is A_HEX with its checksum byte changed from 92 to 93.
            string bad = ":100000000AC00FC00EC00DC00CC00BC00AC009C093";
            Assert.Equal(13, this.Run(this.fttpiw.WriteFile("bad.hex", bad, END)));
            Assert.Contains("HexFormat / Checksum error. bad.hex", this.Output);
            Assert.Contains(bad, this.Output);
        }

        [Fact]
        public void OpenErrorForAnotherIndex()
        {
            Assert.Equal(14, this.Run("-dev1", "-r"));
            Assert.Contains("FT232 ready...", this.Output);
            Assert.Contains("FT232 open error.", this.Output);
        }

        [Theory]
        [InlineData("go")]
        [InlineData("stop")]
        public void GoStopWithoutProgrammingMode(string command)
        {
            // go and stop open and close the FT232 without entering programming mode, so no device
            // line is printed.
            Assert.Equal(0, this.Run(command));
            Assert.Contains("FT232 open", this.Output);
            Assert.Contains("FT232 close", this.Output);
            Assert.DoesNotContain("Target device", this.Output);
        }

        [Fact]
        public void DeviceFromSignatureOrName()
        {
            // The chip still carries the ATtiny10 signature 1E 90 03, yet -ttiny4 makes the
            // program use the ATtiny4 size of 512 bytes.
            Assert.Equal(0, this.Run("-ttiny4", "-r"));
            Assert.Contains("Target device = ATtiny4", this.Output);
            Assert.Contains("Signature byte = 1E 90 03", this.Output);
            Assert.Contains("Flash memory size = 512byte (16byte x 32page)", this.Output);

            // Another chip: the signature of an ATtiny5 in the chip file.
            this.fttpiw.PatchChip(0xC1, 0x8F, 0x09);
            // The patch changes the second and third signature bytes at 0x3FC1, so the chip reads
            // 1E 8F 09.
            Assert.Equal(0, this.Run("-r"));
            Assert.Contains("Target device = ATtiny5", this.Output);
        }

        [Fact]
        public void UnsupportedDevice()
        {
            // An unknown name gives 16 and prints the signature that was read.
            Assert.Equal(16, this.Run("-txyz", "-r"));
            Assert.Contains("Unsupported AVR. Signature byte = 1E 90 03", this.Output);
        }

        [Fact]
        public void NoAnswerWhenWiringDiffers()
        {
            Assert.Equal(99, this.Run("-pa0123", "-r"));
            Assert.Contains("Communication error. Please retry.", this.Output);
        }

        [Fact]
        public void ChipEraseClearsFlashAndLockBits()
        {
            this.WriteAB();
            // Lock bits are set first, so the later erase must clear them as well as the flash.
            Assert.Equal(0, this.Run("-l11111100"));
            Assert.Equal(0, this.Run("-e", "-rp"));
            Assert.Contains("Chip erase.", this.Output);
            // After the erase the read flash is all blank, so only the end record is printed.
            Assert.Equal(new[] { END }, this.Records());
            Assert.Equal(0, this.Run("-r"));
            Assert.DoesNotContain("Locked device", this.Output);
        }

        [Fact]
        public void WriteFlashThenVerify()
        {
            this.WriteAB();
            // The write spans address 0 through 0x0025, 0x26 = 38 bytes, including the blank gap
            // between the two records.
            Assert.Contains("Flash memory write 38byte", this.Output);
            Assert.Contains("->Verify OK", this.Output);

        }

        [Fact]
        public void VerifyPastAddressZero()
        {
            Assert.Equal(0, this.Run(this.fttpiw.WriteFile("p.hex", ":08004000010203040506070894", END)));
            Assert.Contains("Flash memory write 8byte", this.Output);
            Assert.Contains("->Verify OK", this.Output);

            // With -v the file is only verified; 0x0040 reads 01 against the expected 11, while
            // 0x0041 matches at 02 and is not listed.
            Assert.Equal(0, this.Run(this.fttpiw.WriteFile("q.hex", ":020040001102AB", END), "-v"));
            Assert.DoesNotContain("Flash memory write", this.Output);
            Assert.Contains("Address WW-RR : 0040 11-01", this.Output);
            Assert.DoesNotContain("Address WW-RR : 0041", this.Output);
            Assert.Contains("->Verify NG", this.Output);
        }

        [Fact]
        public void VerifyOptionLastOneWins()
        {
            string a = this.fttpiw.WriteFile("a.hex", A_HEX, END);
            // -v- comes after -v and wins, so the 16 bytes are written with no verify.
            Assert.Equal(0, this.Run(a, "-v", "-v-"));
            Assert.Contains("Flash memory write 16byte", this.Output);
            Assert.DoesNotContain("Verify", this.Output);

            this.fttpiw.WriteFile("fttpiw.ini", "-v-");
            // The command line's -v overrides the ini's -v-, and -v alone verifies without
            // writing.
            Assert.Equal(0, this.Run(a, "-v"));
            Assert.DoesNotContain("Flash memory write", this.Output);
            Assert.Contains("->Verify OK", this.Output);
        }

        [Fact]
        public void WriteRangeTrimsBlankWords()
        {
            // The six bytes FFFF 0102 FFFF keep only the non-blank word, so 2 bytes are written.
            Assert.Equal(0, this.Run(this.fttpiw.WriteFile("t.hex", ":06000000FFFF0102FFFFFB", END), "-v-"));
            Assert.Contains("Flash memory write 2byte", this.Output);
        }

        [Fact]
        public void FuseByte()
        {
            Assert.Equal(0, this.Run("-fl00000110"));
            Assert.Contains("Write fuse byte : Bits = 11111110 (-FL00000110 0x06)", this.Output);
            Assert.DoesNotContain("->Verify NG", this.Output);

            // The program reports -flFE with the same bits, 11111110, as -fl00000110 from the run
            // before, so verifying against the written chip succeeds.
            Assert.Equal(0, this.Run("-flFE", "-v"));
            Assert.Contains("Verify fuse byte : Bits = 11111110 (-FL11111110 0xFE)", this.Output);
            Assert.Contains("->Verify OK", this.Output);

            // The read bits stand under the written ones.
            Assert.Equal(0, this.Run("-fl07", "-v"));
            Assert.Contains("Verify fuse byte : Bits = 11111111 (-FL00000111 0x07)" + System.Environment.NewLine
                            + "->Verify NG : Read =      -----110", this.Output);
        }

        [Fact]
        public void LockBits()
        {
            Assert.Equal(0, this.Run("-l11111100"));
            Assert.Contains("Write lock bits : Bits = 11111100 (-L11111100 0xFC)", this.Output);
            Assert.DoesNotContain("->Verify NG", this.Output);

            // The lock bits written by the previous run persist in the chip file and are reported
            // by -r.
            Assert.Equal(0, this.Run("-r"));
            Assert.Contains("Locked device : Lock bits = ------00", this.Output);
        }

        [Fact]
        public void DeviceInfo()
        {
            Assert.Equal(0, this.Run("-r"));
            Assert.Contains("Target device = ATtiny10", this.Output);
            Assert.Contains("Signature byte = 1E 90 03", this.Output);
            Assert.Contains("Flash memory size = 1024byte (16byte x 64page)", this.Output);
            Assert.Contains("EEPROM size = 0byte (0byte x 0page)", this.Output);
        }

        [Fact]
        public void FuseInfoAndCalibrationByte()
        {
            Assert.Equal(0, this.Run("-r"));
            // The first run creates the chip file; the patch then puts 42 at 0x3F80, the
            // calibration byte.
            this.fttpiw.PatchChip(0x80, 42);

            Assert.Equal(0, this.Run("-rf"));
            // The fuse was never written, so it reads erased.
            Assert.Contains("Low: -----111 (FF)", this.Output);
            Assert.Contains("OSC Calibration byte : 0x00 = 42 (decimal)", this.Output);
        }

        [Fact]
        public void FlashAsIntelHex()
        {
            this.WriteAB();
            Assert.Equal(0, this.Run("-rp"));
            // The read-back records equal the written ones, since the blank gap at 0x0010 to
            // 0x001F produces no record.
            Assert.Equal(new[] { A_HEX, B_HEX, END }, this.Records());
        }

        [Theory]
        [InlineData("-rp5", 5)]
        [InlineData("-rp0", 255)]
        public void FlashAsIntelHexRecordsOfAnySize(string option, int count)
        {
            this.WriteAB();
            Assert.Equal(0, this.Run(option));

            string[] records = this.Records();
            Assert.Equal(END, records[^1]);
            // Characters 1 and 2 of a record are its byte count in hex.
            Assert.All(records[..^1], r => Assert.InRange(System.Convert.ToInt32(r.Substring(1, 2), 16), 1, count));
            byte[] flash = new byte[1024], expected = new byte[1024];
            System.Array.Fill(flash, (byte)0xFF);
            System.Array.Fill(expected, (byte)0xFF);
            // How the data is split into records depends on the size, so content is compared by
            // loading both record sets into blank 1024-byte buffers.
            IntelHexFormat.HexFormat.WriteToBuffer(records, flash);
            IntelHexFormat.HexFormat.WriteToBuffer(new[] { A_HEX, B_HEX, END }, expected);
            Assert.Equal(expected, flash);
        }

        [Fact]
        public void PinsRemappedToMatchingWiring()
        {
            this.fttpiw.Pins = "3650";
            Assert.Equal(0, this.Run("-pa3650", "-r"));
            Assert.Contains("Target device = ATtiny10", this.Output);
        }

        [Fact]
        public void GuardTimeSentToChip()
        {
            // The signature still reads correctly with guard time 0, so the program copes with the
            // reply delay the chip takes from the guard code it was sent.
            Assert.Equal(0, this.Run("-gt0", "-r"));
            Assert.Contains("Signature byte = 1E 90 03", this.Output);
        }

        [Fact]
        public void PauseOnErrorOnlyUnderW1()
        {
            // RunInTerminal is called directly so -w1 is not followed by the appended -w2; the
            // failing run pauses and the successful one does not.
            Assert.Equal(16, this.fttpiw.RunInTerminal("-txyz", "-r", "-w1", "-ftl0", "-ftw0"));
            Assert.Contains("Press any key.", this.Output);

            Assert.Equal(0, this.fttpiw.RunInTerminal("-r", "-w1", "-ftl0", "-ftw0"));
            Assert.DoesNotContain("Press any key.", this.Output);
        }

        private string[] Records()
        {
            // Output lines end with the platform's newline, so trimming removes any carriage
            // return before matching the leading ':'.
            return this.Output.Split('\n').Select(s => s.Trim()).Where(s => s.StartsWith(":")).ToArray();
        }
    }
}
