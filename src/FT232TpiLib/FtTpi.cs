/*
 * Bit-bangs the TPI serial protocol through an FTDI device. Each byte becomes a 12-bit frame: a
 * start bit, eight data bits LSB first, an even parity bit and two stop bits. Each bit becomes two
 * port writes, clock low then clock high, and received bits are read back from the MISO pin.
 * Sending runs MakeDataFrame, SendBitArray, FtWriteBuffer and ConvertToFtWriteFormat; receiving
 * runs WaitFrameRcv, ClkPulse, FtReadBuffer and ConvertFromFtReadFormat. The frame, conversion and
 * receive buffers are instance fields reused by every call, so each call overwrites the last
 * call's contents. Each device call sets IsFtError and is followed by a sleep of LatencyTimer
 * milliseconds.
 */
using System;
using System.IO;
using FTD2XX_NET;

namespace FT232TpiLib
{
    internal class FtTpi
    {
        /// <summary>
        /// Positions inside the 12-bit frame; the data bits fill indices 1 through 8.
        /// </summary>
        private struct FIdx
        {
            public const int
                Start  = 0,
                Data   = 1,
                Parity = 9,
                Stop   = 10,
                Stop2  = 11;
        }

        /// <summary>
        /// Eight data bits taken from a received frame, LSB first.
        /// </summary>
        private byte[] dataBitsBuf = new byte[8];
        /// <summary>
        /// One 12-bit frame, used by MakeDataFrame for sending and by WaitFrameRcv for receiving.
        /// </summary>
        private byte[] dataFrameBuf = new byte[12];
        /// <summary>
        /// ByteToBitArray returns this buffer itself, so its contents change on the next
        /// conversion.
        /// </summary>
        private byte[] bitsConvBuf = new byte[8];

        /// <summary>
        /// Returned by ClkPulse() in place of a bit when the transfer fails; real samples are only
        /// 0 or 1.
        /// </summary>
        private const byte BIT_RCV_ERROR = 0xFF;

        /// <summary>
        /// Twelve zero bits, a frame held low through its stop bits, which WaitFrameRcv reports as
        /// Break.
        /// </summary>
        private static readonly byte[] BREAK_FRAME = new byte[12];
        /// <summary>
        /// A single 1 bit, written as an idle clock with the data line high.
        /// </summary>
        private static readonly byte[] IDOL_BIT = new byte[] {1};
        /// <summary>
        /// Twelve idle bits, so that ClkPulse(12) can read one whole frame without allocating.
        /// </summary>
        private static readonly byte[] IDOL_BIT_12 = new byte[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };

        private readonly byte LatencyTimer;
        /// <summary>
        /// Milliseconds ClkPulse waits between writing clocks and reading the sampled bytes.
        /// </summary>
        private readonly int ReadAvailableWait;

        private FTDI ftdev;

        // プロパティ
        public bool IsFtError { get; private set; }
        public byte GuardTime { get; set; }

        /// <summary>
        /// FT<==>TPIコンバータのコンストラクタ
        /// </summary>
        public FtTpi(FTDI aftdev, byte ftLatencyTimer, int ftAddReadAvailableWait)
        {
            ftdev = aftdev;

            IsFtError = false;
            // 128 idle bits, the first entry of TPIWriter.SetGuardTime's table; WaitFrameRcv
            // writes two more than this.
            GuardTime = 0x80;

            LatencyTimer = ftLatencyTimer;
            // The constructor then sleeps for the same number of milliseconds before any transfer
            // can start.
            ftdev.SetLatency(LatencyTimer);

            System.Threading.Thread.Sleep(LatencyTimer);

            // Example: a latency of 2 and an extra wait of 5 give 7 ms.
            ReadAvailableWait = ftLatencyTimer + ftAddReadAvailableWait;
        }

