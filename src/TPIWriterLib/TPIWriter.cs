/*
 * Programs an AVR over TPI, using FtTpi for framing and TpiCmd for instruction bytes.
 * PowerUpSequence toggles reset and clocks idle bits, then ProgrammingEnable sends the key and
 * checks NVMEN in the status register. The read, erase and write methods load the pointer register
 * with SSTPR, select an NVM command with SOUT, and load or store bytes. Each write ends in
 * WaitBusy, which polls the NVM status until the busy bit clears. Methods that read avrdev need
 * SetTargetAvrInfo first. The pin masks in FtPort and IsCommError are static, so every instance
 * shares them.
 */
using System;
using System.Diagnostics;
using FTD2XX_NET;
using FT232TpiLib;

namespace TPIWriterLib
{
    internal class TPIWriter
    {
        private readonly FTDI ftdev;
        private TpiCmd tpiCmd = new TpiCmd();
        private AvrInfo avrdev;
        private readonly FtTpi fttpi;

        public const string COMM_ERROR_MES = "Communication Error.";

        /// <summary>
        /// Reset and set by ReadCalibrationByte, ReadFuseByte and ReadLockBits; ReadSignatureByte
        /// and ReadProgramMemory report failure through their results instead.
        /// </summary>
        public static bool IsCommError{ get; private set; }
        private Stopwatch sw = new Stopwatch();

        /// <summary>
        /// FtTpi reads the FtPort masks at each conversion, so masks changed after it is created
        /// still take effect.
        /// </summary>
        public TPIWriter(FTDI aftdev, byte ftLatencyTimer, int ftAddReadAvailableWait, int[] pinAssign)
        {
            ftdev = aftdev;
            fttpi = new FtTpi(ftdev, ftLatencyTimer, ftAddReadAvailableWait);

            // The order is reset, SCK, MISO, MOSI; any other length keeps the current masks.
            if (pinAssign != null && pinAssign.Length == 4)
            {
                FtPort.SetBit((BitBangPin)pinAssign[0], (BitBangPin)pinAssign[1], (BitBangPin)pinAssign[2], (BitBangPin)pinAssign[3]);
            }

            TPIWriter.IsCommError = false;
        }

        public void SetTargetAvrInfo(AvrInfo ai)
        {
            avrdev = ai;
        }

        /// <summary>
        /// Built from the current masks, so it is only correct once the constructor has applied any
        /// pin assignment; MISO is left out.
        /// </summary>
        public static byte GetBitBangOutBits()
        {
            return (byte)(FtPort.RESET | FtPort.SCK | FtPort.MOSI);   //出力ポート FT->AVR
        }
        public static byte GetBitBangResetBit()
        {
            return (FtPort.RESET);  //出力ポート FT->AVR
        }

        public void BufferClear()
        {
            fttpi.BufferClear();
        }
        public void SetPortBits(byte bits)
        {
            fttpi.SetPortBits(bits);
        }

        /// <summary>
        /// Drives reset and MOSI high for 10 ms, then reset low with MOSI still high for 1 ms, then
        /// sends 16 idle clocks and pauses 10 ms.
        /// </summary>
        public void PowerUpSequence()
        {
            fttpi.BufferClear();
            fttpi.SetPortBits((byte)(FtPort.RESET | FtPort.MOSI));
            System.Threading.Thread.Sleep(10);
            fttpi.SetPortBits(FtPort.MOSI);
            System.Threading.Thread.Sleep(1);
            fttpi.ClkPulse(16);
            System.Threading.Thread.Sleep(10);
        }
        public bool ProgrammingEnable()
        {
            fttpi.BufferClear();
 
            byte dataToSend;

            dataToSend = tpiCmd.SKEY();
            fttpi.SendByte(dataToSend);
            // Key bytes go out from the last array element to the first.
            for (int i = TpiCmd.NVM_PROGRAM_ENABLE_KEY.Length-1; 0<=i; i--)
            {
                fttpi.SendByte(TpiCmd.NVM_PROGRAM_ENABLE_KEY[i]);
            }
            // SLDCS makes the target answer with its TPI status register.
            dataToSend = tpiCmd.SLDCS(RegAdrs.CSS.TPISR);
            fttpi.SendByte(dataToSend);

            byte rcvCSS;
            var rcvStatus = fttpi.WaitFrameRcv(out rcvCSS);
            // Success needs a clean frame with the NVMEN bit set.
            return (rcvStatus == RcvCode.Ok) && ((rcvCSS & Rb.NVMEN)==Rb.NVMEN);
        }

