using System.Linq;
using FT232TpiLib;

namespace TPIWriterLib
{
    /// <summary>
    /// TPI Instruction Set.
    /// </summary>
    internal class TpiCmd
    {
        public TpiCmd()
        {
        }

        /// <summary>
        ///  TPI command: SKEY
        /// </summary>
        /// <returns></returns>
        public byte SKEY()
        {
            return 0xE0;
        }
        /// <summary>
        /// TPI command: SLDCS（8bits命令）
        /// </summary>
        /// <param name="regAdrsCSS">0 or 1 or 2</param>
        /// <returns></returns>
        public byte SLDCS(byte regAdrsCSS)
        {
            // Low bits pick the control/status register; only 0 to 2 are meant.
            return (byte)(0x80 | regAdrsCSS);
        }

        // TPI command: SSTCS（8bits命令）
        public byte SSTCS(byte regAdrsCSS)
        {
            return (byte)(0xC0 | regAdrsCSS);
        }

        // TPI command: SSTPR（16bits命令）
        public byte[] SSTPR(int dataAdrs)
        {
            byte sstpr0 = 0x68;
            // SSTPR sends the pointer low byte with 0x68 and the high byte with 0x69.
            return new byte[4] { sstpr0, (byte)(dataAdrs & 0xff), (byte)(sstpr0|0x01), (byte)(dataAdrs >> 8 & 0xff)};
        }

        // TPI command: SLD（8bits命令）
        public byte SLD()
        {
            return 0x20;
        }
        // TPI command: SLD-１ byte Addr Increment（8bits命令）
        public byte SLDI()
        {
            return 0x24;
        }

        // TPI command: SST（8bits命令）
        public byte SST()
        {
            return 0x60;
        }
        // TPI command: SST-１ byte Addr Increment（8bits命令）
        public byte SSTI()
        {
            return 0x64;
        }

        // NVMProgrammingEnableKey
        public static readonly byte[] NVM_PROGRAM_ENABLE_KEY = new byte[] { 0x12, 0x89, 0xAB, 0x45, 0xCD, 0xD8, 0x88, 0xFF };
        // TPI command: SIN from IO Reg（8bits命令）
        public byte SINfromIOReg(byte regAdrsNvm)
        {
            byte cmd8 = 0x10;
            // A 6-bit I/O address is split: bits 5..4 go to 6..5 and bits 3..0 stay, so 0x32 gives
            // 0x72.
            return (byte)(cmd8 | (regAdrsNvm&0x30)<<1 | (regAdrsNvm&0x0f));
        }
        // TPI command: SOUT to IO Reg（8bits命令）

        public byte SOUTtoIOReg(byte regAdrsNvm)
        {
            byte cmd8 = 0x90;
            return (byte)(cmd8 | (regAdrsNvm & 0x30) << 1 | (regAdrsNvm & 0x0f));
        }

    }
}