        public void BufferClear()
        {
            // Purging both directions drops queued clock writes and stale samples, so the next
            // read holds only new samples; the error flag is reset with it.
            ftdev.Purge(FTDI.FT_PURGE.FT_PURGE_TX | FTDI.FT_PURGE.FT_PURGE_RX);
            System.Threading.Thread.Sleep(LatencyTimer);
            IsFtError = false;
        }
        public void RxBufferClear()
        {
            // Only received bytes are discarded; SendBitArray uses this to drop the samples
            // captured while it was transmitting.
            ftdev.Purge(FTDI.FT_PURGE.FT_PURGE_RX);
            System.Threading.Thread.Sleep(LatencyTimer);
            IsFtError = false;
        }

        public void SetPortBits(byte bits)
        {
            uint i = 0;
            byte[] setbits = new[] {bits};
            // In bit-bang mode the written byte is the new state of the output pins; for example,
            // RESET|MOSI drives both high with SCK low.
            IsFtError = !(ftdev.Write(setbits, 1, ref i) == FTDI.FT_STATUS.FT_OK);

            System.Threading.Thread.Sleep(LatencyTimer);
        }


        // 8bit整数と8bit配列の相互変換
        // ByteToBitArray() LSBから格納
        public byte[] ByteToBitArray(byte data)
        {
            int i=0;
            int mask=0;
            while (i<8)
            {
                // Element i holds bit i; for example, 0x05 gives {1,0,1,0,0,0,0,0}.
                bitsConvBuf[i] = (byte)((data>>mask)&0x01);
                i++;
                mask++;
            }
            return bitsConvBuf;
        }

        /// <summary>
        /// A null array or one not exactly eight long yields 0, the same as an all-zero byte;
        /// elements are OR-ed unmasked, so each must be 0 or 1.
        /// </summary>
        public byte BitArrayToByte(byte[] bitArray)
        {
            byte ret = 0;
            if (bitArray == null || bitArray.Length != 8)
                return ret;
            for (int i=0; i<8; i++)
                ret = (byte)(ret | (bitArray[i] << i));
            
            return ret;
        }


        // 信号送信（TPI標準）
        // データフレーム生成
        private byte[] MakeDataFrame(byte byteData)
        {
            // Frame for 0x05: 0, then 1,0,1,0,0,0,0,0, then parity 0, then the stop bits 1 and 1.
            dataFrameBuf[FIdx.Start] = 0x00;

            byte[] dataArray = this.ByteToBitArray(byteData);
            Array.Copy(dataArray, 0, dataFrameBuf, FIdx.Data, dataArray.Length);
            dataFrameBuf[FIdx.Parity] = ParityBit(dataArray);

            dataFrameBuf[FIdx.Stop] = dataFrameBuf[FIdx.Stop2] = 0x01;

            return dataFrameBuf;
        }

        // パリティビット計算
        private byte ParityBit(byte[] bitArray)
        {
            // The XOR of all elements is 1 when the count of set bits is odd, so the data bits
            // plus parity always have an even count; 0x07 gives 1.
            byte result = bitArray[0];
            for (int i=1;i<bitArray.Length;i++)
            {
                result ^= bitArray[i];
            }
            return result;
        }

        public void SendBreak()
        {
            // Twelve low bits go out on the data line, and the samples captured meanwhile are
            // thrown away.
            FtWriteBuffer(BREAK_FRAME);
            this.RxBufferClear();
        }

        public bool SendBytes(byte[] byteDatas)
        {
            // A null or empty array fails without sending anything; otherwise the loop stops at
            // the first frame that cannot be fully written, leaving later bytes unsent.
            if (byteDatas == null || byteDatas.Length==0)
                return (false);
            bool isOk = true;
            for (int i=0; i<byteDatas.Length && isOk!=false; i++)
            {
                isOk = isOk && this.SendByte(byteDatas[i]);
            }

            return isOk;
        }
        public bool SendByte(byte byteData)
        {
            byte[] frame = this.MakeDataFrame(byteData);

            return(this.SendBitArray(frame));
        }
        private bool SendBitArray(byte[] bitArray)
        {
            if (bitArray == null || bitArray.Length == 0)
                return (false);

            // A leading idle bit comes before every frame; its write result does not count toward
            // the returned status.
            this.FtWriteBuffer(IDOL_BIT);
            if (!this.FtWriteBuffer(bitArray))
                return false;

            // Bytes captured while this frame was clocked out are purged so a later ClkPulse read
            // sees only its own samples.
            RxBufferClear();

            return true;
        }