        public void ProgrammingDisable()
        {
            fttpi.BufferClear();

            byte dataToSend = tpiCmd.SSTCS(RegAdrs.CSS.TPISR);
            fttpi.SendByte(dataToSend);
            // Writes 0 to the same status register that ProgrammingEnable reads NVMEN from.
            dataToSend = 0x00;
            fttpi.SendByte(dataToSend);
        }

        /// <summary>
        /// ガードタイムを設定する
        /// </summary>
        /// <param name="pulseCount">パルス数(128,64,32,16,8,4,2,0)</param>
        public void SetGuardTime(byte pulseCount)
        {
            // The table index is the value written to TPIPCR: 128 gives 0, 16 gives 3 and 0 gives
            // 7. Any other count changes neither the device nor GuardTime.
            byte[] tbl = new byte[] { 128, 64, 32, 16, 8, 4, 2, 0 };
            byte guardSetting = 0xFF;
            for (int i=0; i < tbl.Length && guardSetting==0xFF; i++)
            {
                if (tbl[i] == pulseCount)
                    guardSetting = (byte)i;
            }
            if (guardSetting == 0xFF)
                return;

            // Updated before sending, so the next WaitFrameRcv writes pulseCount + 2 idle bits.
            fttpi.GuardTime = pulseCount;

            // SSTCS（8bits命令）SSTPR（16bits命令)
            byte regGuardTime = tpiCmd.SSTCS(RegAdrs.CSS.TPIPCR);
            fttpi.SendByte(regGuardTime);
            fttpi.SendByte(guardSetting);
        }

        /// <summary>
        /// TPI通信によるProgram Memoryの一部の領域からの読込。
        /// </summary>
        /// <returns>シグネチャバイト（3バイト）</returns>
        public byte[] ReadSignatureByte()
        {
            fttpi.BufferClear();

            // SSTPR's four bytes load the pointer's low byte, then its high byte; each SLDI reads
            // one byte and advances the pointer by one.
            byte[] signAdrs = tpiCmd.SSTPR(DataAdrs.DevIdBits);
            fttpi.SendBytes(signAdrs);

            byte[] rcvData = new byte[AvrInfo.SIGNATURE_BYTE_SIZE];
            byte sldi = tpiCmd.SLDI();
            for (int i=0; i<rcvData.Length; i++)
            {
                fttpi.SendByte(sldi);
                var rcvStatus = fttpi.WaitFrameRcv(out rcvData[i]);
                // A failed byte reads as 0xFF and the loop goes on.
                if (rcvStatus != RcvCode.Ok)
                    rcvData[i] = 0xff;
            }

            return rcvData;
        }

        /// <summary>
        /// TPI通信によるProgram Memoryの一部の領域からの読込。
        /// </summary>
        /// <returns>発振器校正用バイト</returns>
        public byte[] ReadCalibrationByte()
        {
            fttpi.BufferClear();
            TPIWriter.IsCommError = false;

            byte[] oscCalAdrs = tpiCmd.SSTPR(DataAdrs.OscCalBits);
            fttpi.SendBytes(oscCalAdrs);

            // The length comes from avrdev, so SetTargetAvrInfo must run first. The loop stops at
            // the first bad frame and leaves later bytes at 0.
            byte[] rcvData = new byte[this.avrdev.OscCal];
            byte sldi = tpiCmd.SLDI();
            var rcvStatus = RcvCode.Ok;
            for (int i = 0; i < rcvData.Length && rcvStatus == RcvCode.Ok; i++)
            {
                fttpi.SendByte(sldi);
                rcvStatus = fttpi.WaitFrameRcv(out rcvData[i]);
                if (rcvStatus != RcvCode.Ok)
                    TPIWriter.IsCommError = true;
            }

            return rcvData;
        }

