// Stand-in for FTDI's FTD2XX_NET driver wrapper: one FT232R (index 0) in synchronous bit-bang mode,
// wired to an ATtiny10 that answers over TPI. It holds only the members fttpiw calls. On Windows
// with FTDI's driver, the real FTD2XX_NET.dll takes its place.
//   FTD2XX_STUB_PINS : the wiring, four pin numbers in -pa order (reset sck miso mosi), default 1042.
//   FTD2XX_STUB_CHIP : file holding the chip's data space 0x3F00-0x43FF, read at open, written at
//                      close; default ftd2xx_stub_attiny10.bin in the temp folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_DEVICE_NOT_OPENED = 3,
        }

        public static class FT_PURGE
        {
            public const uint FT_PURGE_RX = 0x01;
            public const uint FT_PURGE_TX = 0x02;
        }

        private const int MEM_BASE = 0x3F00, LOCK = 0x3F00, CONFIG = 0x3F40, CALIB = 0x3F80, SIGNATURE = 0x3FC0, FLASH = 0x4000;
        private const int MEM_SIZE = 0x4400 - MEM_BASE;
        private static readonly byte[] NVM_KEY = { 0xFF, 0x88, 0xD8, 0xCD, 0x45, 0xAB, 0x89, 0x12 };
        private static readonly int[] GUARD_BITS = { 128, 64, 32, 16, 8, 4, 2, 0 };

        private readonly Queue<byte> rxQueue = new Queue<byte>();
        private readonly Queue<int> txBits = new Queue<int>();
        private readonly List<byte> keyBytes = new List<byte>();
        private readonly string chipPath;
        private readonly byte resetPin, sckPin, misoPin, mosiPin;
        private byte[] memory;
        private byte outputMask;
        private bool sckLevel;
        private int chipBit = -1;       // the chip's bit on TPIDATA, -1 while it does not drive it
        private int rxBitCount, rxFrame;
        private byte instruction;
        private int operandsLeft;
        private bool nvmEnabled;
        private int guardCode;
        private int pointer;
        private byte nvmCommand, heldByte;

        public bool IsOpen { get; private set; }

        public FTDI()
        {
            string pins = Environment.GetEnvironmentVariable("FTD2XX_STUB_PINS") ?? "1042";
            this.resetPin = (byte)(1 << (pins[0] - '0'));
            this.sckPin = (byte)(1 << (pins[1] - '0'));
            this.misoPin = (byte)(1 << (pins[2] - '0'));
            this.mosiPin = (byte)(1 << (pins[3] - '0'));
            this.chipPath = Environment.GetEnvironmentVariable("FTD2XX_STUB_CHIP")
                            ?? Path.Combine(Path.GetTempPath(), "ftd2xx_stub_attiny10.bin");
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            if (index != 0)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            if (File.Exists(this.chipPath))
            {
                this.memory = File.ReadAllBytes(this.chipPath);
            }
            else
            {
                // A new chip: erased, with the ATtiny10 signature and a calibration value.
                this.memory = new byte[MEM_SIZE];
                Array.Fill(this.memory, (byte)0xFF);
                this.memory[CALIB - MEM_BASE] = 0x5C;
                new byte[] { 0x1E, 0x90, 0x03 }.CopyTo(this.memory, SIGNATURE - MEM_BASE);
            }
            this.IsOpen = true;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (this.IsOpen)
                File.WriteAllBytes(this.chipPath, this.memory);
            this.IsOpen = false;
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS Status()
        {
            return this.IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>
        /// ResetDevice, ResetPort, SetTimeouts and SetLatency only report whether the stub is open
        /// and change nothing, whereas the real class passes each call on to the driver and the
        /// device.
        /// </summary>
        public FT_STATUS ResetDevice() => this.Status();
        public FT_STATUS ResetPort() => this.Status();
        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) => this.Status();
        public FT_STATUS SetLatency(byte latency) => this.Status();

        /// <summary>
        /// The mask's set bits are the output pins.
        /// </summary>
        public FT_STATUS SetBitMode(byte mask, byte mode)
        {
            // The mode argument is ignored, so the stub always behaves as synchronous bit-bang;
            // the real class hands both mask and mode to the driver, where the mode selects how
            // the port works.
            this.outputMask = mask;
            return this.Status();
        }

        public FT_STATUS Purge(uint purgeMask)
        {
            // Only the receive queue is cleared and the transmit flag does nothing here, because
            // Write acts at once and nothing waits to be sent; the real Purge also empties the
            // driver's transmit buffer.
            if ((purgeMask & FT_PURGE.FT_PURGE_RX) != 0)
                this.rxQueue.Clear();
            return this.Status();
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxBytes)
        {
            rxBytes = (uint)this.rxQueue.Count;
            return this.Status();
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            // Read returns at once with whatever is queued, which may be fewer bytes than asked or
            // none, while the real Read waits for the requested bytes until its read timeout runs
            // out.
            while (numBytesRead < numBytesToRead && numBytesRead < dataBuffer.Length && this.rxQueue.Count > 0)
            {
                dataBuffer[numBytesRead++] = this.rxQueue.Dequeue();
            }
            return this.Status();
        }

        /// <summary>
        /// Each byte drives the output pins, and the pin levels after it are queued for reading.
        /// </summary>
        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (!this.IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            for (int i = 0; i < numBytesToWrite; i++)
            {
                byte pins = (byte)(dataBuffer[i] & this.outputMask);
                // A pin that is not an output floats high.
                bool reset = (this.outputMask & this.resetPin) == 0 || (pins & this.resetPin) != 0;
                bool mosi = (this.outputMask & this.mosiPin) == 0 || (pins & this.mosiPin) != 0;
                bool sck = (pins & this.sckPin) != 0;

                if (reset)
                    this.ResetChip();
                else if (sck && !this.sckLevel)
                    this.ClockEdge(mosi);
                this.sckLevel = sck;

                bool line = (this.chipBit < 0) ? mosi : (this.chipBit == 1);
                this.rxQueue.Enqueue((byte)((pins & ~this.misoPin) | (line ? this.misoPin : 0)));
                numBytesWritten++;
            }
            return FT_STATUS.FT_OK;
        }

        private void ResetChip()
        {
            this.rxBitCount = 0;
            this.operandsLeft = 0;
            this.txBits.Clear();
            this.chipBit = -1;
            this.nvmEnabled = false;
            this.guardCode = 0;
        }

        // TPI: a rising SCK edge sends the chip's next reply bit, or else samples TPIDATA.
        private void ClockEdge(bool line)
        {
            if (this.txBits.Count > 0)
            {
                this.chipBit = this.txBits.Dequeue();
                return;
            }
            this.chipBit = -1;

            int bit = line ? 1 : 0;
            if (this.rxBitCount == 0)
            {
                // Idle until a start bit (0).
                if (bit == 0)
                {
                    this.rxBitCount = 1;
                    this.rxFrame = 0;
                }
                return;
            }

            this.rxFrame |= bit << (this.rxBitCount - 1);
            if (++this.rxBitCount < 12)
                return;

            this.rxBitCount = 0;
            // Bits 0-7 data, 8 even parity, 9 and 10 stop bits; a bad frame is dropped.
            int data = this.rxFrame & 0xFF;
            if ((this.rxFrame >> 9) == 0x03 && ((this.rxFrame >> 8) & 1) == this.Parity(data))
                this.Receive((byte)data);
        }

        private int Parity(int data)
        {
            int parity = 0;
            for (int i = 0; i < 8; i++)
                parity ^= (data >> i) & 1;
            return parity;
        }

        private void Receive(byte data)
        {
            if (0 < this.operandsLeft)
            {
                this.operandsLeft--;
                this.Operand(data);
                return;
            }

            this.instruction = data;
            if (data == 0xE0)                   // SKEY
            {
                this.keyBytes.Clear();
                this.operandsLeft = 8;
            }
            else if ((data & 0xF0) == 0xC0 || (data & 0xFE) == 0x68 || (data & 0xFB) == 0x60 || (data & 0x90) == 0x90)
            {
                this.operandsLeft = 1;          // SSTCS, SSTPR, SST/SST+, SOUT
            }
            else if ((data & 0xF0) == 0x80)     // SLDCS
            {
                int a = data & 0x0F;
                this.Reply((a == 0x00) ? (this.nvmEnabled ? 0x02 : 0) : (a == 0x02) ? this.guardCode : (a == 0x0F) ? 0x80 : 0);
            }
            else if ((data & 0xFB) == 0x20)     // SLD/SLD+
            {
                int i = this.pointer - MEM_BASE;
                this.Reply((0 <= i && i < this.memory.Length) ? this.memory[i] : 0);
                if ((data & 0x04) != 0)
                    this.pointer++;
            }
            else if ((data & 0x90) == 0x10)     // SIN: NVMCSR reads 0, never busy
            {
                this.Reply((this.IoAddress(data) == 0x33) ? this.nvmCommand : 0);
            }
        }

        private int IoAddress(byte op)
        {
            return ((op >> 1) & 0x30) | (op & 0x0F);
        }

        private void Operand(byte data)
        {
            byte op = this.instruction;
            if (op == 0xE0)
            {
                this.keyBytes.Add(data);
                if (this.keyBytes.Count == NVM_KEY.Length)
                    this.nvmEnabled = this.keyBytes.SequenceEqual(NVM_KEY);
            }
            else if ((op & 0xF0) == 0xC0)
            {
                if ((op & 0x0F) == 0x00)
                    this.nvmEnabled = (data & 0x02) != 0;
                else if ((op & 0x0F) == 0x02)
                    this.guardCode = data & 0x07;
            }
            else if ((op & 0xFE) == 0x68)
            {
                this.pointer = ((op & 1) == 0) ? ((this.pointer & 0xFF00) | data) : ((this.pointer & 0x00FF) | (data << 8));
            }
            else if ((op & 0xFB) == 0x60)
            {
                this.NvmStore(this.pointer, data);
                if ((op & 0x04) != 0)
                    this.pointer++;
            }
            else if (this.IoAddress(op) == 0x33)
            {
                this.nvmCommand = data;
            }
        }

        private void NvmStore(int adrs, byte data)
        {
            int i = adrs - MEM_BASE;
            if (i < 0 || this.memory.Length <= i)
                return;

            int flash = FLASH - MEM_BASE;
            if (this.nvmCommand == 0x10)            // CHIP_ERASE
            {
                Array.Fill(this.memory, (byte)0xFF, flash, this.memory.Length - flash);
                this.memory[LOCK - MEM_BASE] = 0xFF;
            }
            else if (this.nvmCommand == 0x14)       // SECTION_ERASE
            {
                if (FLASH <= adrs)
                    Array.Fill(this.memory, (byte)0xFF, flash, this.memory.Length - flash);
                else
                    this.memory[CONFIG - MEM_BASE] = 0xFF;
            }
            else if (this.nvmCommand == 0x1D)       // WORD_WRITE: programming only clears bits
            {
                if ((adrs & 1) == 0)
                {
                    this.heldByte = data;
                }
                else if (adrs < CALIB || FLASH <= adrs)
                {
                    this.memory[i - 1] &= this.heldByte;
                    this.memory[i] &= data;
                }
            }
        }

        // The reply starts after guard time + 2 idle clocks: start bit, data LSB first, even
        // parity, two stop bits.
        private void Reply(int data)
        {
            for (int i = 0; i < GUARD_BITS[this.guardCode] + 2; i++)
                this.txBits.Enqueue(-1);
            this.txBits.Enqueue(0);
            for (int i = 0; i < 8; i++)
                this.txBits.Enqueue((data >> i) & 1);
            this.txBits.Enqueue(this.Parity(data));
            this.txBits.Enqueue(1);
            this.txBits.Enqueue(1);
        }
    }
}