        private bool FtWriteBuffer(byte[] srcBitArray)
        {
           // Example: a 12-bit frame becomes 25 port bytes.
           byte[] writeBuf = ConvertToFtWriteFormat(srcBitArray);

            uint sentSz = 0;
            uint total = (uint)writeBuf.Length;
            uint WriteSz = 0;

            byte[] wkBuf;
            // At most ten Write calls are made. A partial write keeps only the unsent tail for the
            // next try, and a call that writes nothing retries the same bytes.
            for (int i=0; i<10; i++)
            {
                // 送信
                IsFtError = !(ftdev.Write(writeBuf, writeBuf.Length, ref sentSz) == FTDI.FT_STATUS.FT_OK);
                System.Threading.Thread.Sleep(LatencyTimer);
                // A failed device status returns at once and leaves IsFtError true.
                if (IsFtError)
                    return(false);

                // 一部だけ書き込まれた場合は残りを再送する
                if (sentSz != 0)
                {
                    WriteSz += sentSz;
                    if (WriteSz == total)
                        break;

                    wkBuf = new byte[writeBuf.Length - sentSz];
                    Array.Copy(writeBuf, sentSz, wkBuf, 0, wkBuf.Length);
                    writeBuf = wkBuf;
                }
            }

            // Succeeds only when the bytes written across all attempts add up to the converted
            // length.
            return WriteSz==total;
        }
        private byte[] ConvertToFtWriteFormat(byte[] srcBitArray)
        {
            // Two port bytes per bit, plus one final byte.
            byte[] retBitArray = new byte[(srcBitArray.Length*2+1)];
            int i = 0;
            foreach (var item in srcBitArray)
            {
                // Multiplying a bit of 1 by the MOSI mask sets the data pin, and the RESET mask is
                // never included. With the default masks, bit 1 gives 0x04 then 0x05, and bit 0
                // gives 0x00 then 0x01.
                retBitArray[i] = (byte)(item * FtPort.MOSI);
                retBitArray[i+1] = (byte)(retBitArray[i]| FtPort.SCK);
                i += 2;
            }
            // The sequence ends on a repeat of the last clock-high byte.
            retBitArray[i] = retBitArray[i - 1];  // ShiftClock: High
            return retBitArray;
        }

        /// <summary>
        /// Scratch space for each Read call, 4096 bytes.
        /// </summary>
        private byte[] rxTmpBuf = new byte[4096];

        /// <summary>
        /// Polls up to ten times: it asks how many bytes are waiting, reads that many and appends
        /// them. It stops once a non-empty read returns exactly the reported count. It returns null
        /// on any device error or when nothing arrived.
        /// </summary>
        private byte[] FtReadBuffer()
        {
            uint readSize = 0;
            uint readCount = 0;
            byte[] retBuf = null;
            byte[] readBuf = rxTmpBuf;

            using (MemoryStream ms = new MemoryStream(readBuf.Length))
            {
                for (int i=0; i<10; i++)
                {
                    IsFtError = !(ftdev.GetRxBytesAvailable(ref readSize) == FTDI.FT_STATUS.FT_OK);
                    System.Threading.Thread.Sleep(LatencyTimer);
                    if (IsFtError)
                        return null;

                    IsFtError = !(ftdev.Read(readBuf, readSize, ref readCount) == FTDI.FT_STATUS.FT_OK);
                    System.Threading.Thread.Sleep(LatencyTimer);
                    if (IsFtError)
                        return null;

                    if (readCount != 0)
                    {
                        ms.Write(readBuf, 0, (int)readCount);
                        if (readSize == readCount)
                            break;
                    }
                }
                if (0 < ms.Length)
                    retBuf = ms.ToArray();
            }
            return retBuf;
        }