        /// <summary>
        /// TPI通信によるFUSE BITの読取。
        /// </summary>
        /// <returns>FUSE BIT</returns>
        public byte ReadFuseByte()
        {
            fttpi.BufferClear();
            TPIWriter.IsCommError = false;

            byte[] fuseAdrs = tpiCmd.SSTPR(DataAdrs.ConfigBits);
            fttpi.SendBytes(fuseAdrs);

            var sldi = tpiCmd.SLDI();

            fttpi.SendByte(sldi);

            byte rcvData;
            var rcvStatus = fttpi.WaitFrameRcv(out rcvData);

            if (rcvStatus != RcvCode.Ok)
                TPIWriter.IsCommError = true;

            // On a failed frame the value is 0, as set by WaitFrameRcv.
            return rcvData;
        }

        /// <summary>
        /// NVMのBUSYビットが解除されるまで、TPIで最大10回ポーリングする。
        /// 受信エラーが起きた場合はその時点で終了する。
        /// </summary>
        /// <returns>完了状態(true:正常完了)</returns>
        private bool WaitBusy()
        {
            // Each poll costs one SIN, the guard-time idle bits and several latency sleeps inside
            // WaitFrameRcv.
            var regNvm = tpiCmd.SINfromIOReg(RegAdrs.NVM.NVMCSR);

            byte rcvBit;
            bool isWaiting = true;
            for (int i = 0; i < 10 && isWaiting != false; i++)
            {
                fttpi.SendByte(regNvm);
                var rcvStatus = fttpi.WaitFrameRcv(out rcvBit);
                if (rcvStatus != RcvCode.Ok)
                    return false;
                isWaiting = ((rcvBit & Rb.NVMBSY) == Rb.NVMBSY);
            }
            return !isWaiting;
        }

        /// <summary>
        /// Erase [Full/Sections]
        /// TPI通信でのFULL、SECTION
        /// </summary>
        /// <param name="dataAdrs">セクション番号にあたる番地が入る</param>
        /// <returns>成功完了=true/false</returns>
        private bool SectionErase(int dataAdrs)
        {
            // The sequence is: select SECTION_ERASE in NVMCMD, point at an address inside the
            // section, store 0xFF there, then wait for the busy bit.
            fttpi.BufferClear();

            byte sout = tpiCmd.SOUTtoIOReg(RegAdrs.NVM.NVMCMD);
            fttpi.SendByte(sout);
            fttpi.SendByte(NvmCmd.SECTION_ERASE);

            //対象とするバイトアドレスを設定する       
            var sstpr = tpiCmd.SSTPR(dataAdrs + 1);   //奇数を格納する。
            fttpi.SendBytes(sstpr);

            // SST stores without advancing the pointer.
            byte sst = tpiCmd.SST();
            fttpi.SendByte(sst);
            fttpi.SendByte(0xFF);

            return(this.WaitBusy());
        }

        /// <summary>
        /// Chip Erase
        /// TPI通信でのCHIPイレーズ
        /// </summary>
        /// <returns>成功完了=true/false</returns>
        public bool ChipErase()
        {
            Console.WriteLine("Chip erase.");

            fttpi.BufferClear();

            byte sout = tpiCmd.SOUTtoIOReg(RegAdrs.NVM.NVMCMD);
            fttpi.SendByte(sout);
            fttpi.SendByte(NvmCmd.CHIP_ERASE);


            // Same sequence as SectionErase, with CHIP_ERASE and a fixed pointer value.
            var sstpr = tpiCmd.SSTPR(dataAdrs: 0x4001);
            fttpi.SendBytes(sstpr);

            byte sst = tpiCmd.SST();
            fttpi.SendByte(sst);
            fttpi.SendByte(0xFF);

            return (this.WaitBusy());
        }


        public bool WriteFuseByte(byte data)
        {
            // The configuration section is erased first, and a failed erase skips the write.
            if (!this.SectionErase(DataAdrs.ConfigBits))
                return(false);

            fttpi.BufferClear();

            byte sout = tpiCmd.SOUTtoIOReg(RegAdrs.NVM.NVMCMD);
            fttpi.SendByte(sout);
            fttpi.SendByte(NvmCmd.WORD_WRITE);

            //対象とするバイトアドレスを設定する   偶数バイト    
            var sstpr = tpiCmd.SSTPR(DataAdrs.ConfigBits);   
            fttpi.SendBytes(sstpr);

            // The two SSTI stores form one word: the data goes to the even address and 0xFF to the
            // next.
            byte sstI = tpiCmd.SSTI();
            fttpi.SendByte(sstI);
            fttpi.SendByte(data);
            fttpi.SendByte(sstI);
            fttpi.SendByte(0xFF);

            return (this.WaitBusy());
        }
        public byte ReadLockBits()
        {
            // Same single-byte read as ReadFuseByte, from the LockBits address.
            fttpi.BufferClear();
            TPIWriter.IsCommError = false;

            byte[] lockBitAdrs = tpiCmd.SSTPR(DataAdrs.LockBits);
            fttpi.SendBytes(lockBitAdrs);

            var sldI = tpiCmd.SLDI();

            fttpi.SendByte(sldI);

            byte rcvData;
            var rcvStatus = fttpi.WaitFrameRcv(out rcvData);

            if (rcvStatus != RcvCode.Ok)
                TPIWriter.IsCommError = true;

            return rcvData;
        }
        /// <summary>
        /// Same word write as WriteFuseByte, aimed at LockBits and without erasing first.
        /// </summary>
        public bool WriteLockBits(byte data)
        {
            fttpi.BufferClear();

            byte sout = tpiCmd.SOUTtoIOReg(RegAdrs.NVM.NVMCMD);
            fttpi.SendByte(sout);
            fttpi.SendByte(NvmCmd.WORD_WRITE);

            //対象とするバイトアドレスを設定する       
            var sstpr = tpiCmd.SSTPR(DataAdrs.LockBits);
            fttpi.SendBytes(sstpr);

            byte sstI = tpiCmd.SSTI();
            fttpi.SendByte(sstI);
            fttpi.SendByte(data);
            fttpi.SendByte(sstI);
            fttpi.SendByte(0xFF);

            return (this.WaitBusy());
        }


        public byte[] ReadProgramMemory()
        {
            // Needs SetTargetAvrInfo first, because the size comes from avrdev.
            return(this.ReadProgramMemory(0, this.avrdev.FlashSizeByte));
        }
        /// <summary>
        /// TPI通信によるProgram Memoryのフラッシュメモリからの読込。
        /// </summary>
        /// <returns>フラッシュメモリのプログラムデータ</returns>
        public byte[] ReadProgramMemory(int startByteAdrs, int readByteLength)
        {
            // Reads stop at the first bad frame, and the whole result is then null; the elapsed
            // time is printed either way.
            fttpi.BufferClear();
            System.GC.Collect();

            //対象とするバイトアドレスを設定する           
            byte[] startAddrs = tpiCmd.SSTPR(DataAdrs.FlashProgramMemory + startByteAdrs);
            fttpi.SendBytes(startAddrs);

            sw.Reset();
            sw.Start();

            //プログラムデータを読み取る
            byte[] rcvData= new byte[readByteLength];
            byte sldI = tpiCmd.SLDI();
            var rcvStatus = RcvCode.Ok;
            for (int i = 0; i < rcvData.Length && rcvStatus == RcvCode.Ok; i++)
            {
                fttpi.SendByte(sldI);
                rcvStatus = fttpi.WaitFrameRcv(out rcvData[i]);
            }

            sw.Stop();
            System.Console.WriteLine(" {0:f1}sec", sw.Elapsed.TotalSeconds);

            if (rcvStatus != RcvCode.Ok)
                return null;
            else
                return rcvData;
        }