        private byte[] ConvertFromFtReadFormat(byte[] rxBuf)
        {
            // Each bit takes two port bytes, and only the second byte of each pair, at an odd
            // index, is tested against MISO; a trailing odd byte is ignored. Example: 25 bytes
            // give 12 bits from indices 1, 3 and so on up to 23.
            var retBitArray = new byte[rxBuf.Length/2];
            for (int i = 0; i < retBitArray.Length; i++)
            {
                retBitArray[i] = ((rxBuf[i * 2+1] & (FtPort.MISO)) == (FtPort.MISO) ? (byte)1 : (byte)0);
            }
            return retBitArray;
        }

        /// <summary>
        /// Reads one frame sent by the target. rcvByte stays 0 unless the result is Ok.
        /// </summary>
        public RcvCode WaitFrameRcv(out byte rcvByte)
        {
            this.BufferClear();
            rcvByte = 0;
            RcvCode ret = RcvCode.Ok;

            int i;
            // One idle bit per write call, GuardTime + 2 in all (130 with the default); the purge
            // that follows removes their samples.
            for (i = 0; i < GuardTime + 2; i++)
            {
                this.FtWriteBuffer(IDOL_BIT);
            }

            this.BufferClear();

            byte[] rcvBits = this.ClkPulse(dataFrameBuf.Length);
            try
            {
                // ClkPulse returns null on any failure, so Array.Copy throws and the result
                // becomes Error.
                Array.Copy(rcvBits, 0, dataFrameBuf, 0, dataFrameBuf.Length);
            }
            catch
            {
                ret = RcvCode.Error;
            }
            if (ret == RcvCode.Ok)
            {
                bool isBreakFrame = true;
                // Break means all twelve sampled bits are 0, stop bits included; the checks run in
                // order Error, Break, StopBitError, ParityError.
                for (i = 0; i < dataFrameBuf.Length && isBreakFrame != false; i++)
                {
                    isBreakFrame = isBreakFrame && (dataFrameBuf[i] == 0);
                }
                if (isBreakFrame)
                    ret = RcvCode.Break;
            }
            if (ret == RcvCode.Ok)
            {
                if (dataFrameBuf[FIdx.Stop] != 0x01 || dataFrameBuf[FIdx.Stop2] != 0x01)
                    ret = RcvCode.StopBitError;
            }
            if (ret == RcvCode.Ok)
            {
                // The data bits sit at frame indices 1 to 8.
                Array.Copy(dataFrameBuf, 1, dataBitsBuf, 0, dataBitsBuf.Length);
                byte chkParity = ParityBit(dataBitsBuf);
                // The received parity must equal the XOR of the eight received data bits.
                if (dataFrameBuf[FIdx.Parity] != chkParity)
                    ret = RcvCode.ParityError;
            }
            if (ret == RcvCode.Ok)
            {
                rcvByte = this.BitArrayToByte(dataBitsBuf);
            }

            return ret;
        }


        /// <summary>
        /// One clock with data high; returns the sampled MISO bit, or BIT_RCV_ERROR if the transfer
        /// failed.
        /// </summary>
        public byte ClkPulse()
        {
            byte[] rcvBits = this.ClkPulse(1);

            if (rcvBits != null)
                return rcvBits[0];
            else
                return BIT_RCV_ERROR;
        }
        /// <summary>
        /// Clocks count idle bits and returns what MISO read on each. It returns null if the write
        /// or read fails or the bit count differs. The count check means the read must yield
        /// 2*count or 2*count+1 bytes.
        /// </summary>
        public byte[] ClkPulse(int count)
        {
            byte[] writeData;
            if (count == 1)
                writeData = IDOL_BIT;
            else if (count == 12)
                writeData = IDOL_BIT_12;
            else
            {
                writeData = new byte[count];
                for (int i = 0; i < count; i++)
                    writeData[i] = 1;
            }
            if (!FtWriteBuffer(writeData))
                return null;
            
            // Gives the sampled bytes ReadAvailableWait milliseconds before the first poll.
            System.Threading.Thread.Sleep(ReadAvailableWait);

            byte[]  readBuf = FtReadBuffer();
            if (readBuf == null)
                return null;

            byte[] rcvBits = ConvertFromFtReadFormat(readBuf);
            if (rcvBits == null || rcvBits.Length != count)
                return null;

            return rcvBits;
        }
    }
}