        /// <summary>
        /// TPI通信によるProgram Memoryのフラッシュメモリへの書込。
        /// </summary>
        /// <param name="datas">Program Memoryデータ</param>
        public bool WriteProgramMemory(byte[] datas)
        {
            bool isOk = true;

            // An odd-length image gets an erased high byte, so every word has two bytes.
            if ((datas.Length % 2) == 1)
            {
                // Array.Resize replaces only this method's reference with a padded copy, so the
                // caller's array is unchanged. Example: 5 bytes become 6, with the sixth set to
                // 0xFF.
                Array.Resize(ref datas, datas.Length + 1);
                datas[datas.Length - 1] = 0xFF;
            }

            //フラッシュメモリのデータを消去する
            if (!this.SectionErase(DataAdrs.FlashProgramMemory))
                return false;

            fttpi.BufferClear();
            System.GC.Collect();

            byte sout = tpiCmd.SOUTtoIOReg(RegAdrs.NVM.NVMCMD);
            fttpi.SendByte(sout);
            fttpi.SendByte(NvmCmd.WORD_WRITE);

            //対象とするバイトアドレスを設定する
            var sstpr = tpiCmd.SSTPR(DataAdrs.FlashProgramMemory);
            fttpi.SendBytes(sstpr);

            byte sstI = tpiCmd.SSTI();

            // 書込とポーリング
            sw.Reset();
            sw.Start();

            // Counts written words, not skipped ones; a dot is printed after every
            // FlashWordPerPage*2 of them.
            int pCount=this.avrdev.FlashWordPerPage*2;
            int cnt=0;
            // adrs tracks the target byte address; after skipped words the device pointer lags
            // behind it until SSTPR reloads it.
            bool seqAddrUpdate = false;

            int i = 0;
            int adrs = DataAdrs.FlashProgramMemory;
            while(i<datas.Length && isOk!=false)
            {
                // Words of 0xFF 0xFF are skipped because erase leaves them set, and the pointer is
                // reloaded before the next write.
                if (datas[i] == 0xff && datas[i+1]==0xff)
                {
                    i += 2;
                    seqAddrUpdate = true;
                    adrs += 2;
                    continue;
                }
                // The pointer is reloaded only after a skipped run; consecutive written words rely
                // on SSTI's increment.
                if (seqAddrUpdate)
                {
                    seqAddrUpdate = false;
                    sstpr = tpiCmd.SSTPR(adrs);
                    fttpi.SendBytes(sstpr);
                }
               
                // Low byte, then high byte, each SSTI advancing the pointer; the word is then
                // polled to completion and the buffers purged.
                fttpi.SendByte(sstI);
                fttpi.SendByte(datas[i++]);
                fttpi.SendByte(sstI);
                fttpi.SendByte(datas[i++]);

                // A failed or timed-out poll ends the loop and makes the result false.
                isOk = WaitBusy();
                fttpi.BufferClear();
                
                if ((++cnt % pCount) == 0)
                    System.Console.Write(".");

                adrs += 2;
            }

            sw.Stop();
            System.Console.WriteLine(" {0:f1}sec", sw.Elapsed.TotalSeconds);


            return isOk;
        }

        /// <summary>
        /// Aliases for the single fuse byte read and write.
        /// </summary>
        public byte ReadFuseLowBits()
        {
            return (this.ReadFuseByte());
        }
        public bool WriteFuseLowBits(byte data)
        {
            return (this.WriteFuseByte(data));
        }
    }
}
